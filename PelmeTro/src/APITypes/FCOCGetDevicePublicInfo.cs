/*
 * Public device state from GetDevicePublicInfoAsync; is_free stays true when the response omits
 * it.
 */
namespace PelmeTro.APITypes
{
    public class FCOCGetDevicePublicInfo
    {
        public bool was_owned { get; set; }

        public FCOCPublicLogInfo log { get; set; }

        public bool is_free { get; set; } = true;

        public FCOCHTTPStatusResponse status { get; set; }
    }
}
