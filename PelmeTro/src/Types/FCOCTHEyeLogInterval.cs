namespace PelmeTro.Types
{
    /// <summary>
    /// Log interval of a log page header.
    /// </summary>
    public class FCOCTHEyeLogInterval
    {
        public FCOCTHEyeLogInterval(ushort usPeriod)
        {
            Period = usPeriod;
        }

        /// <summary>
        /// Period between two points, in seconds.
        /// </summary>
        public ushort Period { get; }
    }
}
