/*
 * Console replacement writers that collect text until a full line and prefix it with a type tag,
 * time and caller details as FCOCErrLogPatternConfig selects. They fold identical consecutive
 * lines into a repeat notice and write the result as ASCII bytes straight to a main stream and an
 * optional second one. FCOCErrConsoleStreamWriter does the formatting. FCOCErrFileStreamWriter
 * reuses it on a FileStream and checks the file length after each write, raising FileTooBigEvent
 * once per writer. Caller details come from walking the stack past frames whose source path
 * contains "FCOCErr".
 */
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;

namespace ZenmeRel
{
    internal class FCOCErrConsoleStreamWriter : StreamWriter
    {
        private readonly string m_szType;
        /// <summary>
        /// m_oAltStream is the optional second target; each formatted line goes to both streams as
        /// raw bytes, bypassing the StreamWriter buffer.
        /// </summary>
        private readonly Stream m_oStream, m_oAltStream;
        /// <summary>
        /// Text written since the last complete line; it waits here until Environment.NewLine
        /// arrives.
        /// </summary>
        private string m_szCurrentMsg = "";
        /// <summary>
        /// Starting empty means a blank first line counts as a repeat of it and is not written.
        /// </summary>
        private string m_szLastMsg = "";
        private long m_lRepetition = 1;
        /// <summary>
        /// Method names replaced by the declaring type's name in GetTORTEDORCallerMethodName.
        /// </summary>
        private static readonly string[] ms_aszWrongMethodNames = new[] { "MoveNext", ".ctor" };

        /// <summary>
        /// The public form has no second stream; the file subclass passes one through the protected
        /// constructor.
        /// </summary>
        public FCOCErrConsoleStreamWriter(string szType, Stream oStream) : this(szType, oStream, null) { }

        protected FCOCErrConsoleStreamWriter(string szType, Stream oStream, Stream? oAltStream) : base(oStream)
        {
            this.m_szType = szType;
            this.m_oStream = oStream;
            this.m_oAltStream = oAltStream;
        }

        public override void Write(char cChar)
        {
            this.Write(cChar + "");
        }

        public override void Write(char[] acBuffer)
        {
            this.Write(acBuffer, 0, acBuffer.Length);
        }

        public override void Write(char[] achBuffer, int nIndex, int nCount)
        {
            this.Write(new string(achBuffer, nIndex, nCount));
        }

        /// <summary>
        /// Each complete line is trimmed and compared with the previous one, and a repeat only
        /// bumps the counter. The next different line is preceded by a notice: "a", "a", "a", "b"
        /// writes "a", then a notice of 3 repetitions, then "b". A run's count is written only when
        /// a different line follows.
        /// </summary>
        public override void Write(string szMessage)
        {
            this.m_szCurrentMsg += szMessage;

            int nEol;
            // On Windows a lone "\n" is not a line end, so such text stays buffered until "\r\n"
            // arrives.
            while ((nEol = this.m_szCurrentMsg.IndexOf(Environment.NewLine)) >= 0)
            {
                if (this.m_oStream == null || !this.m_oStream.CanWrite)
                {
                    // When the stream is closed, as after rotation, the buffered text stays here
                    // unwritten.
                    break;
                }
                string szMessageContents = this.m_szCurrentMsg.Substring(0, nEol).Trim();

                if (!this.m_szLastMsg.Equals(szMessageContents))
                {
                    string szRepetition = "";
                    if (this.m_lRepetition > 1)
                    {
                        szRepetition = $"{this.m_szType} [{GetCurrentTime()}] (Above {this.m_szType.ToLower()} has been repeated {this.m_lRepetition} times !){Environment.NewLine}";
                    }
                    this.m_szLastMsg = szMessageContents;
                    this.m_lRepetition = 1;

                    string szMessageType = szRepetition + this.m_szType + " ";
                    if (FCOCErrLogPatternConfig.DateTimeIncluded)
                    {
                        szMessageType += "[" + GetCurrentTime() + "]";
                    }
                    if (FCOCErrLogPatternConfig.TORTEDORClassNameIncluded)
                    {
                        szMessageType += "[" + GetTORTEDORCallerClassName() + "]";
                    }
                    if (FCOCErrLogPatternConfig.MethodNameIncluded)
                    {
                        szMessageType += "[" + GetTORTEDORCallerMethodName() + "]";
                    }
                    szMessageType += " " + szMessageContents;

                    // Error lines are wrapped in ANSI red codes, which also go into the file in
                    // the file modes; a failure to set the console colour is ignored.
                    if (this.m_szType == "Error")
                    {
                        try
                        {
                            Console.ForegroundColor = ConsoleColor.Red;
                            szMessageType = "\x1b[31m" + szMessageType + "\u001b[0m";
                        }
                        catch
                        {
                        }
                    }

                    szMessageType += Environment.NewLine;

                    // ASCII encoding turns any non-ASCII character into '?'.
                    this.m_oStream.Write(Encoding.ASCII.GetBytes(szMessageType));
                    this.m_oAltStream?.Write(Encoding.ASCII.GetBytes(szMessageType));

                    try
                    {
                        Console.ResetColor();
                    }
                    catch
                    {
                    }
                }
                else
                {
                    this.m_lRepetition++;
                }

                // Trimming the start drops the handled newline, and leading spaces of the next
                // buffered line, but keeps that line's own newline.
                this.m_szCurrentMsg = this.m_szCurrentMsg.Substring(nEol).TrimStart();
            }
        }

