/*
 * Decodes a raw flash dump of temperature and humidity readings into a log bundle of timestamped,
 * converted and limit-checked points. ExtractLog loads the conversion factors, then walks the
 * bytes. Each flash page opens with a header holding a full reading, followed by one-byte relative
 * or three-byte absolute readings, told apart by the top two bits. Erased bytes, unknown types and
 * bad headers skip to the next page. A shared CLastPoint carries the last raw values and the
 * restarts seen so far. Afterwards, timestamps are shifted around device resets, or rebuilt from
 * the first header when they drift.
 */
using PelmeTro.Enums;
using PelmeTro.Enums.Logs;
using PelmeTro.Interfaces;
using PelmeTro.Types;
using PelmeTro.APITypes;
using System.Collections.Generic;
using System.IO;
using System;
using System.Threading.Tasks;
using System.Linq;
using ZenmeRel;

namespace PelmeTro.Devices.Logs
{
    public class FCOCTHEyeTHLogReader : FCOILogReader
    {
        /// <summary>
        /// Running decode state passed to every handler: the last raw values, which relative
        /// readings add their deltas to, plus reset bookkeeping.
        /// </summary>
        protected class CLastPoint
        {
            public short         Temperature      { get; set; }
            public short         Humidity         { get; set; }
            /// <summary>
            /// Once set by a reset header, this stays true for every later point of the same
            /// decode.
            /// </summary>
            public bool          IsTimeIDImprecise{ get; set; }
            /// <summary>
            /// Positions in PointsDateTime of the header points that follow a reset; only filled
            /// together with IsTimeIDImprecise, so it is non-empty whenever that flag is true.
            /// </summary>
            public List<int>     RestartIndexes   { get; } = new List<int> ();
        }

        public event EventHandler<float>? LogProgressUpdated;

        /// <summary>
        /// Set at the start of each ExtractLog and read by ComputeTemperature and ComputeHumidity;
        /// the next call overwrites them.
        /// </summary>
        protected double TemperatureFactor { get; set; }
        protected double TemperatureOffset { get; set; }
        protected double HumidityFactor    { get; set; }
        protected double HumidityOffset    { get; set; }

