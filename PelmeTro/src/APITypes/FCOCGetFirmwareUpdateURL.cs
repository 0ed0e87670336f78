/*
 * Firmware download details returned by GetFirmwareUpdateDownloadURLAsync, with the server's
 * status when present.
 */
namespace PelmeTro.APITypes
{
    public class FCOCGetFirmwareUpdateURL
    {
        public string download_url { get; set; }

        public string file_name { get; set; }

        public string private_key { get; set; }

        public FCOCHTTPStatusResponse status { get; set; }
    }
}
