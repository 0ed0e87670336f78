namespace PelmeTro.APITypes
{
    /// <summary>
    /// Time ID to check the synchronization against.
    /// </summary>
    public class FCOCPutCheckSynchronization
    {
        public int time_id { get; set; }
    }
}
