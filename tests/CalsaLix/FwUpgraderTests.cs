using System.Collections.Concurrent;
using System.Text;
using CalsaLix.Devices;
using CalsaLix.Enums;
using CalsaLix.EventArguments;
using CalsaLix.Interfaces;
using CalsaLix.Ports;
using CalsaLix.Tools;
using CalsaLix.Types;
using LanlaTo;
using Stubs.Devices;

namespace Tests.CalsaLix
{
	[Collection("BLE")]
	public class FwUpgraderTests : IDisposable
	{
		private const uint TYPEMODEL = 0x00C1_0004;
		private readonly List<IDisposable> m_oDisposables = [];
		private readonly ConcurrentQueue<FCOCFwUpgraderEventArgs> m_oEvents = new();

		public void Dispose() => m_oDisposables.ForEach(o => o.Dispose());

		private static void Put(byte[] aucFile, int nAt, params byte[] aucBytes) => aucBytes.CopyTo(aucFile, nAt);
		private static void Put(byte[] aucFile, int nAt, uint unValue) => Put(aucFile, nAt, BitConverter.GetBytes(unValue));
		private static void Put(byte[] aucFile, int nAt, string szText) => Put(aucFile, nAt, Encoding.ASCII.GetBytes(szText));

		/// <summary>
		/// A file of nLength bytes whose code, from nCodeAt on, is a pattern.
		/// </summary>
		private static byte[] Code(int nLength, int nCodeAt)
		{
			byte[] aucFile = new byte[nLength];
			for (int i = nCodeAt; i < aucFile.Length; i++) aucFile[i] = (byte)(i * 7);
			return aucFile;
		}

		/// <summary>
		/// The header of the ARM types at nAt: type, then firmware, hardware, minimum firmware (1.0) and minimum hardware,
		/// each minor then major; the file size follows it.
		/// </summary>
		private static byte[] ArmHeader(byte[] aucFile, int nAt, uint unType, byte ucFwMajor, byte ucFwMinor, byte ucHwMajor, byte ucMinHwMajor)
		{
			Put(aucFile, nAt, unType);
			Put(aucFile, nAt + 4, ucFwMinor, ucFwMajor, 0, ucHwMajor, 0, 1, 0, ucMinHwMajor);
			Put(aucFile, nAt + 12, (uint)aucFile.Length);
			return aucFile;
		}

		/// <summary>
		/// ARM32: header size 36, "TorsaNex32", then the header.
		/// </summary>
		internal static byte[] Arm32(uint unType, byte ucFwMajor, byte ucFwMinor, byte ucHwMajor = 2, byte ucMinHwMajor = 1)
		{
			byte[] aucFile = Code(256, 40);
			Put(aucFile, 0, 36u);
			Put(aucFile, 4, "TorsaNex32");
			return ArmHeader(aucFile, 14, unType, ucFwMajor, ucFwMinor, ucHwMajor, ucMinHwMajor);
		}

		/// <summary>
		/// MIMXRT: header size 0x100, the BG signature, the processor byte (MIMXRT1176) and the structure ID, then the
		/// header of the ARM types.
		/// </summary>
		private static byte[] Mimxrt(byte ucFwMajor, byte ucFwMinor)
		{
			byte[] aucFile = Code(512, 0x120);
			Put(aucFile, 0x100, 0x100u);
			Put(aucFile, 0x104, "ixvaRiaBg");
			Put(aucFile, 0x10D, 0x40, 0x34, 0x12);
			return ArmHeader(aucFile, 0x110, TYPEMODEL, ucFwMajor, ucFwMinor, 3, 1);
		}

		/// <summary>
		/// PIC: "TorsaNex" at 16, then the big-endian header as the parser hands it on: type, hardware (2.1), firmware,
		/// minimum hardware (1.0) and minimum firmware (1.1), each major then minor.
		/// </summary>
		private static byte[] Pic(byte ucFwMajor, byte ucFwMinor)
		{
			byte[] aucFile = Code(200, 40);
			Put(aucFile, 16, "TorsaNex");
			Put(aucFile, 24, 0x00, 0xC1, 0x00, 0x04, 2, 1, ucFwMajor, ucFwMinor, 1, 0, 1, 1);
			return aucFile;
		}

