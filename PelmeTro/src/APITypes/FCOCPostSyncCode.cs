/*
 * Request body posted by PostSyncCodeAsync to the synchronization-points path.
 */
namespace PelmeTro.APITypes
{
    public class FCOCPostSyncCode
    {
        public string device_id { get; set; }

        public int key_id { get; set; }

        public string synchronization_code { get; set; }
    }
}
