/*
 * Status block nested in responses; GetAsync also deserializes it from non-429 error bodies.
 */
namespace PelmeTro.APITypes
{
    public class FCOCHTTPStatusResponse
    {
        public string code { get; set; }

        public string name { get; set; }

        public string description { get; set; }
    }
}
