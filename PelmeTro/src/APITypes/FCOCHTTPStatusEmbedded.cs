/*
 * Body type for calls whose answer carries only a status block.
 */
namespace PelmeTro.APITypes
{
    public class FCOCHTTPStatusEmbedded
    {
        public FCOCHTTPStatusResponse status { get; set; }
    }
}
