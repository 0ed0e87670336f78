/*
 * Checks an error log that takes over Console.Out and Console.Error and writes each line with a
 * prefix to a log file, to the console as well, or to neither, depending on the mode. The tests
 * cover repeat collapsing, file naming and rotation, showing and sending the log, and the refused
 * arguments. Each test starts its loggers through Start, which keeps the latest one so that
 * Dispose can close it, reset the static class-name flag and delete the temporary folder.
 * StandardOutputOf swaps descriptor 1 through libc to capture what reaches the real standard
 * output.
 */
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using Stubs.Server;
using ZenmeRel;

namespace Tests.ZenmeRel
{
	/// <summary>
	/// Parallelization is off so that no other test writes to Console while a log holds it.
	/// </summary>
	[CollectionDefinition("Console", DisableParallelization = true)]
	public class ConsoleCollection { }

	/// <summary>
	/// The error log takes over the process console, so these tests run alone.
	/// </summary>
	[Collection("Console")]
	public class ErrLogTests : IDisposable
	{
		/// <summary>
		/// xUnit makes a new instance for each test, so each test gets its own folder.
		/// </summary>
		private readonly string m_szFolder = Directory.CreateTempSubdirectory("errlog-").FullName;
		/// <summary>
		/// Only the last logger started is held here; tests close earlier ones themselves through
		/// ReadClosed.
		/// </summary>
		private FCOCErrLog? m_oLog;

		public void Dispose()
		{
			m_oLog?.Close();
			FCOCErrLogPatternConfig.TORTEDORClassNameIncluded = true;
			Directory.Delete(m_szFolder, true);
		}

		/// <summary>
		/// UID 42 and version 1.2.3 are also the folder names where the stub server stores the logs
		/// that the send test reads.
		/// </summary>
		private FCOCErrLog Start(FCOEErrTypes eType, string szSource = "", long lUID = 42) =>
			m_oLog = new FCOCErrLog("App", lUID, "1.2.3-beta", Assembly.GetExecutingAssembly(), m_szFolder, eType, szSource);

		[DllImport("libc")] private static extern int dup(int nFd);
		[DllImport("libc")] private static extern int dup2(int nFd, int nNewFd);
		[DllImport("libc")] private static extern int close(int nFd);

		/// <summary>
		/// Runs oAction with the process's standard output (descriptor 1) sent to a file, and returns what reached it:
		/// the console streams that the log opens meanwhile write there.
		/// </summary>
		private async Task<string> StandardOutputOf(Func<Task> oAction)
		{
			string szPath = Path.Combine(m_szFolder, "stdout.txt");
			using (FileStream oFile = File.Create(szPath))
			{
				// Keeps a copy of the original descriptor 1 so it can be put back afterwards.
				int nSaved = dup(1);
				dup2((int)oFile.SafeFileHandle.DangerousGetHandle(), 1);
				try
				{
					await oAction();
				}
				finally
				{
					// Runs even if the action throws; otherwise later output would keep going to a
					// file that Dispose deletes.
					dup2(nSaved, 1);
					close(nSaved);
				}
			}
			// The file is read only after the using block has closed it.
			return File.ReadAllText(szPath);
		}

		/// <summary>
		/// The live log is held open without sharing: the logger is closed before its file is read.
		/// </summary>
		private static string ReadClosed(FCOCErrLog oLog)
		{
			oLog.Close();
			return File.ReadAllText(oLog.LogFilePath!);
		}

		[Fact]
		public void LinesArePrefixedAndRepeatsCollapsed()
		{
			Start(FCOEErrTypes.CONSOLE_AND_FILE);
			// A newline inside one write still gives two log lines, each with its own prefix.
			Console.WriteLine("first\nsecond");
			Console.WriteLine("third");
			for (int i = 0; i < 3; i++) Console.WriteLine("same");
			Console.WriteLine("other");
			Console.Error.WriteLine("oops");
			string[] aszLines = ReadClosed(m_oLog!).Split('\n');

			// The prefix is a tag padded to six characters, a timestamp with milliseconds, and the
			// caller's source file and line.
			Assert.Matches(@"^Mesg  \[\d\d/\d\d/\d{4} \d\d:\d\d:\d\d\.\d{3}\]\[ErrLogTests\.cs line \d+\] first$", aszLines.First(sz => sz.EndsWith("first")));
			Assert.Contains(aszLines, sz => sz.EndsWith("] second"));
			Assert.Contains(aszLines, sz => sz.EndsWith("] third"));
			// Three identical lines in a row leave one line and a note giving the count.
			Assert.Single(aszLines, sz => sz.EndsWith("] same"));
			Assert.Contains(aszLines, sz => sz.Contains("(Above mesg  has been repeated 3 times !)"));
			Assert.Contains(aszLines, sz => sz.Contains("Error [") && sz.Contains("] oops"));
		}

