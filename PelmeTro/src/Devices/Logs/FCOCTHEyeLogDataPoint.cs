/*
 * Pairs one logged value with its out-of-limits flag; afterwards only Value can change, and only
 * from within the assembly.
 */
namespace PelmeTro.Devices.Logs
{
    /// <summary>
    /// A THEye log value container.
    /// </summary>
    public class FCOCTHEyeLogDataPoint
    {
        public FCOCTHEyeLogDataPoint(float fValue, bool isOutOfLimits)
        {
            Value = fValue;
            IsOutOfLimits = isOutOfLimits;
        }

        public float Value { get; internal set; }
        public bool IsOutOfLimits { get; }

    }
}
