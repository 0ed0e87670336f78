/*
 * Answer of GetServerCodeTokenAsync, which posts an FCOCPostServerCodeEncrypted body to the device
 * token path.
 */
namespace PelmeTro.APITypes
{
    public class FCOCGetServerCodeToken
    {
        public string code { get; set; }

        public string expires { get; set; }

        public string device_id { get; set; }

        public FCOCHTTPStatusResponse status { get; set; }
    }
}
