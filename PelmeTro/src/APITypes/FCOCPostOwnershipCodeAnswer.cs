/*
 * Code and expiry answered to PostOwnershipCodeAsync, which sends an empty-string body.
 */
namespace PelmeTro.APITypes
{
    public class FCOCPostOwnershipCodeAnswer
    {
        public string code { get; set; }

        public string expires { get; set; }

        public FCOCHTTPStatusResponse status { get; set; }
    }
}
