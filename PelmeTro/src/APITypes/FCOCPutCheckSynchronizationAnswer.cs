namespace PelmeTro.APITypes
{
    /// <summary>
    /// Answer of a synchronization check.
    /// </summary>
    public class FCOCPutCheckSynchronizationAnswer
    {
        public bool is_synchronized { get; set; }
        public FCOCHTTPStatusResponse status { get; set; }
    }
}
