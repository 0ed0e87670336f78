/*
 * Token answer returned by each compute-token request of FCOCBackendService.
 */
namespace PelmeTro.APITypes
{
    public class FCOCGetDeviceToken
    {
        public string device_id { get; set; }

        public string token { get; set; }

        public FCOCHTTPStatusResponse status { get; set; }
    }
}
