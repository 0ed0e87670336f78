namespace PelmeTro.APITypes
{
    /// <summary>
    /// Encrypted log sent to the backend.
    /// </summary>
    public class FCOCPutELog
    {
        public string device_id { get; set; }
        public string encrypted_data { get; set; }
    }
}
