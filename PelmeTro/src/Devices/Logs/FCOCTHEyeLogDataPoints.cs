using PelmeTro.Enums.Logs;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelmeTro.Devices.Logs
{
    /// <summary>
    /// A THEye log data container, containing all points for a given type.
    /// </summary>
    public class FCOCTHEyeLogDataPoints
    {
        /// <summary>
        /// float.MaxValue marks the minimum as not yet computed; the getter then computes it from
        /// the points.
        /// </summary>
        private float m_fMinValue;
        /// <summary>
        /// float.MinValue marks the maximum as not yet computed, mirroring the minimum.
        /// </summary>
        private float m_fMaxValue;
        private readonly List<FCOCTHEyeLogDataPoint> m_oLogData;

        /// <summary>
        /// Create one THEye Log data file with a given type.
        /// </summary>
        /// <param name="oType">THEye Log type.</param>
        /// <param name="fLimitUp">Upper limit for which logged data is out of device's range.</param>
        /// <param name="fLimitDown">Lower limit for which logged data is out of device's range.</param>
        public FCOCTHEyeLogDataPoints(FCOELogTypes oType, float fLimitUp, float fLimitDown, float fMinValue = float.MaxValue, float fMaxValue = float.MinValue)
        {
            m_fMinValue = fMinValue;
            m_fMaxValue = fMaxValue;
            m_oLogData = new List<FCOCTHEyeLogDataPoint>();
            Type = oType;
            // Identity by default so values, limits and min/max are copied unchanged unless a
            // converter is set.
            ValueConverter = (fVal) => { return fVal; };
            LimitUp = fLimitUp;
            LimitDown = fLimitDown;
        }

        /// <summary>
        /// Log points type.
        /// </summary>
        public FCOELogTypes Type { get; }

        /// <summary>
        /// Measurement converter, allow to use directly implicite conversion of data to °C / F or °C / K
        /// </summary>
        public Func<float, float> ValueConverter { private get; set; }

        #region LogData

        /// <summary>
        /// All logged data points for this type.
        /// </summary>
        public List<FCOCTHEyeLogDataPoint> LogData { get { return m_oLogData; } }

        /// <summary>
        /// Adding does not update a cached min or max; only the sentinel value triggers a
        /// recompute.
        /// </summary>
        internal FCOCTHEyeLogDataPoint NewValue { set { m_oLogData.Add(value); } }

        /// <summary>
        /// Get the logged measurement trace minimun.
        /// </summary>
        public float MinValue
        {
            get
            {
                // Computed once from the stored points and cached; with no points the sentinel
                // float.MaxValue is returned.
                if ((m_fMinValue == float.MaxValue) && (m_oLogData.Count > 0))
                {
                    m_fMinValue = m_oLogData.Min(x => x.Value);
                }

                return m_fMinValue;
            }
        }

        /// <summary>
        /// Get the logged measurement trace max
        /// </summary>
        public float MaxValue
        {
            get
            {
                // Same lazy caching as MinValue; with no points float.MinValue is returned.
                if ((m_fMaxValue == float.MinValue) && (m_oLogData.Count > 0))
                {
                    m_fMaxValue = m_oLogData.Max(x => x.Value);
                }

                return m_fMaxValue;
            }
        }

        #endregion

        #region Limits

        /// <summary>
        /// Upper limit for which logged data is out of device's range.
        /// </summary>
        public float LimitUp { get; }

        /// <summary>
        /// Lower limit for which logged data is out of device's range.
        /// </summary>
        public float LimitDown { get; }

        #endregion

        internal static FCOCTHEyeLogDataPoints GetSampledRange(FCOCTHEyeLogDataPoints oLog, int nFirstIndex, int nLastIndex, int nSampling, bool isKeepFullMinMax)
        {
            FCOCTHEyeLogDataPoints oOutput;
            if (isKeepFullMinMax)
            {
                // Full-range min/max come from the source before sampling, so they may include
                // points the sample drops.
                oOutput = new FCOCTHEyeLogDataPoints(oLog.Type, oLog.ValueConverter.Invoke(oLog.LimitUp), oLog.ValueConverter.Invoke(oLog.LimitDown),
                    oLog.ValueConverter.Invoke(oLog.MinValue), oLog.ValueConverter.Invoke(oLog.MaxValue));
            }
            else
            {
                // Sentinels make the output compute min/max from its own sampled points on first
                // read.
                oOutput = new FCOCTHEyeLogDataPoints(oLog.Type, oLog.ValueConverter.Invoke(oLog.LimitUp), oLog.ValueConverter.Invoke(oLog.LimitDown),
                    float.MaxValue, float.MinValue);
            }

            for (int i = nFirstIndex; i <= nLastIndex; i += nSampling)
            {
                // Values are converted once here, so the output holds already converted data.
                oOutput.m_oLogData.Add(new FCOCTHEyeLogDataPoint(oLog.ValueConverter.Invoke(oLog.LogData[i].Value), oLog.LogData[i].IsOutOfLimits));
            }

            // Same trailing last-point rule as the bundle so both lists get the same count.
            if ((nLastIndex - nFirstIndex) % nSampling != 0)
            {
                oOutput.m_oLogData.Add(new FCOCTHEyeLogDataPoint(oLog.ValueConverter.Invoke(oLog.LogData[nLastIndex].Value), oLog.LogData[nLastIndex].IsOutOfLimits));
            }

            return oOutput;
        }
    }
}