        public async Task<FCOCTHEyeLogBundle> ExtractLog (FCOCTHEyeVersions                             oVersion,
                                                          List<byte>                                   oRawData,
                                                          ushort                                       usLogPeriod, 
                                                          Dictionary<FCOELogTypes, FCOCTHEyeLimits>    oLimits,
                                                          FCOCDeviceSpecifications                     oDeviceSpecs,
                                                          uint                                         unFlashPageSize,
                                                          DateTime                                     oEndDate)
        {
            if (oDeviceSpecs?.sensor_parameters == null)
            {
                throw new ArgumentNullException ("sensor_parameters", GetType().Name + " - ExtractLog exception: Device specs sensor parameters are not set.");
            }
            // Any failure in this chain, whether a null link or an unset nullable Value, is
            // rethrown as ArgumentNullException.
            try
            {
                TemperatureFactor = (double) oDeviceSpecs.sensor_parameters.measure_conversion.temperature.factor_degree1!.Value;
                TemperatureOffset = (double) oDeviceSpecs.sensor_parameters.measure_conversion.temperature.offset!.Value;
                HumidityFactor    = (double) oDeviceSpecs.sensor_parameters.measure_conversion.humidity.factor_degree1!.Value;
                HumidityOffset    = (double) oDeviceSpecs.sensor_parameters.measure_conversion.humidity.offset!.Value;
            }
            catch
            {
                throw new ArgumentNullException ("sensor_parameters", GetType().Name + " - ExtractLog exception: Device specs sensor conversion parameters are not set.");
            }

            return await Task.Run (() =>
            {
                // A null limits dictionary yields a null bundle instead of an exception; a
                // dictionary missing the Temperature or Humidity key throws KeyNotFoundException
                // below.
                if (oLimits == null)
                {
                    return null!;
                }

                FCOCTHEyeLogDataPoints                      oTemperatureDataPoints       = new FCOCTHEyeLogDataPoints (FCOELogTypes.Temperature, oLimits[FCOELogTypes.Temperature].LimitUp,   oLimits[FCOELogTypes.Temperature].LimitDown,   float.MaxValue, float.MinValue);
                FCOCTHEyeLogDataPoints                      oHumidityDataPoints          = new FCOCTHEyeLogDataPoints (FCOELogTypes.Humidity,    oLimits[FCOELogTypes.Humidity].LimitUp,      oLimits[FCOELogTypes.Humidity].LimitDown,      float.MaxValue, float.MinValue);
                Dictionary<FCOELogTypes, FCOCTHEyeLogDataPoints> oPointsPerType               = new Dictionary<FCOELogTypes, FCOCTHEyeLogDataPoints> { { FCOELogTypes.Temperature, oTemperatureDataPoints }, { FCOELogTypes.Humidity, oHumidityDataPoints } };
                FCOCTHEyeLogBundle                          oLog                         = new FCOCTHEyeLogBundle (oVersion, oPointsPerType, usLogPeriod, oEndDate);
                
                FCOCTHEyeLogHeader?                         oFirstHeader                 = null;
                FCOCTHEyeLogHeader?                         oCurrentHeader               = null;
                uint                                        unCurrentId                  = 0;
                int                                         nCurrentDecode               = 0;
                int                                         nCount                       = oRawData.Count;
                CLastPoint                                  oLastPoint                   = new CLastPoint ();

                while (nCurrentDecode < nCount)
                {
                    // Top two bits give the record type: 0 is a relative reading, 1 is an absolute
                    // reading, and anything else ends the page.
                    int e = (oRawData[nCurrentDecode] >> 6) & 3;
                    // Page boundaries are checked first, so the first byte of every page is always
                    // read as a header, whatever its bits. Point ids restart at 1 after each
                    // header.
                    if ((nCurrentDecode % unFlashPageSize) == 0)
                    {
                        float              fProgress = ((float)nCurrentDecode / (float)nCount);
                        OnLogProgressUpdated(fProgress);
                        oCurrentHeader = HandleHeader (oRawData, nCurrentDecode, oLimits, oLog, oLastPoint);
                        unCurrentId = 1;

                        if (oCurrentHeader == null)
                        {
                            System.Console.Error.WriteLine (GetType().Name + " - " + nameof (HandleHeader) + " Decode " + "{0} is " + "Corrupted because header is missing.", nCurrentDecode);
                            // Skipping the whole page keeps readings from being decoded without a
                            // header, so the oCurrentHeader! uses below never see a null.
                            nCurrentDecode = JumpToNextPage (nCurrentDecode, unFlashPageSize);
                        }
                        else
                        {
                            if (oFirstHeader == null)
                            {
                                oFirstHeader = oCurrentHeader;
                            }
                            nCurrentDecode += oCurrentHeader.HeaderLength;
                        }
                    }
                    else if (oRawData[nCurrentDecode] == 255)
                    {
                        // Erased flash marks the unused rest of a page.
                        nCurrentDecode = JumpToNextPage (nCurrentDecode, unFlashPageSize);
                    }
                    else if (e == 0)
                    {
                        nCurrentDecode = HandleRelativeReading (oRawData, nCurrentDecode, oCurrentHeader!, oLimits, unCurrentId, oLog, oLastPoint);
                        unCurrentId++;
                    }
                    else if (e == 1)
                    {
                        // An absolute reading needs three bytes on the same page. With a 256-byte
                        // page, offsets 254 and 255 are rejected, while 253 uses bytes 253 to 255.
                        // The second test catches data that ends before three bytes remain.
                        if (((nCurrentDecode % unFlashPageSize) >= (unFlashPageSize - 2)) || (nCurrentDecode > (oRawData.Count - 3)))
                        {
                            System.Console.Error.WriteLine (GetType().Name + " - " + nameof (HandleHeader) + " Decode " + "{0} is " + "Corrupted because place miss at the end of a page for an absolute point type", nCurrentDecode);
                            nCurrentDecode = JumpToNextPage (nCurrentDecode, unFlashPageSize);
                        }
                        else
                        {
                            nCurrentDecode = HandleAbsoluteReading (oRawData, nCurrentDecode, oCurrentHeader!, oLimits, unCurrentId, oLog, oLastPoint);
                            unCurrentId++;
                        }
                    }
                    else
                    {
                        // Types 2 and 3 are not decoded; the rest of the page is dropped.
                        nCurrentDecode = JumpToNextPage (nCurrentDecode, unFlashPageSize);
                    }
                }

                if (oFirstHeader != null     &&
                    oFirstHeader.LogInterval != null &&
                    oLog != null)
                {
                    // After a reset, timestamps are aligned on the end date per restart segment
                    // instead of being checked for drift.
                    if (oLastPoint.IsTimeIDImprecise)
                    {
                        FixLogsTimestamps (oLog, oLastPoint);
                    }
                    else
                    {
                        // Start time in Unix seconds is the header's timestamp moved forward by
                        // the TimeID gain since the start TimeID.
                        DateTime oStartDate = DateTimeOffset.FromUnixTimeSeconds ((long)(oFirstHeader.StartDateTimestamp + oFirstHeader.TimeID - oFirstHeader.StartTimeID)).UtcDateTime;

                        // The point count is taken from the first series in the bundle.
                        if (CheckForTimestampDrift (oStartDate, oEndDate, (int)oFirstHeader.LogInterval.Period, oLog.Values.First().LogData.Count()))
                        {
                            ReformatTimestamps (oLog, oStartDate, oFirstHeader);
                        }
                    }
                }

                OnLogProgressUpdated(1);

                return oLog;
            });
        }

