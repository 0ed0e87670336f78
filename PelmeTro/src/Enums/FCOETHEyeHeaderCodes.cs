namespace PelmeTro.Enums
{
    /// <summary>
    /// Why a log page header was written.
    /// </summary>
    public enum FCOETHEyeHeaderCodes : int
    {
        nNextPage = 0,
        nStartFromReset = 1
    }
}
