using PelmeTro.Enums.Logs;

namespace PelmeTro.Devices.Logs
{
    /// <summary>
    /// A data point value expressed with a given FCOELogTypes type.
    /// </summary>
    public class FCOCTHEyeLogDataPointInsert : FCOCTHEyeLogDataPoint
    {
        /// <summary>
        /// Data point value expressed with a given FCOELogTypes type.
        /// </summary>
        /// <param name="oType">THEye log type.</param>
        /// <param name="fValue">Type specific data value.</param>
        /// <param name="isOutOfLimits">Is this value out of device limits ?</param>
        public FCOCTHEyeLogDataPointInsert(FCOELogTypes oType, float fValue, bool isOutOfLimits)
            : base(fValue, isOutOfLimits)
        {
            // Type picks which per-type list in the bundle receives this value when inserted
            // through NewValue or NewValueFast.
            Type = oType;
        }
        /// <summary>
        /// Read only, so an insert cannot be moved to another type after creation.
        /// </summary>
        public FCOELogTypes Type { get; }
    }
}
