namespace PelmeTro.Interfaces
{
    /// <summary>
    /// A sensor device.
    /// </summary>
    public interface FCOITHEyeDeviceBase
    {
    }
}