        /// <summary>
        /// Always moves to the start of the following page, even from a boundary. With page 256,
        /// index 300 gives (1+1)*256 = 512, and index 256 also gives 512.
        /// </summary>
        protected static int JumpToNextPage (int nCurrentDecode, uint unFlashPageSize)
        {
            return (int) (((nCurrentDecode / unFlashPageSize) + 1) * unFlashPageSize);
        }

        /// <summary>
        /// True when the points cannot fit between start and end, or leave more than one interval
        /// unexplained. With a 60 s interval and 11 points, the expected span is 600 s. An actual
        /// 630 s returns false, 700 s returns true (100 &gt; 60), and 590 s returns true.
        /// </summary>
        protected static bool CheckForTimestampDrift (DateTime oStartLogTime, DateTime oEndDate, int nLogInterval, int nPointsAmount)
        {
            TimeSpan oActualDuration    = (oEndDate - oStartLogTime).Duration();
            TimeSpan oTheoricalDuration = TimeSpan.FromSeconds (nLogInterval) * (nPointsAmount - 1);
            TimeSpan oLogIntervalRange  = new TimeSpan (0, 0, nLogInterval).Duration();

            return oTheoricalDuration > oActualDuration || ((oActualDuration - oTheoricalDuration) > oLogIntervalRange);
        }

        /// <summary>
        /// Rebuilds every timestamp from the first header, numbering points from 0 in bundle order
        /// regardless of page.
        /// </summary>
        protected static void ReformatTimestamps (FCOCTHEyeLogBundle oLogs, DateTime oExistingStartLogTime, FCOCTHEyeLogHeader oFirstHeader)
        {
            int nPointId = 0;

            foreach (FCOCTHEyeLogDataTime oPoint in oLogs.PointsDateTime)
            {
                DateTime oPointDateTime = oFirstHeader.ComputePointDateTime(nPointId);

                oPoint.PointDateTime = oPointDateTime;

                nPointId += 1;
            }
        }

        /// <summary>
        /// Caller must only use this when RestartIndexes is non-empty, which IsTimeIDImprecise
        /// guarantees.
        /// </summary>
        protected static void FixLogsTimestamps (FCOCTHEyeLogBundle oLogs, CLastPoint oLastPoint)
        {
            DateTime oEndDate = oLogs.EndDate;
            // Amount needed to land the last point exactly on the bundle's end date.
            TimeSpan oTimestampShift = oEndDate - oLogs.PointsDateTime[oLogs.PointsDateTime.Count - 1].PointDateTime;
            // The segment after the last restart is moved by the full shift.
            foreach (FCOCTHEyeLogDataTime oPointDateTime in oLogs.PointsDateTime.Slice (oLastPoint.RestartIndexes[oLastPoint.RestartIndexes.Count - 1], oLogs.PointsDateTime.Count - oLastPoint.RestartIndexes[oLastPoint.RestartIndexes.Count - 1]))
            {
                oPointDateTime.PointDateTime += oTimestampShift;
            }

            if (oLastPoint.RestartIndexes.Count > 1)
            {
                // The shift is split evenly across restarts. Each earlier segment is moved by its
                // share minus the gap that preceded its restart, with 5 minutes assumed at index
                // 0. Example: a 2 h shift with 2 restarts gives 1 h each, and a 10 min gap moves
                // the first segment by 50 min.
                TimeSpan oTimestampShiftByRestart = oTimestampShift / oLastPoint.RestartIndexes.Count;

                for (int i = 0; i < oLastPoint.RestartIndexes.Count - 1; ++i)
                {
                    int nRestartStartId = oLastPoint.RestartIndexes[i];
                    int nRestartEndId   = oLastPoint.RestartIndexes[i + 1];
                    
                    TimeSpan oCurrentInterval = nRestartStartId > 0
                                              ? oLogs.PointsDateTime[nRestartStartId].PointDateTime - oLogs.PointsDateTime[nRestartStartId - 1].PointDateTime
                                              : new TimeSpan (0, 5, 0);
                    TimeSpan oCurrentTimestampShift = oTimestampShiftByRestart - oCurrentInterval;

                    foreach (FCOCTHEyeLogDataTime oPointDateTime in oLogs.PointsDateTime.Slice (nRestartStartId, nRestartEndId - nRestartStartId))
                    {
                        oPointDateTime.PointDateTime += oCurrentTimestampShift;
                    }
                }
            }
        }

