namespace PelmeTro.Interfaces
{
    /// <summary>
    /// A device log decoder.
    /// </summary>
    public interface FCOILogReader
    {
    }
}
