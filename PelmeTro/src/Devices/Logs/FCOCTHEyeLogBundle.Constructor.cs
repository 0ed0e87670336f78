using PelmeTro.Enums;
using PelmeTro.Enums.Logs;
using System.Collections.Generic;

namespace PelmeTro.Devices.Logs
{
    public partial class FCOCTHEyeLogBundle
    {
        /// <summary>
        /// A bundle holding the given point lists per type, with no point date/time yet.
        /// </summary>
        public FCOCTHEyeLogBundle(FCOETHEyeTypeModel eTypeModel, uint unVersions, Dictionary<FCOELogTypes, FCOCTHEyeLogDataPoints> oDictionary, uint unLogPeriod, System.DateTime oEndDate)
            : base(oDictionary)
        {
            TypeModel = eTypeModel;
            Versions = unVersions;
            LogPeriod = unLogPeriod;
            EndDate = oEndDate;
            m_oPointsDateTime = new List<FCOCTHEyeLogDataTime>();
            m_oLogDictionary = oDictionary;
        }
    }
}