		[Fact]
		public void FileModeWritesTheHeaderAndEveryLineInItsOwnFile()
		{
			FCOCErrLog oFirst = Start(FCOEErrTypes.FILE, "Src");
			// ErrorsOccurred stays false after normal output and turns true only after a write to
			// Console.Error.
			Assert.False(oFirst.ErrorsOccurred());
			Console.WriteLine("hello file");
			Assert.False(oFirst.ErrorsOccurred());
			Console.Error.WriteLine("an error");
			Assert.True(oFirst.ErrorsOccurred());
			string szFirstPath = oFirst.LogFilePath!;
			Assert.Matches(@"^Src_App_\d+\.err\.log$", Path.GetFileName(szFirstPath));
			Assert.Equal(m_szFolder, Path.GetDirectoryName(szFirstPath));

			// A second logger takes over the console with its own file, so the first one receives
			// nothing more.
			FCOCErrLog oSecond = Start(FCOEErrTypes.CONSOLE_AND_FILE);
			Console.WriteLine("second logger");
			Assert.NotEqual(szFirstPath, oSecond.LogFilePath);
			Assert.Contains("] second logger", ReadClosed(oSecond));
			string szFirst = ReadClosed(oFirst);
			Assert.Contains("Log session started on", szFirst);
			Assert.Contains("for App (1.2.3-beta)", szFirst);
			Assert.Contains("] hello file", szFirst);
			Assert.Contains("] an error", szFirst);
			Assert.DoesNotContain("second logger", szFirst);
		}

		[Fact]
		public async Task PastTheMaximumSizeANewNumberedFileTakesTheLines()
		{
			FCOCErrLogPatternConfig.TORTEDORClassNameIncluded = false;
			FCOCErrLog oLog = null!;
			string szFirstPath = "";
			string szConsole = await StandardOutputOf(() =>
			{
				oLog = Start(FCOEErrTypes.CONSOLE_AND_FILE);
				szFirstPath = oLog.LogFilePath!;
				string szFiller = new('x', 1000);
				// Writes lines of about 1 KB until LogFilePath changes, which marks the rotation.
				for (int i = 0; oLog.LogFilePath == szFirstPath; i++) Console.WriteLine($"{i} {szFiller}");
				Console.WriteLine("after rotation");
				return Task.CompletedTask;
			});

			// The mode is kept: after the rotation the lines still reach the console too.
			Assert.Contains("] after rotation", szConsole);
			// The new file's name adds _000 before .err.log, and the first file is left at more
			// than 10 MiB.
			Assert.Equal(Path.GetFileName(szFirstPath).Replace(".err.log", "_000.err.log"), Path.GetFileName(oLog.LogFilePath));
			Assert.True(new FileInfo(szFirstPath).Length > 10 * 1024 * 1024);
			Assert.Contains("] after rotation", ReadClosed(oLog));
		}

		[Fact]
		public void ShowLogCopiesTheLiveLogAndCloseRestoresTheConsole()
		{
			FCOCErrLog oLog = Start(FCOEErrTypes.FILE);
			Console.WriteLine("to show");
			// With no viewer to start, ShowLog returns an array and still writes a copy named
			// .errtmp.log.
			string[]? aszError = oLog.ShowLog();
			string szCopy = oLog.LogFilePath!.Replace(".err.log", ".errtmp.log");

			// No viewer can be started here: the path, the messages and the caption come back.
			Assert.NotNull(aszError);
			Assert.Equal(oLog.LogFilePath, aszError[0]);
			Assert.Equal("ERROR", aszError[2]);
			Assert.Contains("] to show", File.ReadAllText(szCopy));
			oLog.DeleteTempFile();
			Assert.False(File.Exists(szCopy));

			// Keeps the writer that the log installed, so it can be tried after Close.
			TextWriter oLogWriter = Console.Out;
			oLog.Close();
			Console.WriteLine("after close");
			Assert.DoesNotContain("after close", File.ReadAllText(oLog.LogFilePath));
			// A writer of the closed log still takes lines without throwing.
			oLogWriter.WriteLine("late");
		}

