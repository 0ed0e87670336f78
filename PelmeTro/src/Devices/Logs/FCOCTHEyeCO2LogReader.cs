namespace PelmeTro.Devices.Logs
{
    /// <summary>
    /// THEye Temperature / Humidity log manager
    /// </summary>
    public class FCOCTHEyeCO2LogReader : FCOCTHEyeTHLogReader
    {
        /// <summary>
        /// Create a temperature humidity log data manager
        /// </summary>
        public FCOCTHEyeCO2LogReader() : base() { }
    }
}
