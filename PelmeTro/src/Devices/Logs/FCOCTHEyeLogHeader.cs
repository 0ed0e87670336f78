using PelmeTro.Enums;
using PelmeTro.Types;
using System;
using System.Collections.Generic;
using System.IO;

namespace PelmeTro.Devices.Logs
{
    /// <summary>
    /// THEye Log page storage header
    /// </summary>
    public class FCOCTHEyeLogHeader
    {
        /// <summary>
        /// Header version
        /// </summary>
        public byte HeaderVersion { get; private set; }
        /// <summary>
        /// Header length including LRC and hash
        /// </summary>
        public int HeaderLength { get; private set; }
        /// <summary>
        /// Indicate if a previous log countinued from last page
        /// </summary>
        public FCOETHEyeHeaderCodes PageReason { get; private set; }
        /// <summary>
        /// Previous page data stored in this header (can be null)
        /// </summary>
        public byte[] PointData { get; private set; }
        /// <summary>
        /// Point date/time
        /// </summary>
        public DateTime PointDateTime { get; private set; }
        /// <summary>
        /// Start of TimeID
        /// </summary>
        public uint TimeID { get; private set; }
        /// <summary>
        /// Log interval structure that contains type identifier and period in seconds.
        /// </summary>
        public FCOCTHEyeLogInterval LogInterval { get; private set; }
        /// <summary>
        /// Number of time a device was restarted
        /// </summary>
        public ushort LoopCounter { get; private set; }
        /// <summary>
        /// Date when THEye start logging
        /// </summary>
        public uint StartDateTimestamp { get; private set; }
        /// <summary>
        /// Indicate if log has been interrupted by a start or a configuration by the application
        /// </summary>
        public bool HasBeenInterrupted { get { return (StartDateTimestamp & 0x01) == 1; } }
        /// <summary>
        /// Start of TimeID
        /// </summary>
        public uint StartTimeID { get; private set; }
        /// <summary>
        /// See FCOCTHEyeSynchroStatus
        /// </summary>
        public byte SyncStatus { get; private set; }
        /// <summary>
        /// CTHEye battery voltage in Volts.
        /// </summary>
        public float BatteryVoltage { get; private set; }
        /// <summary>
        /// Header SHA1 signature
        /// </summary>
        public byte[] Hash { get; private set; }

        public FCOCTHEyeLogHeader(List<byte> oData, int nOffset, int nDataByteCount)
        {
            HeaderVersion = oData[nOffset];
            // Only the high nibble is checked, so any version from 0xD0 to 0xDF is accepted.
            if ((HeaderVersion & 0xF0) != 0xD0)
            {
                throw new InvalidDataException("This THEye log header type is not supported");
            }

            // The stored length byte excludes the version and length bytes themselves, e.g. 0x28
            // gives 42.
            HeaderLength = oData[nOffset + 1] + 2;

            int nPageReason = Convert.ToInt32(oData[nOffset + 2]);
            // Rejects page reason bytes that are not a defined FCOETHEyeHeaderCodes value before
            // casting.
            if (!Enum.IsDefined(typeof(FCOETHEyeHeaderCodes), nPageReason))
            {
                throw new InvalidDataException("This THEye log header page reason is not supported");
            }
            PageReason = (FCOETHEyeHeaderCodes)nPageReason;

            // Point data of caller-given size sits between the page reason and the time fields,
            // shifting all later offsets.
            int nIndex = nOffset + 3 + nDataByteCount;
            // With nDataByteCount of zero PointData is an empty array.
            PointData = oData.Slice(nOffset + 3, nIndex - (nOffset + 3)).ToArray();

            Span<byte> oLastLogDateSpan = new Span<byte>(new byte[4], 0, 4);
            oLastLogDateSpan[0] = oData[nIndex++];
            oLastLogDateSpan[1] = oData[nIndex++];
            oLastLogDateSpan[2] = oData[nIndex++];
            oLastLogDateSpan[3] = oData[nIndex++];

            // BitConverter uses machine byte order, so these fields decode as little-endian only
            // on little-endian hosts.
            TimeID = BitConverter.ToUInt32(oLastLogDateSpan);

            Span<byte> oPeriodSpan = new Span<byte>(new byte[2], 0, 2);
            oPeriodSpan[0] = oData[nIndex++];
            oPeriodSpan[1] = oData[nIndex++];

            LogInterval = new FCOCTHEyeLogInterval(BitConverter.ToUInt16(oPeriodSpan));

            Span<byte> oLoopCounter = new Span<byte>(new byte[2], 0, 2);
            oLoopCounter[0] = oData[nIndex++];
            oLoopCounter[1] = oData[nIndex++];

            LoopCounter = BitConverter.ToUInt16(oLoopCounter);

            Span<byte> oStartDateSpan = new Span<byte>(new byte[4], 0, 4);
            oStartDateSpan[0] = oData[nIndex++];
            oStartDateSpan[1] = oData[nIndex++];
            oStartDateSpan[2] = oData[nIndex++];
            oStartDateSpan[3] = oData[nIndex++];

            StartDateTimestamp = BitConverter.ToUInt32(oStartDateSpan);

            Span<byte> oStartTimeIDSpan = new Span<byte>(new byte[4], 0, 4);
            oStartTimeIDSpan[0] = oData[nIndex++];
            oStartTimeIDSpan[1] = oData[nIndex++];
            oStartTimeIDSpan[2] = oData[nIndex++];
            oStartTimeIDSpan[3] = oData[nIndex++];
            StartTimeID = BitConverter.ToUInt32(oStartTimeIDSpan);

            SyncStatus = oData[nIndex++];

            // The raw byte is stored as volts with no scaling.
            BatteryVoltage = oData[nIndex++];

            List<byte> oHashData = new List<byte>();
            // The hash is read from a fixed offset 32 to the header end, independent of nIndex, so
            // it assumes the fields before it end at that offset.
            for (int nI = nOffset + 32; nI < nOffset + HeaderLength; ++nI)
            {
                oHashData.Add(oData[nI]);
            }
            Hash = oHashData.ToArray();

            // Start time plus the distance in time IDs from the start, e.g. start 1000, TimeID 50,
            // StartTimeID 20 gives 1030 seconds Unix time, in UTC.
            PointDateTime = DateTimeOffset.FromUnixTimeSeconds(StartDateTimestamp + TimeID - StartTimeID).UtcDateTime;
        }

        /// <summary>
        /// Compute the exact point date/time depending on the ID of the point.
        /// </summary>
        /// <param name="lCurrentID">ID of a point.</param>
        /// <returns>Date/time corresponding to this point.</returns>
        public DateTime ComputePointDateTime(long lCurrentID)
        {
            // Each point ID adds one log period, e.g. ID 3 with a 60 s period adds 180 s.
            return PointDateTime.AddSeconds(lCurrentID * LogInterval.Period);
        }
    }
}
