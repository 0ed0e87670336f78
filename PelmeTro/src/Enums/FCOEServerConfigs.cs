namespace PelmeTro.Enums
{
    /// <summary>
    /// Standard user configuration profiles; nUNKNOWN for a custom one.
    /// </summary>
    public enum FCOEServerConfigs
    {
        nUNKNOWN,
        nLIVEONLY,
        nLIMITEDACCESS,
        nPROTECTED,
        nFULLACCESS,
        nFACTORY
    }
}
