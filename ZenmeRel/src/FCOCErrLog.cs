/*
 * Redirects the process's Console.Out and Console.Error to writers chosen by an output mode,
 * optionally backed by a numbered log file, and uploads that file to a web endpoint. The
 * constructor closes the existing console writers, creates the log through CreateErrorFile and
 * GetFileStreamToUse, which also write a header of system and reference details, then installs the
 * new writers with Console.SetOut and SetError. Both file writers share one FileStream held in
 * m_oFileStream. When the message writer reports the file past MAXFILESIZE, ChangeErrorFile closes
 * it and swaps in a fresh file and writers. SendLog first closes or rotates the live file, then
 * zips it with ZipOneFile, posts it as multipart form data and reports the outcome through
 * SendLogEndedEvent. ShowLog opens the log, or a copy of it while it is open, with its associated
 * program, and Close restores plain console writers.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using System.Text;
using System.Net;
using ZenmeRel.Interfaces;

namespace ZenmeRel
{
    public class FCOCErrLog
    {
        /// <summary>
        /// Group 1 keeps the leading three dot-separated numbers and the rest may be anything, so
        /// "2.10.0-beta" keeps "2.10.0"; a two-part version such as "2.10" fails the match and the
        /// constructor throws.
        /// </summary>
        private static readonly Regex ms_oVersionRegex = new Regex(@"(^\d+\.\d+\.\d+).*$");

        /// <summary>
        /// Raised by SendLog once it reaches the upload stage: true on success, false just before a
        /// failure is rethrown. It is not raised when SendLog throws earlier, for example for a
        /// missing log or a failed rotation.
        /// </summary>
        public event EventHandler<FCOCSendLogEndedEventArgs>? SendLogEndedEvent;

        /// <summary>
        /// Length in bytes past which a file writer raises its one-time FileTooBigEvent; it is
        /// checked after each write, so the line that crosses it still ends up in the old file.
        /// </summary>
        internal const Int32 MAXFILESIZE = 10485760;

        /// <summary>
        /// Base address SendLog posts to.
        /// </summary>
        public static string POSTURL { get; set; } = "https://backend.torsanex.example/api/v0/";
        private const string PASSWORD = "<PASSWORD>";

        /// <summary>
        /// The live log, written directly by both file writers. SendLog, Close and rotation close
        /// it but leave the field set, so ShowLog tests CanRead rather than null.
        /// </summary>
        private FileStream? m_oFileStream = null;
        private StreamWriter? m_oOutStreamWriter = null;
        private StreamWriter? m_oErrorStreamWriter = null;
        /// <summary>
        /// Path of the current log, set by GetFileStreamToUse and reset to null when a file cannot
        /// be created.
        /// </summary>
        private string? m_szFileUri = null;
        private string? m_szFileTempUri = null;

        /// <summary>
        /// m_szVersion is the three-part form used in the upload path and in headers of later
        /// files; m_szFullVersion keeps the text as given.
        /// </summary>
        private readonly string m_szFullVersion, m_szAppName, m_szAppUID, m_szVersion, m_szSource;
        private readonly Assembly m_oMainAssembly;
        private readonly string? m_szSaveDirectory;
        private readonly FCOEErrTypes m_eErrorType;

        /// <summary>
        /// Copied from m_szFileUri after each successful CreateErrorFile; a failed creation leaves
        /// the previous value here.
        /// </summary>
        public string? LogFilePath { get; private set; }

        /// <summary>
        /// Validates the name and version, then installs writers for the chosen mode; for POPUPS,
        /// or when the log file cannot be created, it throws after the old console writers have
        /// already been closed.
        /// </summary>
        public FCOCErrLog(string szAppName, Int64 lUID, string szVersion, Assembly oMainAssembly, string? szSaveDirectory = null, FCOEErrTypes eErrorType = FCOEErrTypes.CONSOLE, string szSource = "") 
        {
            if (String.IsNullOrEmpty(szAppName))
            {
                throw new ArgumentException("'szAppName' cannot be null or empty.", nameof(szAppName));
            }
            if (String.IsNullOrEmpty(szVersion))
            {
                throw new ArgumentException("'szVersion' cannot be null or empty.", nameof(szVersion));
            }
            if (!ms_oVersionRegex.IsMatch(szVersion))
            {
                throw new ArgumentException("'szVersion' is an invalid version.", nameof(szVersion));
            }

            m_szAppName = szAppName;
            m_szAppUID = $"{lUID}";
            m_szSource = szSource;
            m_szVersion = ms_oVersionRegex.Match(szVersion).Groups[1].Captures[0].Value;
            m_oMainAssembly = oMainAssembly ?? throw new ArgumentNullException(nameof(oMainAssembly));
            m_szFullVersion = szVersion;
            m_szSaveDirectory = szSaveDirectory;
            m_eErrorType = eErrorType;

            try
            {
                //Disposing streams
                Console.Out.Close();
                // If Console.Out is a writer installed by an earlier instance, closing it also
                // closes that instance's log stream, since a StreamWriter closes the stream it
                // wraps; any exception here is ignored.
                Console.Error.Close();
            }
            catch { }

            switch (eErrorType)
            {
                case FCOEErrTypes.FILE:
                    // This first header shows the full version string, while files built later by
                    // rotation or SendLog show the three-part one.
                    if (this.CreateErrorFile(szAppName, szVersion, oMainAssembly, szSaveDirectory, szSource))
                    {
                        this.m_oOutStreamWriter = new FCOCErrFileStreamWriter("Mesg ", this.m_oFileStream);
                        this.m_oErrorStreamWriter = new FCOCErrFileStreamWriter("Error", this.m_oFileStream);
                        ((FCOCErrFileStreamWriter)this.m_oOutStreamWriter).FileTooBigEvent += this.ChangeErrorFile;
                    }
                    else
                    {
                        throw new Exception("FCOCErrLog: Unable to create log file !");
                    }
                    break;

                case FCOEErrTypes.CONSOLE_AND_FILE:
                    if (this.CreateErrorFile(szAppName, szVersion, oMainAssembly, szSaveDirectory, szSource))
                    {
                        // The console's standard streams are the second target, so each formatted
                        // line goes both to the file and to the terminal.
                        this.m_oOutStreamWriter = new FCOCErrFileStreamWriter("Mesg ", this.m_oFileStream, Console.OpenStandardOutput());
                        this.m_oErrorStreamWriter = new FCOCErrFileStreamWriter("Error", this.m_oFileStream, Console.OpenStandardError());
                        ((FCOCErrFileStreamWriter)this.m_oOutStreamWriter).FileTooBigEvent += this.ChangeErrorFile;
                    }
                    else
                    {
                        throw new Exception("FCOCErrLog: Unable to create log file !");
                    }
                    break;

                case FCOEErrTypes.POPUPS:
                    throw new NotImplementedException("FCOCErrLog: POPUPS error type is not yet implemented !");

                case FCOEErrTypes.CONSOLE:
                    // CONSOLE mode formats lines but creates no file, so m_szFileUri stays null:
                    // SendLog throws and ShowLog returns null.
                    this.m_oOutStreamWriter = new FCOCErrConsoleStreamWriter("Mesg ", Console.OpenStandardOutput());
                    this.m_oErrorStreamWriter = new FCOCErrConsoleStreamWriter("Error", Console.OpenStandardError());
                    break;

                case FCOEErrTypes.STD:
                default:
                    // STD keeps plain StreamWriters with no formatting; any value not listed falls
                    // here too.
                    this.m_oOutStreamWriter = new StreamWriter(Console.OpenStandardOutput());
                    this.m_oErrorStreamWriter = new StreamWriter(Console.OpenStandardError());
                    break;
            }

            if (this.m_oOutStreamWriter == null || this.m_oErrorStreamWriter == null)
            {
                throw new Exception("FCOCErrLog: Unknown error: a stream writer is null !");
            }

            // AutoFlush makes each write reach its stream at once, rather than waiting in the
            // StreamWriter's buffer.
            this.m_oOutStreamWriter.AutoFlush = true;
            this.m_oErrorStreamWriter.AutoFlush = true;

            // From here every Console.Write and WriteLine in the process goes through these
            // writers.
            Console.SetOut(this.m_oOutStreamWriter);
            Console.SetError(this.m_oErrorStreamWriter);
        }

        /// <summary>
        /// True only after something was written to Console.Error in FILE or CONSOLE_AND_FILE mode,
        /// even text without a newline; other modes give false. The flag belongs to the current
        /// error writer, so it starts over when rotation or SendLog installs a new one.
        /// </summary>
        public bool ErrorsOccurred()
        {
            if (this.m_oErrorStreamWriter != null && this.m_oErrorStreamWriter.GetType() == typeof(FCOCErrFileStreamWriter))
            {
                return ((FCOCErrFileStreamWriter)this.m_oErrorStreamWriter).HasBeenUsed();
            }
            return false;
        }

        /// <summary>
        /// Returns null when there is no log, when a copy fails (after printing the reason), or
        /// when the file was handed to the shell. A three-element array of log path, both failure
        /// messages and a caption comes back only when both ways of opening the file fail.
        /// </summary>
        public string[]? ShowLog()
        {
            // Check if file uri exists
            if (this.m_szFileUri == null || !System.IO.File.Exists(this.m_szFileUri))
            {
                return null;
            }

            string szFileUri = this.m_szFileUri;
            // The live log is held open by this process, so a copy with "tmp" before the extension
            // is opened instead, e.g. "App_12.err.log" becomes "App_12.errtmp.log". A log already
            // closed is opened directly.
            if (m_oFileStream != null && m_oFileStream.CanRead)
            {
                string szFileExt = System.IO.Path.GetExtension(this.m_szFileUri);
                szFileUri = this.m_szFileUri[..^szFileExt.Length];
                szFileUri += "tmp" + szFileExt;

                FileStream fsTempLogFile;
                if (System.IO.File.Exists(szFileUri))
                {
                    // A copy left by an earlier call is replaced, so the viewer sees the current
                    // content.
                    System.IO.File.Delete(szFileUri);
                }

                try
                {
                    fsTempLogFile = System.IO.File.Create(szFileUri);
                }
                catch (System.Exception ex)
                {
                    Console.WriteLine("ERROR : Unable to create log file " + szFileUri + ": " + ex.Message);
                    return null;
                }

                // Remembered so DeleteTempFile can remove the copy later, whether or not it can be
                // filled and opened; never the log itself.
                this.m_szFileTempUri = szFileUri;

                try
                {
                    // Copying from the start leaves Position at the end, where the writers append
                    // next, so later log lines land after the copied ones rather than over them.
                    m_oFileStream.Position = 0;
                    m_oFileStream.CopyTo(fsTempLogFile);
                    fsTempLogFile.Flush();
                    fsTempLogFile.Close();
                }
                catch (System.Exception ex)
                {
                    fsTempLogFile.Close();
                    Console.WriteLine("ERROR : Unable to copy log file : " + ex.Message);
                    return null;
                }
            }

            try
            {
                // UseShellExecute lets the operating system open the file with its associated
                // program.
                System.Diagnostics.Process p = new()
                {
                    StartInfo = new System.Diagnostics.ProcessStartInfo(szFileUri)
                    {
                        UseShellExecute = true
                    }
                };
                p.Start();
            }
            catch (System.Exception ex1)
            {
                try
                {
                    // Fallback through cmd.exe and rundll32, which exist only on Windows; any
                    // failure here produces the returned array.
                    System.Diagnostics.Process p = new();
                    System.Diagnostics.ProcessStartInfo startInfo = new()
                    {
                        WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                        FileName = "cmd.exe",
                        Arguments = "/C rundll32 url.dll,FileProtocolHandler \"" + szFileUri + "\""
                    };
                    p.StartInfo = startInfo;
                    p.Start();
                }
                catch (System.Exception ex2)
                {
                    // Index 0 is the log path, not the temporary copy; the two messages are joined
                    // with "\n\r".
                    return new string[] { this.m_szFileUri, ex1.Message + "\n\r" + ex2.Message + "\n\rPath has been copied to clipboard.", "ERROR" };
                }
            }

            return null;
        }

        /// <summary>
        /// The field is cleared only when the file existed, so a copy already removed elsewhere
        /// leaves the old path, which later calls simply skip.
        /// </summary>
        public void DeleteTempFile()
        {
            if (this.m_szFileTempUri != null && System.IO.File.Exists(this.m_szFileTempUri))
            {
                System.IO.File.Delete(this.m_szFileTempUri);
                this.m_szFileTempUri = null;
            }
        }

        /// <summary>
        /// Flushes whichever writers are installed; with none installed it does nothing.
        /// </summary>
        public async Task Flush()
        {
            this.m_oOutStreamWriter?.Flush();
            this.m_oErrorStreamWriter?.Flush();
        }

        /// <summary>
        /// Sends the current log, or a caller-supplied zip; in that case the live file is left
        /// alone and nNbFilesInZip is sent as nb_file. Throws FileNotFoundException when no log was
        /// ever created, as in CONSOLE or STD mode. Any zip sent, including a supplied one, is
        /// deleted after the send whether it succeeds or fails.
        /// </summary>
        public async Task SendLog(bool isProgramEnding = true, string? szZipFilePath = null, int nNbFilesInZip = 1, string? szDescription = null)
        {
            // With no ToString override in this class, this is the type's full name,
            // "ZenmeRel.FCOCErrLog".
            string userAgent = ToString();
            // The same boundary is passed to MultipartFormDataContent, which separates the form
            // parts with it.
            string szBoundary = "----TorsaNexFormBoundaryePkpFF7tjBAqx29L";
            if (this.m_szFileUri == null)
            {
                throw new System.IO.FileNotFoundException("FileUri empty.");
            }

            // Captured before rotation, since CreateErrorFile below replaces m_szFileUri with the
            // new file's path.
            string szFileUriToSend = this.m_szFileUri;
            // Change log file if it's the actual one
            if (this.m_oFileStream != null && szZipFilePath == null)
            {
                // The log is closed so it is complete before being zipped; the writers still point
                // at it until they are replaced below.
                this.m_oFileStream.Close();

                this.DeleteTempFile();

                // When the program is ending, no new file is started and output goes back to plain
                // console writers; otherwise a fresh numbered file takes over, as in rotation.
                if (isProgramEnding)
                {
                    this.m_oOutStreamWriter = new StreamWriter(Console.OpenStandardOutput());
                    this.m_oErrorStreamWriter = new StreamWriter(Console.OpenStandardError()); 
                    Console.SetOut(this.m_oOutStreamWriter);
                    Console.SetError(this.m_oErrorStreamWriter);
                }
                else if (this.CreateErrorFile(m_szAppName, m_szVersion, this.m_oMainAssembly, this.m_szSaveDirectory, m_szSource))
                {
                    if (this.m_oOutStreamWriter != null)
                    {
                        ((FCOCErrFileStreamWriter)this.m_oOutStreamWriter).FileTooBigEvent -= this.ChangeErrorFile;
                    }
                    // The new file's writers echo to the console only in CONSOLE_AND_FILE mode, as
                    // the constructor's do.
                    this.m_oOutStreamWriter = new FCOCErrFileStreamWriter("Mesg ", this.m_oFileStream, m_eErrorType == FCOEErrTypes.CONSOLE_AND_FILE ? Console.OpenStandardOutput() : null);
                    this.m_oErrorStreamWriter = new FCOCErrFileStreamWriter("Error", this.m_oFileStream, m_eErrorType == FCOEErrTypes.CONSOLE_AND_FILE ? Console.OpenStandardError() : null);
                    ((FCOCErrFileStreamWriter)this.m_oOutStreamWriter).FileTooBigEvent += this.ChangeErrorFile;
                }
                else
                {
                    throw new Exception("SendLog: Unable to create new log file !");
                }

                this.m_oOutStreamWriter.AutoFlush = true;
                this.m_oErrorStreamWriter.AutoFlush = true;

                Console.SetOut(this.m_oOutStreamWriter);
                Console.SetError(this.m_oErrorStreamWriter);
            }

            try
            {
                using HttpClient oClientHttp = new();
                // E.g. UID 42 and version "1.2.3-rc" post to POSTURL +
                // "softwares/42/versions/1.2.3/error_log/"; the three-part version is used, not
                // the full string.
                var message = new HttpRequestMessage(HttpMethod.Post, POSTURL + "softwares/" + m_szAppUID + "/versions/" + m_szVersion + "/error_log/");
                // The user agent goes out as a header; the entries below are request options, not
                // HTTP headers, so they are not sent on the wire.
                message.Headers.TryAddWithoutValidation("User-Agent", userAgent);
                message.Options.Set(new HttpRequestOptionsKey<string>("Connection"), "Keep-Alive");
                message.Options.Set(new HttpRequestOptionsKey<string>("Cache-Control"), "no-cache");
                message.Options.Set(new HttpRequestOptionsKey<string>("Content-Type"), "multipart/form-data; boundary=" + szBoundary);
                if (szZipFilePath == null)
                {
                    // With no zip supplied, the just-closed log is packed into a new zip beside
                    // it.
                    szZipFilePath = ZipOneFile(szFileUriToSend);
                }

                MultipartFormDataContent multipartFormContent = new(szBoundary);
                if (multipartFormContent.Headers.ContentType != null)
                {
                    multipartFormContent.Headers.ContentType.MediaType = "multipart/form-data";
                }
                multipartFormContent.Add(new StringContent(PASSWORD), "password");
                multipartFormContent.Add(new StringContent(m_szAppName), "app");
                multipartFormContent.Add(new StringContent(m_szSource), "source");
                multipartFormContent.Add(new StringContent(nNbFilesInZip.ToString()), "nb_file");
                if (szDescription != null)
                {
                    multipartFormContent.Add(new StringContent(szDescription), "description");
                }
                // Opened here and closed by the inner try on both outcomes, so the zip is free to
                // delete afterwards.
                Stream oFileStream = System.IO.File.OpenRead(szZipFilePath);
                multipartFormContent.Add(new StreamContent(oFileStream), "file", System.IO.Path.GetFileName(szZipFilePath));
                message.Content = multipartFormContent;
                try
                {
                    // Windows sends synchronously and other platforms await SendAsync; both return
                    // a response for error status codes rather than throwing.
                    var response = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows) ? oClientHttp.Send(message) : await oClientHttp.SendAsync(message);
                    oFileStream.Close();
                    oFileStream = null;
                    if (response.IsSuccessStatusCode)
                    {
                        string szResult = await response.Content.ReadAsStringAsync();
                        System.IO.File.Delete(szZipFilePath);
                        // Clearing the path keeps the catch below from deleting the zip a second
                        // time when the answer holds "Error:".
                        szZipFilePath = null;
                        oClientHttp.Dispose();
                        // A success status can still carry a failure in its body; any answer
                        // containing "Error:" is treated as a failed send.
                        if (szResult.Contains("Error:"))
                        {
                            Console.WriteLine("Error detected in sendLog server answer: " + szResult);

                            throw new Exception("Error detected in sendLog server answer: " + szResult);
                        }
                    }
                    else
                    {
                        oClientHttp.Dispose();
                        Console.WriteLine("Error detected in sendLog server response code: " + response.StatusCode.ToString());
                        throw new Exception("Error detected in sendLog server response code: " + response.StatusCode.ToString());
                    }
                }
                catch (Exception e1)
                {
                    // Every failure in the try above, including the two thrown there, is wrapped
                    // here and again by the outer catch, so the final message reads "Error
                    // creating log message : Error detected when sending log : ...".
                    oFileStream?.Close();
                    oFileStream = null;
                    if (szZipFilePath != null)
                    {
                        System.IO.File.Delete(szZipFilePath);
                    }
                    szZipFilePath = null;
                    Console.WriteLine("Error detected when sending log : " + e1.Message);
                    throw new Exception("Error detected when sending log : " + e1.Message);
                }
                // Reached only when nothing above threw.
                this.FireSendLogEndedEvtOccured(true, "Report sent to TorsaNex support team." + "Thank you!", "Error log");
            }
            catch (Exception e2)
            {
                Console.WriteLine("Error creating log message : " + e2.Message);
                // The failure event names the path captured at the start, which after rotation is
                // the old, closed file rather than the new one.
                this.FireSendLogEndedEvtOccured(false, "Automatic sending error. Please send " + szFileUriToSend + " to support@torsanex.example", "Error log");

                throw new Exception("Error creating log message : " + e2.Message);
            }
        }

        /// <summary>
        /// Removes the temporary copy, closes the log and reinstalls plain console writers.
        /// m_oFileStream stays set but closed, so a later ShowLog opens the file directly. In
        /// CONSOLE or STD mode only the temporary copy step applies.
        /// </summary>
        public void Close()
        {
            this.DeleteTempFile();

            if (this.m_oFileStream != null)
            {
                // close log
                this.m_oFileStream.Close();

                // restore console streams, flushed on every write as the constructor's are
                this.m_oOutStreamWriter = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
                this.m_oErrorStreamWriter = new StreamWriter(Console.OpenStandardError()) { AutoFlush = true };
                Console.SetOut(this.m_oOutStreamWriter);
                Console.SetError(this.m_oErrorStreamWriter);
            }
        }

        /// <summary>
        /// Rotation handler: closes the full file and starts a new numbered one, then installs the
        /// new writers, which echo to the console only in CONSOLE_AND_FILE mode. The error writer
        /// is replaced too but not subscribed, since both share the stream.
        /// </summary>
        private void ChangeErrorFile(object? oSource, FCOCStringArrayEventArgs oEvtArgs)
        {
            // Called from within the old message writer's Write after its line reached the file,
            // so that line ends the old file and the next line starts the new one.
            this.m_oFileStream?.Close();
            this.DeleteTempFile();
            if (this.CreateErrorFile(m_szAppName, m_szVersion, this.m_oMainAssembly, this.m_szSaveDirectory, m_szSource))
            {
                if (this.m_oOutStreamWriter != null)
                {
                    ((FCOCErrFileStreamWriter)this.m_oOutStreamWriter).FileTooBigEvent -= this.ChangeErrorFile;
                }
                this.m_oOutStreamWriter = new FCOCErrFileStreamWriter("Mesg ", this.m_oFileStream, m_eErrorType == FCOEErrTypes.CONSOLE_AND_FILE ? Console.OpenStandardOutput() : null);
                this.m_oErrorStreamWriter = new FCOCErrFileStreamWriter("Error", this.m_oFileStream, m_eErrorType == FCOEErrTypes.CONSOLE_AND_FILE ? Console.OpenStandardError() : null);
                ((FCOCErrFileStreamWriter)this.m_oOutStreamWriter).FileTooBigEvent += this.ChangeErrorFile;
                this.m_oOutStreamWriter.AutoFlush = true;
                this.m_oErrorStreamWriter.AutoFlush = true;
                Console.SetOut(this.m_oOutStreamWriter);
                Console.SetError(this.m_oErrorStreamWriter);
            }
            else
            {
                // Thrown inside the old writer's Write, so it surfaces from whichever
                // Console.Write call triggered the rotation.
                throw new Exception("FCOCErrLog: Unable to create new log file !");
            }
        }

        /// <summary>
        /// Builds "[source_]app_hash.err.log" in the given folder, or a "TorsaNex_Data" folder in
        /// Documents when none is given, then writes a header with system details.
        /// </summary>
        private bool CreateErrorFile(string szAppName, string szVersion, Assembly oMainAssembly, string? szDir, string szSource = "")
        {
            if (szDir == null)
            {
                szDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "TorsaNex_Data");
            }

            if (!System.IO.Directory.Exists(szDir))
            {
                System.IO.Directory.CreateDirectory(szDir);
            }

            string szLogFileName;
            if (!String.IsNullOrEmpty(szSource))
            {
                // GetHashCode is this instance's hash, so one instance reuses the same base name
                // and rotation numbers it, e.g. "Src_App_12.err.log" then
                // "Src_App_12_000.err.log"; an empty source drops the prefix and its underscore.
                szLogFileName = System.IO.Path.Combine(szDir, szSource + "_" + szAppName + "_" + GetHashCode() + ".err.log");
            }
            else
            {
                szLogFileName = System.IO.Path.Combine(szDir, szAppName + "_" + GetHashCode() + ".err.log");
            }
            
            // Picks the first unused name and sets m_szFileUri; null means the file could not be
            // created.
            FileStream? fs = this.GetFileStreamToUse(szDir, szLogFileName);
            if (fs == null)
            {
                return false;
            }

            LogFilePath = this.m_szFileUri;

            // Log session starting message
            string szSessionStarted = "Log session started on " + System.DateTime.Now.ToString() + " for " + szAppName + " (" + szVersion + ")";
            // The dash line matches the session line's length, e.g. a 60-character line gets 60
            // dashes above and below it.
            string szSeparator = "";
            for (int ni = 0; ni < szSessionStarted.Length; ni++)
            {
                szSeparator += '-';
            }

            // The leading CRLF puts a blank line between this header and any earlier content.
            AddLine(fs, "\r\n" + szSeparator);
            AddLine(fs, szSessionStarted);
            AddLine(fs, szSeparator);
            AddLine(fs, "");

            // A failed lookup leaves an empty host name or an empty address list rather than
            // stopping the header.
            string szHostName;
            try
            {
                szHostName = Dns.GetHostName();
            }
            catch (Exception)
            {
                szHostName = "";
            }

            IPAddress[] aoIps;
            try
            {
                aoIps = Dns.GetHostAddresses(szHostName);
            }
            catch (Exception)
            {
                aoIps = Array.Empty<IPAddress>();
            }

            // Machine info
            AddLine(fs, "System :");
            AddLine(fs, " - Hostname: " + szHostName);
            if (Environment.Is64BitOperatingSystem)
            {
                AddLine(fs, " - 64 Bit Operating System");
            }
            else
            {
                AddLine(fs, " - 32 Bit Operating System");
            }
            if (Environment.Is64BitProcess)
            {
                AddLine(fs, " - 64 Bit Process");
            }
            else
            {
                AddLine(fs, " - 32 Bit Process");
            }
            AddLine(fs, " - OS Version: " + Environment.OSVersion?.ToString());
            AddLine(fs, " - CLR Version: " + Environment.Version?.ToString());
            AddLine(fs, "");

            // IP addresses
            AddLine(fs, "IP addresses :");
            foreach (IPAddress curAdd in aoIps)
            {
                AddLine(fs, " - " + curAdd.ToString());
            }
            AddLine(fs, "");

            // Loaded modules
            HashSet<AssemblyName> oAssembliesSet = new();
            foreach (AssemblyName curAssemblyName in oMainAssembly.GetReferencedAssemblies())
            {
                oAssembliesSet.Add(curAssemblyName);
                // References whose name contains this marker are loaded so that their own
                // references join the list; a load failure throws out of CreateErrorFile.
                if (curAssemblyName.Name.Contains("TORTEDOR"))
                {
                    Assembly tortedorAssembly = Assembly.Load(curAssemblyName.Name);
                    foreach (AssemblyName subAssemblyName in tortedorAssembly.GetReferencedAssemblies())
                    {
                        oAssembliesSet.Add(subAssemblyName);
                    }
                }                
            }
            // This comparer sees two entries with the same Name as equal, so each name is listed
            // once, sorted by string.CompareTo.
            var oAssemblies = new SortedSet<AssemblyName>(oAssembliesSet, Comparer<AssemblyName>.Create((x, y) => x.Name.CompareTo(y.Name)));
            AddLine(fs, "References :");
            foreach (AssemblyName curAssemblyName in oAssemblies)
            {
                AddLine(fs, " - " + curAssemblyName.Name + ": " + curAssemblyName.Version?.ToString());
            }
            AddLine(fs, "");

            // Log session started message
            AddLine(fs, szSeparator);

            // Assigned only once the header is complete; the caller then builds the writers on it.
            this.m_oFileStream = fs;

            return true;
        }

        /// <summary>
        /// Raises SendLogEndedEvent synchronously on the calling thread; a subclass can override
        /// how the outcome is reported.
        /// </summary>
        protected virtual void FireSendLogEndedEvtOccured(bool isSucceeded, string szText, string szCaption)
        {
            SendLogEndedEvent?.Invoke(this, new FCOCSendLogEndedEventArgs(isSucceeded, szText, szCaption));
        }

        /// <summary>
        /// The name must contain ".err.log", or IndexOf returns -1 and Substring throws; both
        /// callers' names contain it. Numbering restarts at 000 on each call and takes the first
        /// free slot, so a gap left by a deleted file is reused.
        /// </summary>
        private FileStream? GetFileStreamToUse(string szDir, string szLogFileName)
        {
            string szLogFileNameWithoutLogExt = szLogFileName.Substring(0, szLogFileName.IndexOf(".err.log"));

            System.IO.Directory.CreateDirectory(szDir);

            // Find useable log filename
            int nFileNumber = 0;
            while (System.IO.File.Exists(szLogFileName))
            {
                // The post-increment tries _000 first, padded to three digits; past 999 the number
                // simply grows wider.
                szLogFileName = szLogFileNameWithoutLogExt + "_" + (nFileNumber++).ToString("000") + ".err.log";
            }

            FileStream fs;
            try
            {
                // On failure m_szFileUri is cleared, so callers see no current file.
                fs = System.IO.File.Create(szLogFileName);
            }
            catch (System.Exception ex)
            {
                Console.WriteLine("ERROR : Unable to create log file " + szLogFileName + ": " + ex.Message);
                this.m_szFileUri = null;
                return null;
            }

            this.m_szFileUri = szLogFileName;

            return fs;
        }

        private static void AddText(Stream oStream, string szValue)
        {
            // GetBytes never emits the byte-order mark, so the header is plain UTF-8, unlike the
            // writers' ASCII lines.
            byte[] encodedValue = new UTF8Encoding(true).GetBytes(szValue);
            oStream.Write(encodedValue, 0, encodedValue.Length);
        }

        private static void AddLine(Stream oStream, string szValue)
        {
            // Header lines end in CRLF on every platform, while the writers use
            // Environment.NewLine.
            szValue += "\r\n";
            AddText(oStream, szValue);
        }

        /// <summary>
        /// Copies the log alone into a fresh folder beside it and zips that folder, so the archive
        /// holds just the log at its root; the folder is emptied and removed afterwards.
        /// </summary>
        private static string ZipOneFile(string szFilePath)
        {          
            string zipDir = Path.GetDirectoryName(szFilePath) ?? string.Empty;
            zipDir = Path.Combine(zipDir, "Temp");
            string szZipDirTest = zipDir;
            int suf = 0;
            // Folder names try "Temp", then "Temp_0", "Temp_1" and so on until one is free.
            while (Directory.Exists(zipDir))
            {
                zipDir = szZipDirTest + "_" + suf++;
            }
            Directory.CreateDirectory(zipDir);

            File.Copy(szFilePath, Path.Combine(zipDir, Path.GetFileName(szFilePath)));

            string szZipFilePath = szFilePath + ".zip";
            suf = 0;
            // E.g. "App_12.err.log" gives "App_12.err.log.zip", or "App_12.err.log_0.zip" when
            // that exists; the zip sits outside the folder, so it is not packed into itself.
            while (File.Exists(szZipFilePath))
            {
                szZipFilePath = szFilePath + "_" + suf++ + ".zip";
            }

            System.IO.Compression.ZipFile.CreateFromDirectory(zipDir, szZipFilePath);

            string[] szFiles = Directory.GetFiles(zipDir);
            foreach (string szFile in szFiles)
            {
                File.Delete(szFile);
            }
            Directory.Delete(zipDir);

            return szZipFilePath;
        }
        
        private static string? GetAssemblyVersion(string szAssemblyName)
        {
            if (string.IsNullOrEmpty(szAssemblyName))
            {
                return null;
            }

            AssemblyName? oAssemblyName = Assembly.GetExecutingAssembly().GetName();
            if (oAssemblyName != null && oAssemblyName.Name == szAssemblyName && oAssemblyName.Version != null)
            {
                return oAssemblyName.Version.ToString();
            }

            return null;
        }
    }

}