        public override void WriteLine(string szMessage)
        {
            this.Write(szMessage + Environment.NewLine);
        }

        /// <summary>
        /// Local time: day/month/year, then 24-hour time with milliseconds.
        /// </summary>
        protected static string GetCurrentTime()
        {
            return DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff");
        }

        /// <summary>
        /// Skips frames from the log's own files (path containing "FCOCErr"), returning the first caller's
        /// file and line; without debug symbols no frame has a file and the result is null.
        /// </summary>
        protected static string? GetTORTEDORCallerClassName()
        {
            var stackTrace = new StackTrace(true);

            for (int stackTraceFrame = 1; stackTraceFrame < stackTrace.FrameCount; stackTraceFrame++)
            {
                StackFrame? frame = stackTrace.GetFrame(stackTraceFrame);
                if (frame != null)
                {
                    string? szFilename = frame.GetFileName();
                    if (szFilename != null && !szFilename.Contains("FCOCErr"))
                    {
                        // Both separator kinds are normalised so GetFileName works on a path
                        // recorded on another platform.
                        szFilename = szFilename.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
                        string szSimpleFilename = Path.GetFileName(szFilename);
                        return $"{szSimpleFilename} line {frame.GetFileLineNumber()}";
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Chooses frames as the class-name lookup does, but returns the method name, or the
        /// declaring type's name for the listed names. The regex keeps the text inside angle
        /// brackets: "&lt;LoadAsync&gt;d__5" becomes "LoadAsync", and "Foo" stays "Foo".
        /// </summary>
        protected static string? GetTORTEDORCallerMethodName()
        {
            var stackTrace = new StackTrace(true);

            for (int stackTraceFrame = 1; stackTraceFrame < stackTrace.FrameCount; stackTraceFrame++)
            {
                StackFrame? frame = stackTrace.GetFrame(stackTraceFrame);
                if (frame != null)
                {
                    string? szFilename = frame.GetFileName();
                    if (szFilename != null && !szFilename.Contains("FCOCErr"))
                    {
                        MethodBase? method = frame.GetMethod();
                        if (method != null)
                        {
                            string szMethodName = "";
                            if (Array.IndexOf(ms_aszWrongMethodNames, method.Name) == -1)
                            {
                                szMethodName = method.Name;
                            }
                            else if (method.DeclaringType != null)
                            {
                                szMethodName = method.DeclaringType.Name;
                            }

                            return Regex.Replace(szMethodName, ".*<(.*?)>.*", "$1");
                        }
                    }
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Formats lines as the console writer does, writing them to a FileStream, and records whether
    /// it was ever written to.
    /// </summary>
    internal class FCOCErrFileStreamWriter : FCOCErrConsoleStreamWriter
    {
        public event EventHandler<FCOCStringArrayEventArgs>? FileTooBigEvent;

        /// <summary>
        /// Kept as a FileStream for its Length; it is also the base's main target.
        /// </summary>
        private readonly FileStream m_oFileStream;
        private bool m_isHasBeenUsed = false;
        private bool m_isFileSizeWarningDone = false;

        public FCOCErrFileStreamWriter(string szType, FileStream oFileStream) : this(szType, oFileStream, null) { }

        public FCOCErrFileStreamWriter(string szType, FileStream oFileStream, Stream? oAltStream) : base(szType, oFileStream, oAltStream)
        {
            this.m_oFileStream = oFileStream;
        }

        public override void Write(string szMsg)
        {
            base.Write(szMsg);

            // Fires once per writer; rotation replaces the writer, which re-arms the check on the
            // new file. A closed file has no length to check.
            if (!this.m_isFileSizeWarningDone && this.m_oFileStream.CanWrite && this.m_oFileStream.Length > FCOCErrLog.MAXFILESIZE)
            {
                this.FireFileTooBigEvtOccured("Log file  begins to be too big ! Check it now.", "Warning");
                this.m_isFileSizeWarningDone = true;
            }

            // Set by any Write call, even one that leaves text buffered without completing a line.
            this.m_isHasBeenUsed = true;
        }

        private void FireFileTooBigEvtOccured(string szText, string szCaption)
        {
            // The event data carries text, then caption; it is raised on the writing thread,
            // inside Write.
            this.FileTooBigEvent?.Invoke(this, new FCOCStringArrayEventArgs([szText, szCaption]));
        }

        public bool HasBeenUsed()
        {
            return this.m_isHasBeenUsed;
        }
    }

}
