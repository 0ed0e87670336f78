/*
 * Runs a master (FCOCRAPDevice) against a slave (FCOCFRAPClient) over the two ends of an in-memory
 * link, and checks reads, writes, function calls, autoread, com states, interface info, the debug
 * log and frame handling. The constructor builds a new pair for each test, with the master's end
 * still Opening. The tests add their registers and then call Open, which lets the master connect.
 * Read starts a forced GetValue and returns the matching DataDevEvtOccured event, while writes and
 * calls show up as slave events queued in m_oSlaveUpdates. AnswerRaw disposes the slave and
 * answers from its end with hand-made frames, so that bad answers can be sent.
 */
using System.Collections;
using System.Collections.Concurrent;
using CalsaLix.Clients;
using CalsaLix.Devices;
using CalsaLix.Enums;
using CalsaLix.EventArguments;
using Stubs.Devices;

namespace Tests.CalsaLix
{
	public class FRAPExchangeTests : IDisposable
	{
		private readonly FCOCMemoryLink m_oLink = new();
		private readonly FCOCFRAPClient m_oSlave;
		private readonly FCOCRAPDevice m_oMaster;
		private readonly ConcurrentQueue<FCOCLocalRegisterUpdatedEventArgs> m_oSlaveUpdates = new();

		public FRAPExchangeTests()
		{
			// 85 is the slave's address: the debug log shows it as 0x55, and the frames in these
			// tests carry it.
			m_oSlave = new FCOCFRAPClient(20, 300, m_oLink.SlaveEnd, 85);
			// This handler is subscribed before any register is added or the link opens, so no
			// update is lost. Tests wait on this queue to see that writes and calls arrived.
			m_oSlave.RegisterUpdatedEvent += (_, e) => m_oSlaveUpdates.Enqueue(e);
			// The state is set before the master is built, so the master first meets a port that
			// is still opening. It stays in Connecting until Open, as the com state test checks.
			m_oLink.MasterEnd.State = FCOEPortState.Opening;
			m_oMaster = new FCOCRAPDevice(20, 128, m_oLink.MasterEnd, 1, 85, 0, false, 50);
		}

		public void Dispose()
		{
			m_oMaster.Dispose();
			m_oSlave.Dispose();
		}

		private void Open() => m_oLink.MasterEnd.State = FCOEPortState.Open;

		/// <summary>
		/// TestWait.For hooks DataDevEvtOccured, starts a forced read with GetValue(szName, true,
		/// oCallback) and returns the event whose RegisterName is szName. The callback object comes
		/// back as CallbackParameter.
		/// </summary>
		private FCOCDataDevEventArgs Read(string szName, object? oCallback = null) =>
			TestWait.For<FCOCDataDevEventArgs>(h => m_oMaster.DataDevEvtOccured += h, e => e.RegisterName == szName,
				() => m_oMaster.GetValue(szName, true, oCallback));