		/// <summary>
		/// LTBGBL: the LT (little), BG (big) and BL signatures, each followed by the processor byte (LPC1788) and the
		/// structure ID; LT and BG headers hold type, firmware, hardware, minimum firmware and minimum hardware, each
		/// minor then major. The big code ends with sixteen 0xFF bytes.
		/// </summary>
		internal static byte[] Ltbgbl()
		{
			byte[] aucFile = new byte[0x4000];
			for (int i = 0x1000; i < aucFile.Length; i++) aucFile[i] = (byte)(i % 251);
			foreach (var (nAt, szSign, aucVersions) in new[] { (0x1100, "ixvaRiaLt", new byte[] { 5, 1, 0, 2, 0, 1, 0, 1 }), (0x3100, "ixvaRiaBg", [6, 1, 0, 2, 5, 1, 0, 1]), (0x3800, "ixvaRiaBl", []) })
			{
				Put(aucFile, nAt - 4, 36u);
				Put(aucFile, nAt, szSign);
				Put(aucFile, nAt + 9, 0x01, 0x34, 0x12);
				Put(aucFile, nAt + 12, TYPEMODEL);
				Put(aucFile, nAt + 16, aucVersions);
			}
			Put(aucFile, 0x3200, Enumerable.Repeat((byte)0xFF, 16).ToArray());
			return aucFile;
		}

		private async Task<(FCOCBootloaderDevice, FCOCRAPDevice)> Connect(ulong ulAddress, uint unVersion, ushort usLittleVersion = 0, ushort usMaxPacketSize = 244)
		{
			FCOCBootloaderDevice oStandIn = new(ulAddress, "Boot", TYPEMODEL, unVersion, usLittleVersion, usMaxPacketSize);
			m_oDisposables.Add(oStandIn);
			FCOCBleMobileAdapter oAdapter = new([FCOCBleFRAPPeripheral.ServiceDef], CTestAdvertisement.ms_oTypes);
			FCOIBleDevice oDevice = await oAdapter.ConnectToDeviceAsync(ulAddress, CancellationToken.None);
			FCOCRAPDevice oMaster = new(32, 128, new FCOCPortBLE(oDevice) { PutDataTimeout = 500 }, 1, 85, 0, false, 50);
			m_oDisposables.Add(oMaster);
			return (oStandIn, oMaster);
		}

		private FCOCFwUpgrader Upgrader(FCOCRAPDevice oMaster, byte[] aucFile, bool isDowngradeAccepted = true, List<string>? oAsked = null)
		{
			FCOCFwUpgrader oUpgrader = new(oMaster, oMaster, () => { oAsked?.Add("downgrade"); return isDowngradeAccepted; }, new MemoryStream(aucFile),
				() => { oAsked?.Add("little"); return true; });
			oUpgrader.FwUpgraderEvent += (_, e) => m_oEvents.Enqueue(e);
			return oUpgrader;
		}

		[Fact]
		public void FileInfoOfEveryFileType()
		{
			var oCases = new (byte[], uint, uint, uint, uint, uint)[]
			{
				(Pic(1, 3), TYPEMODEL, 0x0001_0003, 0x0001_0001, 0x0002_0001, 0x0001_0000),
				(Arm32(TYPEMODEL, 1, 3, ucMinHwMajor: 3), TYPEMODEL, 0x0001_0003, 0x0001_0000, 0x0002_0000, 0x0003_0000),
				(Mimxrt(2, 4), TYPEMODEL, 0x0002_0004, 0x0001_0000, 0x0003_0000, 0x0001_0000),
				(Ltbgbl(), TYPEMODEL, 0x0001_0005, 0x0001_0000, 0x0002_0000, 0x0001_0000),
			};
			foreach (var (aucFile, unType, unFw, unFwMin, unHw, unHwMin) in oCases)
			{
				FCOCFirmwareStream oInfo = FCOCFwUpgrader.GetFileInfo(new MemoryStream(aucFile))!;
				Assert.Equal((unType, unFw, unFwMin, unHw, unHwMin), (oInfo.TypeModel.VersionUInt, oInfo.FirmwareVersions[0].VersionUInt,
					oInfo.FirmwareMinVersions[0].VersionUInt, oInfo.HardwareVersions[0].VersionUInt, oInfo.HardwareMinVersions[0].VersionUInt));
			}
			Assert.Equal(0x0001_0006u, FCOCFwUpgrader.GetFileInfo(new MemoryStream(Ltbgbl()))!.FirmwareVersionBig.VersionUInt);

			Assert.Null(FCOCFwUpgrader.GetFileInfo(new MemoryStream(new byte[64])));
			byte[] aucBadHeader = Arm32(TYPEMODEL, 1, 3);
			Put(aucBadHeader, 0, 35u);
			Assert.Null(FCOCFwUpgrader.GetFileInfo(new MemoryStream(aucBadHeader)));

			FCOCFwUpgrader oUpgrader = new(null!, new FCOCRAPDevice(8, 64, new FCOCMemoryLink().MasterEnd, 1, 85, 0, true), () => false);
			Assert.True(oUpgrader.LoadFile(new MemoryStream(Arm32(TYPEMODEL, 1, 3))));
			Assert.Equal((TYPEMODEL, 0x0001_0003L, "1.3", "", 256u), (oUpgrader.FileTypeModel, oUpgrader.FileVersion, oUpgrader.Version1, oUpgrader.Version2, oUpgrader.LengthOfFile));
			Assert.True(oUpgrader.LoadFile(new MemoryStream(Ltbgbl())));
			Assert.Equal(("LT : 1.5", "BG : 1.6"), (oUpgrader.Version1, oUpgrader.Version2));
		}

