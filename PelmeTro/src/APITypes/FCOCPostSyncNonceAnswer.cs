/*
 * Nonce and expiry answered to PostSyncNonceAsync, which posts an empty-string body.
 */
namespace PelmeTro.APITypes
{
    public class FCOCPostSyncNonceAnswer
    {
        public string nonce { get; set; }

        public string expires { get; set; }

        public FCOCHTTPStatusResponse status { get; set; }
    }
}