		[Fact]
		public void MasterReadsWritesAndCallsSlaveRegisters()
		{
			// Each entry gives a name, a size, a type and the value the slave holds. The master
			// must read back each of these values.
			var aoRegisters = new (string, int, FCOERegisterDataType, object)[]
			{
				("Int", 2, FCOERegisterDataType.INT, -1234L), ("UInt", 4, FCOERegisterDataType.UINT, 70000UL),
				("Bin", 1, FCOERegisterDataType.BIN, new BitArray(new byte[] { 0x05 })), ("Percent", 1, FCOERegisterDataType.PERCENT, 50.0),
				("Text", 8, FCOERegisterDataType.TEXT, "abc"), ("Array", 3, FCOERegisterDataType.ARRAY, new byte[] { 1, 2, 3 }),
				("Fixed", 2, FCOERegisterDataType.FIXEDP_50_50, 1.5),
			};
			// The address goes up by one per register, whatever that register's size.
			int nAddress = 2;
			foreach (var (szName, nSize, eType, oValue) in aoRegisters)
			{
				m_oSlave.AddRegister(szName, nAddress, nSize, FCOERegisterAccessType.RW, eType, oValue);
				// The last argument is false here, where the autoread test passes true together
				// with a callback and a pre-write register.
				m_oMaster.AddRegister(szName, nAddress++, nSize, FCOERegisterAccessType.RW, eType, false);
			}
			// Reset is a function register of size 0. It has no value to read and is only reached
			// through Call.
			m_oSlave.AddRegister("Reset", 20, 0, FCOERegisterAccessType.FCT, FCOERegisterDataType.ARRAY, Array.Empty<byte>());
			m_oMaster.AddRegister("Reset", 20, 0, FCOERegisterAccessType.FCT, FCOERegisterDataType.ARRAY, false);
			// Missing is added on the master alone, so reading it must end in InvalidRegAccess
			// rather than a value.
			m_oMaster.AddRegister("Missing", 30, 2, FCOERegisterAccessType.RW, FCOERegisterDataType.UINT, false);
			Open();

			foreach (var (szName, _, _, oValue) in aoRegisters)
			{
				FCOCDataDevEventArgs oRead = Read(szName, szName + "-cb");
				Assert.Equal(FCOEDataState.ValidDataEvent, oRead.DataState);
				Assert.Equal(szName + "-cb", oRead.CallbackParameter);
				// A TEXT register comes back at its full size. For example, "abc" in 8 bytes reads
				// as "abc" followed by five NUL characters. Every other value must come back
				// exactly as the slave holds it.
				Assert.Equal(oValue is string sz ? sz.PadRight(8, '\0') : oValue, oRead.Data);
				Assert.Equal(oRead.Data, m_oMaster.GetLastValueRead(szName));
			}

			m_oMaster.SetValue("UInt", 7UL);
			// The test first waits for the slave's event carrying 7. Only then does it check the
			// master's last written value and read the value back.
			TestWait.Until(() => m_oSlaveUpdates.Any(e => e.RegisterName == "UInt" && (ulong)e.Value == 7UL));
			Assert.Equal(7UL, m_oMaster.GetLastValueWritten("UInt"));
			Assert.Equal(7UL, Read("UInt").Data);

			m_oMaster.Call("Reset");
			TestWait.Until(() => m_oSlaveUpdates.Any(e => e.RegisterName == "Reset"));

			Assert.Equal(FCOEDataState.InvalidRegAccess, Read("Missing").DataState);
		}

		[Fact]
		public void AutoreadWritesThePreWriteRegisterFirstUntilSuspended()
		{
			ulong ulSelected = 0;
			// ulSelected follows every write of Select that the slave receives. Value's
			// before-read delegate multiplies it by 10.
			m_oSlave.RegisterUpdatedEvent += (_, e) => { if (e.RegisterName == "Select") ulSelected = (ulong)e.Value; };
			m_oSlave.AddRegister("Select", 3, 1, FCOERegisterAccessType.W, FCOERegisterDataType.UINT, 0UL);
			m_oSlave.AddRegister("Value", 4, 2, FCOERegisterAccessType.R, FCOERegisterDataType.UINT, 0UL, () => ulSelected * 10);
			m_oMaster.AddRegister("Select", 3, 1, FCOERegisterAccessType.W, FCOERegisterDataType.UINT, false);
			// Value is registered for autoread, with the callback parameter "auto" and Select as
			// its pre-write register.
			m_oMaster.AddRegister("Value", 4, 2, FCOERegisterAccessType.R, FCOERegisterDataType.UINT, true, "auto", "Select");
			// Select is set to 3 before Open, so every autoread of Value should find 3 * 10 = 30.
			m_oMaster.SetValue("Select", 3UL);
			int nQueued = 0;
			m_oMaster.AutoreadRegAddedToQueue += (_, e) => Interlocked.Increment(ref nQueued);
			int nReads = 0;
			m_oMaster.DataDevEvtOccured += (_, e) =>
			{
				// Only reads that give 30 with the "auto" parameter are counted. A read made
				// before Select reached the slave would give 0.
				if (e.RegisterName == "Value" && (ulong)e.Data! == 30UL && (string)e.CallbackParameter! == "auto") Interlocked.Increment(ref nReads);
			};
			Open();
			TestWait.Until(() => nReads >= 3);
			Assert.True(nQueued >= 3);

			m_oMaster.SetAutoreadSupended(true);
			// The first pause lets a read that is already under way finish. Only then does the
			// count taken next have to stay unchanged for the further 300 ms.
			Thread.Sleep(200);
			int nReadsWhenSuspended = nReads;
			Thread.Sleep(300);
			Assert.Equal(nReadsWhenSuspended, nReads);
		}

