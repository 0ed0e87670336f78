namespace PelmeTro.APITypes
{
    /// <summary>
    /// Advertisements a gateway saw from a device.
    /// </summary>
    public class FCOCPutDevicesAdvertisements
    {
        public string[] advertisements { get; set; }
    }
}
