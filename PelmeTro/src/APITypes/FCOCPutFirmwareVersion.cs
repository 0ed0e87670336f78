namespace PelmeTro.APITypes
{
    /// <summary>
    /// Firmware version a device runs.
    /// </summary>
    public class FCOCPutFirmwareVersion
    {
        public string firmware_version { get; set; }
    }
}