		[Fact]
		public void BeforeReadDelegateRefreshesTheValueOnEveryRead()
		{
			ulong ulCount = 0;
			// The delegate runs on each read and adds one, so two forced reads must give
			// increasing values.
			m_oSlave.AddRegister("Counter", 5, 4, FCOERegisterAccessType.R, FCOERegisterDataType.UINT, 0UL, () => ++ulCount);
			m_oMaster.AddRegister("Counter", 5, 4, FCOERegisterAccessType.R, FCOERegisterDataType.UINT, false);
			Open();
			ulong ulFirst = (ulong)Read("Counter").Data!;
			Assert.True((ulong)Read("Counter").Data! > ulFirst);
		}

		[Fact]
		public void ComStateIsConnectedThenTimeoutWhenTheSlaveStopsAnswering()
		{
			m_oSlave.AddRegister("Value", 4, 2, FCOERegisterAccessType.R, FCOERegisterDataType.UINT, 9UL);
			m_oMaster.AddRegister("Value", 4, 2, FCOERegisterAccessType.R, FCOERegisterDataType.UINT, false);
			ConcurrentQueue<FCOEComState> oStates = new();
			m_oMaster.ComDevEvtOccured += (_, e) => oStates.Enqueue(e.ComState);
			// While the port opens, a few poll periods pass without Connected.
			TestWait.Until(() => m_oMaster.ComState == FCOEComState.Connecting);
			Thread.Sleep(200);
			Assert.DoesNotContain(FCOEComState.Connected, oStates);
			Open();
			TestWait.Until(() => m_oMaster.ComState == FCOEComState.Connected);
			Assert.Equal(9UL, Read("Value").Data);

			// Closing the slave's end stops all answers, so the next forced read has to end in a
			// Timeout event.
			m_oLink.SlaveEnd.State = FCOEPortState.Closed;
			TestWait.For<FCOCComDevEventArgs>(h => m_oMaster.ComDevEvtOccured += h, e => e.ComState == FCOEComState.Timeout,
				() => m_oMaster.GetValue("Value", true));
		}

		[Fact]
		public void InterfaceInfoIsParsedAndTheAutoCreatedRegistersRemoved()
		{
			bool isCalled = false;
			// isCalled turns true once the master calls ForceDataFlash. Until then FlashPointer
			// reads as six zeros, and after that it gives the fixed bytes below.
			m_oSlave.RegisterUpdatedEvent += (_, e) => isCalled |= e.RegisterName == "ForceDataFlash";
			m_oSlave.AddRegister("FlashPointer", 0x1C, 6, FCOERegisterAccessType.RW, FCOERegisterDataType.ARRAY, new byte[6],
				() => isCalled ? new byte[] { 37, 2, 0, 0, 0, 0 } : new byte[6]);
			m_oSlave.AddRegister("ForceDataFlash", 0x1D, 0, FCOERegisterAccessType.FCT, FCOERegisterDataType.ARRAY, Array.Empty<byte>());
			byte[] aucInfo = [0, 10, 2, 0x31, 0x02, 0x44, 0x03, 0x55, 0xF4, 0x00, 0, 0, 0, 0, 0, 0];
			// FlashData0 to FlashData3 sit at 0x18 to 0x1B, 16 bytes each. Only the first holds
			// info bytes; the rest are zeros.
			m_oSlave.AddRegister("FlashData0", 0x18, 16, FCOERegisterAccessType.RW, FCOERegisterDataType.ARRAY, aucInfo);
			for (int i = 1; i < 4; i++)
				m_oSlave.AddRegister("FlashData" + i, 0x18 + i, 16, FCOERegisterAccessType.RW, FCOERegisterDataType.ARRAY, new byte[16]);
			Open();

			FCOCInterfaceInfoReceivedEventArgs oInfo = TestWait.For<FCOCInterfaceInfoReceivedEventArgs>(h => m_oMaster.InterfaceInfoReceived += h,
				_ => true, () => Assert.True(m_oMaster.AskGetInterfaceInfo(true, "asker")));

			Assert.Equal("asker", oInfo.CallbackParameter);
			Assert.Equal(FCOEInterfaceType.RS485, oInfo.InterfacesInfo[0].InterfaceType);
			Assert.Equal(1, m_oMaster.GetThisInterfaceInfo());
			Assert.Equal(FCOEInterfaceType.BLE, m_oMaster.InterfacesInfo[1].InterfaceType);
			Assert.Equal(0x55, m_oMaster.InterfacesInfo[1].Address);
			Assert.Equal(244, m_oMaster.InterfacesInfo[1].MaxPacketSize);
			// The master's thread removes the auto-created registers after raising the event.
			TestWait.Until(() => !m_oMaster.GetRegisterAddress("FlashPointer", out _) && !m_oMaster.GetRegisterAddress("FlashData3", out _));
		}

