namespace PelmeTro.Types
{
    /// <summary>
    /// Lock status register of a device.
    /// </summary>
    public class FCOCTHEyeLockStatus
    {
        public FCOCTHEyeLockStatus(uint unStatus)
        {
            Status = unStatus;
        }

        public uint Status { get; }
    }
}