		[Theory]
		[InlineData("ARM32")]
		[InlineData("PIC")]
		[InlineData("MIMXRT")]
		public async Task SingleImageUpgradeOverBle(string szType)
		{
			var (oStandIn, oMaster) = await Connect(0xB001, 0x0100_0102, usMaxPacketSize: 488);
			// Interface info and a large packet: six read-backs at once, more than the five packets of the file.
			Assert.True(oMaster.AskGetInterfaceInfo(true));
			TestWait.Until(() => oMaster.GetThisInterfaceInfo() >= 0 && !oMaster.GetRegisterAddress("FlashData3", out _));
			oMaster.SetBufferSize(488);
			oMaster.MaxPacketSize = 488;
			byte[] aucFile = szType switch { "PIC" => Pic(1, 3), "MIMXRT" => Mimxrt(1, 3), _ => Arm32(TYPEMODEL, 1, 3) };

			Assert.True(await Upgrader(oMaster, aucFile).Upgrade(CancellationToken.None));

			// A PIC image is sent from 16 bytes before its signature, behind 55 AA.
			byte[] aucImage = szType == "PIC" ? [0x55, 0xAA, .. aucFile] : aucFile;
			Assert.Equal(aucImage, oStandIn.Flash[..aucImage.Length]);
			Assert.Equal(0x0100_0103UL, oStandIn["Version"]);
			Assert.Contains(m_oEvents, e => e.MessageType == FCOEMessageType.Write);
			Assert.Contains(m_oEvents, e => e.MessageType == FCOEMessageType.Read);
			Assert.Equal(("Upgrade succeeded", 1.0), (m_oEvents.Last().Message, m_oEvents.Last().Percent));
			Assert.DoesNotContain(m_oEvents, e => e.MessageType == FCOEMessageType.Error);
		}

		[Fact]
		public async Task LtbgblUpgradeSwitchesToLittleModeAndFlashesBothImages()
		{
			var (oStandIn, oMaster) = await Connect(0xB002, 0x0100_0102, 0x0105);
			List<string> oAsked = [];

			Assert.True(await Upgrader(oMaster, Ltbgbl(), oAsked: oAsked).Upgrade(CancellationToken.None));

			Assert.Equal(["little"], oAsked);
			Assert.Equal(0x0100_0106UL, oStandIn["Version"]);
			Assert.Equal((ushort)0x0105, oStandIn.LittleVersion);
			Assert.Contains(m_oEvents, e => e.Message.Contains("Reboot in little mode succeeded."));
			Assert.Contains(m_oEvents, e => e.Message.Contains("Uploading bin file 2"));
			Assert.DoesNotContain(m_oEvents, e => e.MessageType == FCOEMessageType.Error);
		}

		[Fact]
		public async Task RefusalsEndFalseWithAnError()
		{
			var (oStandIn, oMaster) = await Connect(0xB003, 0x0100_0102);
			var oCases = new (string, Action<FCOCFwUpgrader>?, byte[])[]
			{
				("Type mismatch.", null, Arm32(TYPEMODEL + 1, 1, 3)),
				("Older hardware version not valid. Actual hadware of the device must be at least 2.0", null, Arm32(TYPEMODEL, 1, 3, ucMinHwMajor: 2)),
				("Refused to downgrade.", null, Arm32(TYPEMODEL, 1, 1)),
				("Error while writing flash.", _ => oStandIn.IsFlashFailing = true, Arm32(TYPEMODEL, 1, 3)),
				// Last: an answer still on its way after a cancel finds its register removed, and the master reports
				// the link lost.
				("Upgrading canceled.", oUpgrader => oUpgrader.Cancel(), Arm32(TYPEMODEL, 1, 3)),
			};
			foreach (var (szCase, oDuring, aucFile) in oCases)
			{
				m_oEvents.Clear();
				oStandIn.IsFlashFailing = false;
				FCOCFwUpgrader oUpgrader = Upgrader(oMaster, aucFile, isDowngradeAccepted: false);
				if (oDuring != null) oUpgrader.FwUpgraderEvent += (_, e) => { if (e.MessageType == FCOEMessageType.Write) oDuring(oUpgrader); };
				Assert.False(await oUpgrader.Upgrade(CancellationToken.None), szCase);
				Assert.Contains(m_oEvents, e => e.MessageType == FCOEMessageType.Error && e.Message == "Upgrade failed");
				Assert.True(m_oEvents.Any(e => e.Message.StartsWith(szCase)), szCase + " not in: " + string.Join(" / ", m_oEvents.Select(e => e.Message)));
				Assert.Equal(0x0100_0102UL, oStandIn["Version"]);
			}
		}
	}
}
