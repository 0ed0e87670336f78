/*
 * Synchronization token answered to PostSyncCodeAsync for the posted device.
 */
namespace PelmeTro.APITypes
{
    public class FCOCPostSyncTokenAnswer
    {
        public string device_id { get; set; }

        public string synchronization_token { get; set; }

        public FCOCHTTPStatusResponse status { get; set; }
    }
}
