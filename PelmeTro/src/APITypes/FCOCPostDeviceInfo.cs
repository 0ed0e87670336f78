/*
 * Request body sent by PostEDeviceInfoAsync; properties left null are omitted from the serialized
 * JSON.
 */
namespace PelmeTro.APITypes
{
    public class FCOCPostDeviceInfo
    {
        public string device_id { get; set; }

        public string encrypted_data { get; set; }

        public string hash { get; set; }

        public string initialization_vector { get; set; }

        public int key_id { get; set; }
    }
}
