/*
 * Holds the date/time of one logged point together with two flags that are fixed once constructed.
 */
using System;

namespace PelmeTro.Devices.Logs
{
    /// <summary>
    /// A THEye log value container.
    /// </summary>
    public class FCOCTHEyeLogDataTime
    {
        public FCOCTHEyeLogDataTime(DateTime oPointDateTime, bool isTimeIDImprecise, bool isFirstAfterRestart)
        {
            PointDateTime = oPointDateTime;
            IsTimeIDImprecise = isTimeIDImprecise;
            IsFirstAfterRestart = isFirstAfterRestart;
        }

        /// <summary>
        /// The only internal setter here, letting assembly code adjust a point's time after
        /// creation.
        /// </summary>
        public DateTime PointDateTime { get; internal set; }
        public bool IsTimeIDImprecise { get; }
        public bool IsFirstAfterRestart { get; }

    }
}
