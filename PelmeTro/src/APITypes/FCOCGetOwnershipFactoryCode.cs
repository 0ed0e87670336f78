/*
 * Ownership factory code for one device, returned by GetDeviceOwnershipFactoryCodeAsync after its
 * authentication check.
 */
namespace PelmeTro.APITypes
{
    public class FCOCGetOwnershipFactoryCode
    {
        public string device_id { get; set; }

        public string code { get; set; }
        
        public int salt_id { get; set; }

        public FCOCHTTPStatusResponse status { get; set; }
    }
}