        /// <summary>
        /// Linear conversion of the raw count. With, say, factor 0.1 and offset -40, a raw 650
        /// gives 25.
        /// </summary>
        protected float ComputeTemperature (short sTemperatureRaw)
        {
            return (float)(TemperatureOffset + sTemperatureRaw * TemperatureFactor);
        }

        protected float ComputeHumidity (short sHumidityRaw)
        {
            // Capped at 100 from above only; low results pass through unchanged.
            return Math.Min ((float)(HumidityOffset + sHumidityRaw * HumidityFactor), 100);
        }

        private FCOCTHEyeLogHeader? HandleHeader (List<byte> oRawData, int nDataIndex, Dictionary<FCOELogTypes, FCOCTHEyeLimits> oLimits, FCOCTHEyeLogBundle oLogs, CLastPoint oLastPoint)
        {
            FCOCTHEyeLogHeader oResult;
            try
            {
                // A parse failure surfaces as InvalidDataException, which becomes a null return so
                // the caller skips the page.
                oResult = new FCOCTHEyeLogHeader (oRawData, nDataIndex, 3);
            }
            catch (InvalidDataException oException)
            {
                Console.Error.WriteLine (GetType().Name + " - " + nameof (HandleHeader) + " exception: " + oException.Message);
                return null;
            }

            // 11-bit temperature: the low 3 bits of PointData[1] are the high bits above
            // PointData[0]. For {0x10, 0x0B, 0x02}, 3<<8 + 16 = 784.
            oLastPoint.Temperature = (short)((((int)oResult.PointData[1] & 7) << 8) + (int)oResult.PointData[0]);
            float fTemperature = ComputeTemperature (oLastPoint.Temperature);
            bool  bTemperatureAlert = fTemperature >= oLimits[FCOELogTypes.Temperature].LimitUp || fTemperature <= oLimits[FCOELogTypes.Temperature].LimitDown;
            // 11-bit humidity: bits 3 to 7 of PointData[1] are the low bits, and the low 6 bits of
            // PointData[2] sit above them. For the same bytes, 1 + (2<<5) = 65.
            oLastPoint.Humidity    = (short)(((int)oResult.PointData[1] >> 3 & 31) + (short)(((int)oResult.PointData[2] & 63) << 5));
            float fHumidity = ComputeHumidity (oLastPoint.Humidity);
            bool  bHumidityAlert = fHumidity >= oLimits[FCOELogTypes.Humidity].LimitUp || fHumidity <= oLimits[FCOELogTypes.Humidity].LimitDown;

            bool bHasReset = false;
            // A reset page at offset 0 is just the log start and is not counted as a restart.
            // Later, the previous point is dropped before the header's point replaces it.
            if (oResult.PageReason == FCOETHEyeHeaderCodes.nStartFromReset && nDataIndex != 0)
            {
                bHasReset = true;
                oLastPoint.IsTimeIDImprecise = true;
                oLogs.RemoveLastPoint();
            }

            oLogs.NewValue = (new (oResult.PointDateTime, oLastPoint.IsTimeIDImprecise, bHasReset),
                             [new (FCOELogTypes.Temperature, fTemperature, bTemperatureAlert),
                              new (FCOELogTypes.Humidity,    fHumidity,    bHumidityAlert)]);

            if (bHasReset)
            {
                // Index of the header point just added, which opens the new restart segment.
                oLastPoint.RestartIndexes.Add(oLogs.PointsDateTime.Count - 1);
            }

            return oResult;
        }