		[Fact]
		public void DebugLogHoldsTheSentAndReceivedFrames()
		{
			// A name without a folder is placed in the documents folder.
			string szLogName = $"frap-{Guid.NewGuid()}.txt";
			string szLogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), szLogName);
			m_oSlave.AddRegister("Value", 4, 2, FCOERegisterAccessType.R, FCOERegisterDataType.UINT, 9UL);
			m_oMaster.AddRegister("Value", 4, 2, FCOERegisterAccessType.R, FCOERegisterDataType.UINT, false);
			// Logging is turned on with the bare name and turned off with the full path. Both
			// refer to the same file in the documents folder.
			m_oMaster.SetDebugLogEnabled(true, szLogName);
			Open();
			Read("Value");
			// The file is polled until the line for the received answer appears. Only then is
			// logging stopped and the whole file read.
			TestWait.Until(() => File.ReadAllText(szLogFile).Contains("Rec FRAP packet from 0x55"));
			m_oMaster.SetDebugLogEnabled(false, szLogFile);
			string szLog = File.ReadAllText(szLogFile);
			File.Delete(szLogFile);
			Assert.Contains("Snd FRAP packet to   0x55", szLog);
			// The read request block: size 2, address 4.
			Assert.Contains("02 04 E3", szLog);
		}

		[Fact]
		public void FramesOver127BytesUseTheTwoByteSizeForm()
		{
			for (int i = 0; i < 8; i++)
			{
				m_oSlave.AddRegister("Block" + i, 0x40 + i, 16, FCOERegisterAccessType.RW, FCOERegisterDataType.ARRAY, new byte[16]);
				m_oMaster.AddRegister("Block" + i, 0x40 + i, 16, FCOERegisterAccessType.RW, FCOERegisterDataType.ARRAY, false);
			}
			// No parent limit: the buffer may grow past the initial 128 bytes.
			m_oMaster.SetBufferSize(300);
			// Unlike the previous test, this one gives a full temp path, so the file lands there.
			string szLogFile = Path.Combine(Path.GetTempPath(), $"frap-{Guid.NewGuid()}.txt");
			m_oMaster.SetDebugLogEnabled(true, szLogFile);
			// All eight writes are set before Open, so they are pending together when the link
			// opens. The logged 148-byte frame shows that they went out in one frame.
			for (int i = 0; i < 8; i++) m_oMaster.SetValue("Block" + i, Enumerable.Repeat((byte)i, 16).ToArray());
			Open();
			TestWait.Until(() => m_oSlaveUpdates.Count(e => e.RegisterName.StartsWith("Block")) == 8);
			for (int i = 0; i < 8; i++) m_oMaster.GetValue("Block" + i, true);
			// Block7 is read last, so once it shows 7 the earlier blocks have been read too.
			// Block3 must then hold sixteen 3s.
			TestWait.Until(() => ((byte[])m_oMaster.GetLastValueRead("Block7"))[0] == 7);
			Assert.Equal(Enumerable.Repeat((byte)3, 16), (byte[])m_oMaster.GetLastValueRead("Block3"));
			m_oMaster.SetDebugLogEnabled(false, szLogFile);
			string szLog = File.ReadAllText(szLogFile);
			File.Delete(szLogFile);
			// Frame ID, 8 write blocks of 18 bytes and the end marker: a size of 148 is sent as 0x94 0x01.
			Assert.Contains("55 01 94 01 E1", szLog);
			Assert.Contains("data length=148", szLog);
		}
	
		/// <summary>
		/// Answers the master's read of register 4 (2 bytes) with the frame that oAnswer makes from the
		/// request, from the place of the slave.
		/// </summary>
		private void AnswerRaw(Func<byte[], byte[]> oAnswer)
		{
			// The real slave is disposed, so only this task reads from the slave's end.
			m_oSlave.Dispose();
			_ = Task.Factory.StartNew(() =>
			{
				byte[] aucRequest = new byte[9];
				// A read request is 9 bytes long. The loop ends as soon as a read returns any
				// other count.
				while (m_oLink.SlaveEnd.GetData(aucRequest, 0, 9, 3000) == 9)
				{
					// The request is copied because the buffer is reused on the next pass. The
					// retry test keeps each request it gets, and without the copy its two entries
					// would be the same array.
					byte[] aucAnswer = oAnswer(aucRequest.ToArray());
					// The last byte becomes the low byte of the sum of all the other bytes, plus
					// whatever value the answer left there. So 0 gives a correct checksum and 1
					// gives one that is off by one.
					aucAnswer[^1] = (byte)(aucAnswer[..^1].Sum(b => b) + aucAnswer[^1]);
					m_oLink.SlaveEnd.PutData(aucAnswer, 0, aucAnswer.Length);
				}
			}, TaskCreationOptions.LongRunning);
		}

		[Theory]
		[InlineData(1, 0, FCOEComState.ChecksumError)]
		[InlineData(0, 5, FCOEComState.FrameIDError)]
		public void BadAnswersAreReported(int nChecksumShift, int nFrameIdShift, FCOEComState eExpected)
		{
			m_oMaster.AddRegister("Value", 4, 2, FCOERegisterAccessType.R, FCOERegisterDataType.UINT, false);
			// Byte 4 of the request is echoed back as the frame ID. With both shifts at 0, this is
			// the answer the retry test accepts as the value 9. A checksum shift of 1, or a frame
			// ID 5 higher, turns it bad.
			AnswerRaw(aucRequest => [1, 85, 8, 0xE2, (byte)(aucRequest[4] + nFrameIdShift), 0x22, 4, 9, 0, 0xE3, (byte)nChecksumShift]);
			Open();
			TestWait.For<FCOCComDevEventArgs>(h => m_oMaster.ComDevEvtOccured += h, e => e.ComState == eExpected,
				() => m_oMaster.GetValue("Value", true));
		}

		[Fact]
		public void RetrySendsTheRequestAgainAfterAnIncompleteAnswer()
		{
			m_oMaster.RetryCount = 1;
			m_oMaster.AddRegister("Value", 4, 2, FCOERegisterAccessType.R, FCOERegisterDataType.UINT, false);
			ConcurrentQueue<byte[]> oRequests = new();
			// The first answer stops after the frame ID.
			AnswerRaw(aucRequest =>
			{
				oRequests.Enqueue(aucRequest);
				// The first answer stops after the frame ID, and every later answer is complete. A
				// single retry therefore has to bring back 9.
				return oRequests.Count == 1 ? [1, 85, 8, 0xE2, aucRequest[4], 0] : [1, 85, 8, 0xE2, aucRequest[4], 0x22, 4, 9, 0, 0xE3, 0];
			});
			Open();
			Assert.Equal(9UL, Read("Value").Data);
			// The retried request must match the first one byte for byte, frame ID included.
			Assert.Equal(oRequests.First(), oRequests.Last());
		}

		[Fact]
		public void SlaveSkipsForeignBadOrUnknownFramesAndStopsWhenDisposed()
		{
			m_oSlave.AddRegister("Value", 4, 2, FCOERegisterAccessType.R, FCOERegisterDataType.UINT, 9UL);
			m_oMaster.AddRegister("Value", 4, 2, FCOERegisterAccessType.R, FCOERegisterDataType.UINT, false);
			// This frame is addressed to 86 rather than the slave's 85, and its checksum is
			// correct, as in AnswerRaw.
			byte[] aucForeign = [86, 1, 6, 0xE1, 0, 2, 4, 0xE3, 0];
			aucForeign[^1] = (byte)aucForeign.Sum(b => b);
			// This frame is addressed to 85, but 0x55 is not its checksum.
			byte[] aucCorrupt = [85, 1, 6, 0xE1, 0, 2, 4, 0xE3, 0x55];
			// This frame is addressed to 85 and has a correct checksum, but it holds a block byte
			// the slave does not know.
			byte[] aucUnknown = [85, 1, 5, 0xE1, 0, 0xE7, 0xE3, 0];
			aucUnknown[^1] = (byte)aucUnknown.Sum(b => b);
			Open();
			foreach (byte[] aucFrame in new[] { aucForeign, aucCorrupt, aucUnknown })
				Assert.True(m_oLink.MasterEnd.PutData(aucFrame, 0, aucFrame.Length));
			Assert.Equal(9UL, Read("Value").Data);

			// Disposed, the slave reads no more.
			m_oSlave.Dispose();
			Thread.Sleep(100);
			Assert.True(m_oLink.MasterEnd.PutData(aucForeign, 0, aucForeign.Length));
			Thread.Sleep(200);
			// All 9 bytes of the frame are still waiting at the slave's end, so nothing read them
			// after Dispose.
			Assert.Equal(aucForeign.Length, m_oLink.SlaveEnd.GetData(new byte[16], 0, 16));
		}
	}
}
