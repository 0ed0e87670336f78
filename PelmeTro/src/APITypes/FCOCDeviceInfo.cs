namespace PelmeTro.APITypes
{
    /// <summary>
    /// Device information held by the backend.
    /// </summary>
    public class FCOCDeviceInfo
    {
    }
}