        private int HandleRelativeReading(List<byte> oRawData, int nDataIndex, FCOCTHEyeLogHeader oHeader, Dictionary<FCOELogTypes, FCOCTHEyeLimits> oLimits, uint unCurrentId, FCOCTHEyeLogBundle oLogs, CLastPoint oLastPoint)
        {
            int nResult = 1;
            // Bit 5 is the temperature sign and bits 4 to 3 the magnitude, so deltas span -4..-1
            // or 0..3. Byte 0x2D has bit 5 set and magnitude 1, giving 1-4 = -3.
            if ((oRawData[nDataIndex] & 32) == 0)
            {
                oLastPoint.Temperature += (short)((oRawData[nDataIndex] >> 3) & 3);
            }
            else
            {
                oLastPoint.Temperature += (short)((oRawData[nDataIndex] >> 3 & 3) - 4);
            }
            // Same scheme for humidity with sign bit 2 and magnitude bits 1 to 0. For 0x2D this
            // also gives -3.
            if ((oRawData[nDataIndex] & 4) == 0)
            {
                oLastPoint.Humidity += (short)(oRawData[nDataIndex] & 3);
            }
            else
            {
                oLastPoint.Humidity += (short)((oRawData[nDataIndex] & 3) - 4);
            }

            float fTemperature = ComputeTemperature (oLastPoint.Temperature);
            bool  bTemperatureAlert = fTemperature >= oLimits[FCOELogTypes.Temperature].LimitUp || fTemperature <= oLimits[FCOELogTypes.Temperature].LimitDown;
            float fHumidity    = ComputeHumidity (oLastPoint.Humidity);
            bool  bHumidityAlert    = fHumidity >= oLimits[FCOELogTypes.Humidity].LimitUp || fHumidity <= oLimits[FCOELogTypes.Humidity].LimitDown;
            // The timestamp comes from the page header and the point's position on the page, not
            // from the byte itself.
            DateTime   oPointDateTime = oHeader.ComputePointDateTime(unCurrentId);

            oLogs.NewValue = (new (oPointDateTime, oLastPoint.IsTimeIDImprecise, false),
                             [new (FCOELogTypes.Temperature, fTemperature, bTemperatureAlert),
                              new (FCOELogTypes.Humidity,    fHumidity,    bHumidityAlert)]);

            // Relative readings take one byte.
            return nResult + nDataIndex;
        }

        private int HandleAbsoluteReading(List<byte> oRawData, int nDataIndex, FCOCTHEyeLogHeader oHeader, Dictionary<FCOELogTypes, FCOCTHEyeLimits> oLimits, uint unCurrentId, FCOCTHEyeLogBundle oLogs, CLastPoint oLastPoint)
        {
            int nResult = 3;
            
            // 11-bit temperature from the low 6 bits of byte 0 and the low 5 bits of byte 1. For
            // {0x50, 0x2C, 0x08}, 16 + (12<<6) = 784.
            oLastPoint.Temperature = (short)((oRawData[nDataIndex] & 63) + (short)((oRawData[nDataIndex + 1] & 31) << 6));
            float fTemperature = ComputeTemperature (oLastPoint.Temperature);
            bool  bTemperatureAlert = fTemperature >= oLimits[FCOELogTypes.Temperature].LimitUp || fTemperature <= oLimits[FCOELogTypes.Temperature].LimitDown;
            // Humidity comes from the top 3 bits of byte 1 plus byte 2 shifted by 3. For the same
            // bytes, 1 + (8<<3) = 65. Storing it resets the base for the following deltas.
            oLastPoint.Humidity = (short)((oRawData[nDataIndex + 1] >> 5 & 7) + (short)(oRawData[nDataIndex + 2] << 3));
            float fHumidity = ComputeHumidity (oLastPoint.Humidity);
            bool  bHumidityAlert = fHumidity >= oLimits[FCOELogTypes.Humidity].LimitUp || fHumidity <= oLimits[FCOELogTypes.Humidity].LimitDown;
            DateTime   oPointDateTime = oHeader.ComputePointDateTime(unCurrentId);

            oLogs.NewValue = (new (oPointDateTime, oLastPoint.IsTimeIDImprecise, false),
                             [new (FCOELogTypes.Temperature, fTemperature, bTemperatureAlert),
                              new (FCOELogTypes.Humidity,    fHumidity,    bHumidityAlert)]);

            return nResult + nDataIndex;
        }

        /// <summary>
        /// Runs on the Task.Run worker thread, so handlers are not called on the caller's context.
        /// Progress is reported at each page start as the fraction of bytes read, then once as 1 at
        /// the end.
        /// </summary>
        protected void OnLogProgressUpdated (float fProgress)
        {
            LogProgressUpdated?.Invoke (this, fProgress);
        }
    }
}
