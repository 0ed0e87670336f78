namespace PelmeTro.Enums
{
    /// <summary>
    /// Status of a log download.
    /// </summary>
    public enum FCOEDownloadStatus
    {
    }
}
