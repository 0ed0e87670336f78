/*
 * Root response read by GetApiVersionAsync, which caches api_version when the call succeeds.
 */
namespace PelmeTro.APITypes
{
    public class FCOCApiInfo
    {
        public string api_version { get; set; }

        public string server_version { get; set; }

        public FCOCHTTPStatusResponse status { get; set; }
    }
}
