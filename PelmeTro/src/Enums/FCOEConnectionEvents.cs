namespace PelmeTro.Enums
{
    /// <summary>
    /// Steps of a device connection, as reported by ConnectionStatus.
    /// </summary>
    public enum FCOEConnectionEvents
    {
        nClosed,
        nAttempting,
        nFailed,
        nRetrying,
        nSuccessful,
        nLost
    }
}
