/*
 * Specification list returned by GetDeviceSpecs from the discovery path.
 */
namespace PelmeTro.APITypes
{

    public class FCOCGetDevicesSpecifications
    {
        public FCOCDeviceSpecifications[] device_specifications { get; set; }

        public FCOCHTTPStatusResponse status { get; set; }
    }
}
