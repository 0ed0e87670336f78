namespace PelmeTro.APITypes
{
    /// <summary>
    /// Device fields to update.
    /// </summary>
    public class FCOCPutDevice
    {
        public string name { get; set; }
    }
}
