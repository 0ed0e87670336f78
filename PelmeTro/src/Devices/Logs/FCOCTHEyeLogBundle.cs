using PelmeTro.Enums;
using PelmeTro.Enums.Logs;
using PelmeTro.Types;
using System.Collections.Generic;

namespace PelmeTro.Devices.Logs
{
    /// <summary>
    /// THEye log bundle, containing all supported and available log types for a given device version.
    /// </summary>
    public partial class FCOCTHEyeLogBundle : Dictionary<FCOELogTypes, FCOCTHEyeLogDataPoints>
    {
        /// <summary>
        /// Per-type point lists read by RemoveLastPoint; it is not the inherited dictionary that
        /// the indexer and GetSampledRange use.
        /// </summary>
        private Dictionary<FCOELogTypes, FCOCTHEyeLogDataPoints> m_oLogDictionary;
        /// <summary>
        /// One entry per logged point, kept in step by index with every type's LogData list.
        /// </summary>
        private readonly List<FCOCTHEyeLogDataTime> m_oPointsDateTime;

        /// <summary>
        /// Device type model
        /// </summary>
        public FCOETHEyeTypeModel TypeModel { get; }
        /// <summary>
        /// Main firmware version
        /// </summary>
        public uint Versions { get; }
        /// <summary>
        /// Log period
        /// </summary>
        public uint LogPeriod { get; }
        /// <summary>
        /// Log end date
        /// </summary>
        public System.DateTime EndDate { get; }
        /// <summary>
        /// Date/time of every logged point.
        /// </summary>
        public List<FCOCTHEyeLogDataTime> PointsDateTime { get { return m_oPointsDateTime; } }

        /// <summary>
        /// Add one point date/time and its values for each given log type.
        /// </summary>
        public (FCOCTHEyeLogDataTime, FCOCTHEyeLogDataPointInsert[]) NewValueFast
        {
            set
            {
                // Each insert targets its own type through the indexer, so a type missing from the
                // bundle throws KeyNotFoundException before the date/time is added.
                foreach (FCOCTHEyeLogDataPointInsert oInsert in value.Item2)
                {
                    this[oInsert.Type].NewValue = new FCOCTHEyeLogDataPoint(oInsert.Value, oInsert.IsOutOfLimits);
                }
                // Added after the values, so a failed insert leaves the date/time list unchanged
                // while earlier types may already hold the new value.
                m_oPointsDateTime.Add(value.Item1);
            }
        }

        /// <summary>
        /// Add one point date/time and its values for each given log type.
        /// </summary>
        public (FCOCTHEyeLogDataTime, FCOCTHEyeLogDataPointInsert[]) NewValue
        {
            set
            {
                // Same order as NewValueFast: values per type first, then the shared date/time.
                foreach (FCOCTHEyeLogDataPointInsert oInsert in value.Item2)
                {
                    this[oInsert.Type].NewValue = new FCOCTHEyeLogDataPoint(oInsert.Value, oInsert.IsOutOfLimits);
                }
                m_oPointsDateTime.Add(value.Item1);
            }
        }

        /// <summary>
        /// This THEye Temperature / Humidity log data fetched from the device.
        /// </summary>
        public FCOCTHEyeLogBundle(FCOCTHEyeVersions oVersion, Dictionary<FCOELogTypes, FCOCTHEyeLogDataPoints> oDictionary, uint unLogPeriod, System.DateTime oEndDate)
            : this(oVersion.TypeModel, oVersion.Versions, oDictionary, unLogPeriod, oEndDate)
        {

        }

        /// <summary>
        /// Get one sampled range of each log type in the THEye log bundle.
        /// The min and max detection still happens on the full range.
        /// </summary>
        /// <param name="oLogBundle">THEye log bundle structure</param>
        /// <param name="nFirstIndex">First index of the range to consider.</param>
        /// <param name="nLastIndex">Last index of the range to consider.</param>
        /// <param name="nSampling">Sampling interval.</param>
        /// <param name="isKeepFullMinMax">If true, will keep min and max values from the full range, otherwise will only use min/max from sampled range.</param>
        /// <returns></returns>
        public static FCOCTHEyeLogBundle GetSampledRange(FCOCTHEyeLogBundle oLogBundle, int nFirstIndex, int nLastIndex, int nSampling, bool isKeepFullMinMax = false)
        {
            // Indices are inclusive, so nLastIndex itself is read later and must be a valid
            // position.
            if (nFirstIndex < 0)
            {
                throw new System.ArgumentOutOfRangeException(nameof(nFirstIndex), "First points must be equal or greater than 0.");
            }

            if (nLastIndex <= 0)
            {
                throw new System.ArgumentOutOfRangeException(nameof(nLastIndex), "Last point must be greater than 0.");
            }

            // nLastIndex is read as PointsDateTime[nLastIndex], so it must stay below Count.
            if (nLastIndex >= oLogBundle.PointsDateTime.Count)
            {
                throw new System.ArgumentOutOfRangeException(nameof(nLastIndex), $"Last point must be lower than " +
                    $"full log points count ({oLogBundle.PointsDateTime.Count}).");
            }

            if (nSampling <= 0)
            {
                throw new System.ArgumentOutOfRangeException(nameof(nSampling), "Sampling interval must be greater than 0.");
            }

            Dictionary<FCOELogTypes, FCOCTHEyeLogDataPoints> oLogDictionary = new Dictionary<FCOELogTypes, FCOCTHEyeLogDataPoints>();

            foreach (KeyValuePair<FCOELogTypes, FCOCTHEyeLogDataPoints> oKeyValue in oLogBundle)
            {
                // Each type is sampled with the same indices so its points stay aligned with the
                // sampled date/time list.
                oLogDictionary.Add(oKeyValue.Key, FCOCTHEyeLogDataPoints.GetSampledRange(oLogBundle[oKeyValue.Key], nFirstIndex, nLastIndex,
                    nSampling, isKeepFullMinMax));
            }

            // The period grows with the step, e.g. a 60 s period sampled every 5 points gives 300
            // s.
            FCOCTHEyeLogBundle oOutput = new FCOCTHEyeLogBundle(oLogBundle.TypeModel, oLogBundle.Versions, oLogDictionary, oLogBundle.LogPeriod * (uint)nSampling, oLogBundle.EndDate);
            // Takes first, first+step, and so on up to last inclusive, e.g. 0..10 by 3 gives
            // 0,3,6,9.
            for (int i = nFirstIndex; i <= nLastIndex; i += nSampling)
            {
                oOutput.m_oPointsDateTime.Add(oLogBundle.PointsDateTime[i]);
            }

            // Appends the last point when the step skips it, e.g. 0..10 by 3 adds 10 after 9; none
            // is added when 0..9 by 3 already ends on 9.
            if ((nLastIndex - nFirstIndex) % nSampling != 0)
            {
                oOutput.m_oPointsDateTime.Add(oLogBundle.PointsDateTime[nLastIndex]);
            }

            return oOutput;
        }

        internal void RemoveLastPoint()
        {
            // Removes one date/time and one value per type together so the lists keep equal
            // length; an empty list throws here.
            PointsDateTime.RemoveAt(PointsDateTime.Count - 1);

            foreach (KeyValuePair<FCOELogTypes, FCOCTHEyeLogDataPoints> oKeyValue in m_oLogDictionary)
            {
                oKeyValue.Value.LogData.RemoveAt(oKeyValue.Value.LogData.Count - 1);
            }
        }
    }
}
