namespace PelmeTro.APITypes
{
    /// <summary>
    /// Code that proves the ownership of a device.
    /// </summary>
    public class FCOCPutOwnDevice
    {
        public string code { get; set; }
    }
}
