namespace PelmeTro.APITypes
{
    /// <summary>
    /// Code a device gave, sent to have a token computed.
    /// </summary>
    public class FCOCPutCode
    {
        public string code { get; set; }
    }
}
