/*
 * Device record returned by GetDeviceAsync and PutDeviceAsync. Property names match the JSON keys
 * as written; owner is nullable so a JSON null owner deserializes, while absent non-nullable
 * fields stay zero or false.
 */
namespace PelmeTro.APITypes
{
    public class FCOCGetDevice
    {
        public string name { get; set; }

        public string id { get; set; }

        public int? owner { get; set; }

        public string creation_date { get; set; }

        public string modification_date { get; set; }

        public bool is_active { get; set; }

        public FCOCDeviceInfo device_info { get; set; }

        public int type { get; set; }

        public int model { get; set; }

        public string hardware { get; set; }

        public FCOCHTTPStatusResponse status { get; set; }
    }
}
