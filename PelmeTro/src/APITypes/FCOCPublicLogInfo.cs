namespace PelmeTro.APITypes
{
    /// <summary>
    /// Public information on a device's last log.
    /// </summary>
    public class FCOCPublicLogInfo
    {
    }
}