		[Fact]
		public async Task SendLogPostsTheZippedLogOrReportsTheFailure()
		{
			var (oServer, szBaseUrl) = await StubServer.StartAsync();
			// The stub server stores the received logs under its temporary folder, by UID and
			// version.
			string szReceived = Path.Combine(Path.GetTempPath(), "stub-server", "error_logs", "42", "1.2.3");
			try
			{
				// POSTURL is static and is restored in the finally block for the other tests.
				FCOCErrLog.POSTURL = szBaseUrl;
				var oEnded = new List<bool>();
				FCOCErrLog oLog = Start(FCOEErrTypes.FILE, "Src");
				oLog.SendLogEndedEvent += (_, e) => oEnded.Add(e.Succeeded);
				Console.WriteLine("to send");
				// The one-second margin picks out the zip written by this send from any older zips
				// in the shared folder.
				DateTime oBefore = DateTime.UtcNow.AddSeconds(-1);
				await oLog.SendLog(true, null, 1, "a description");

				// A successful send raises SendLogEndedEvent once, with Succeeded true.
				Assert.Equal([true], oEnded);
				string szZip = Directory.GetFiles(szReceived, "*.zip").Single(sz => File.GetLastWriteTimeUtc(sz) >= oBefore);
				using (ZipArchive oZip = ZipFile.OpenRead(szZip))
					Assert.Contains("] to send", new StreamReader(oZip.Entries.Single().Open()).ReadToEnd());
				string szFields = File.ReadAllText(szZip + ".txt");
				Assert.Contains("app=App", szFields);
				Assert.Contains("source=Src", szFields);
				Assert.Contains("nb_file=1", szFields);
				Assert.Contains("description=a description", szFields);

				// An ID the server does not know gets an "Error:" answer.
				oLog = Start(FCOEErrTypes.FILE, "", 0);
				oLog.SendLogEndedEvent += (_, e) => oEnded.Add(e.Succeeded);
				// A refused send throws and also raises the event with Succeeded false.
				await Assert.ThrowsAsync<Exception>(() => oLog.SendLog(false));
				Assert.Equal([true, false], oEnded);

				// The send cannot succeed at this address, so the network failure path runs.
				FCOCErrLog.POSTURL = "http://127.0.0.1:1/";
				string szConsole = await StandardOutputOf(async () =>
				{
					await Assert.ThrowsAsync<Exception>(() => oLog.SendLog(false));
					Console.WriteLine("after send");
				});
				Assert.Equal([true, false, false], oEnded);
				// FILE mode is kept: the new log file takes the later lines, the console none.
				Assert.DoesNotContain("after send", szConsole);
				Assert.Contains("] after send", ReadClosed(oLog));
			}
			finally
			{
				FCOCErrLog.POSTURL = "https://backend.torsanex.example/api/v0/";
				await oServer.StopAsync();
			}
		}

		[Fact]
		public void StdModeRestoresPlainWritersAndBadArgumentsAreRefused()
		{
			FCOCErrLog oFile = Start(FCOEErrTypes.FILE);
			// Starting in STD mode takes the console back from the FILE logger.
			Start(FCOEErrTypes.STD);
			Console.WriteLine("plain");
			Assert.DoesNotContain("plain", ReadClosed(oFile));
			Assert.Throws<NotImplementedException>(() => Start(FCOEErrTypes.POPUPS));
			// An empty app name and a version that is not numeric are both refused.
			Assert.Throws<ArgumentException>(() => new FCOCErrLog("", 1, "1.2.3", Assembly.GetExecutingAssembly()));
			Assert.Throws<ArgumentException>(() => new FCOCErrLog("App", 1, "one", Assembly.GetExecutingAssembly()));
			// Puts fresh auto-flushing standard writers on Console, so later tests do not write
			// through writers left by the loggers started here.
			Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
			Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
		}
	}
}
