/*
 * Code and expiry returned by GetServerCodeAsync, which requests them by POST.
 */
namespace PelmeTro.APITypes
{
    public class FCOCGetServerCode
    {
        public string code { get; set; }

        public string expires { get; set; }

        public FCOCHTTPStatusResponse status { get; set; }
    }
}
