namespace PelmeTro.Enums.Logs
{
    /// <summary>
    /// Measures held in a log.
    /// </summary>
    public enum FCOELogTypes
    {
        Temperature,
        Humidity
    }
}
