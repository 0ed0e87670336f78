using System.Collections.Concurrent;
using System.Text;
using CalsaLix.Enums;
using CalsaLix.EventArguments;
using CalsaLix.Interfaces;
using CalsaLix.Managers;
using CalsaLix.Types;
using LanlaTo;
using PelmeTro.Devices;
using PelmeTro.Enums;
using PelmeTro.EventArguments;
using PelmeTro.Resources;
using Stubs.Devices;
using Tests.CalsaLix;

namespace Tests.PelmeTro
{
	/// <summary>
	/// Tests in the BLE collection run one after another, so only one test at a time scans and
	/// connects.
	/// </summary>
	[Collection("BLE")]
	public class SensorDeviceTests : IDisposable
	{
		private const FCOETHEyeTypeModel MODEL = FCOETHEyeTypeModel.FCOC193BTHT2;

		/// <summary>
		/// The device class with a view on its FRAP device, for what only a derived class sees.
		/// </summary>
		private class CSensor(FCOCBleManager oManager, FCOIBleDevice oDevice) : FCOCTHEyeDeviceBase(oManager, oDevice)
		{
			public int MaxPacketSize => FRAPDevice!.MaxPacketSize;

			public void AddAutoreadRegister(string szName, int nAddress) =>
				FRAPDevice!.AddRegister(szName, nAddress, 4, FCOERegisterAccessType.R, FCOERegisterDataType.UINT, true);
		}

		/// <summary>
		/// The 48-bit address becomes the human-readable ID A1:B2:C3:D4:E5:F6 in the identity test.
		/// </summary>
		private readonly FCOCSensorDevice m_oStandIn = new(0xA1B2C3D4E5F6, "Fridge", (uint)MODEL);
		/// <summary>
		/// The adapter knows the FRAP service and the advertisement type that the scan below looks
		/// for.
		/// </summary>
		private readonly FCOCBleManager m_oManager = new(new FCOCBleMobileAdapter([FCOCBleFRAPPeripheral.ServiceDef],
			[new FCOCBleAdvertisementType(1, (uint)MODEL, typeof(CTestAdvertisement))]));
		private readonly CSensor m_oSensor;
		private readonly FCOIBleDevice m_oDevice;
		/// <summary>
		/// Connection events may arrive off the test thread, hence a concurrent queue that the
		/// assertions read in order.
		/// </summary>
		private readonly ConcurrentQueue<FCOEConnectionEvents> m_oStatuses = new();

		public SensorDeviceTests()
		{
			using CancellationTokenSource oCts = new();
			// Waits for the first advertisement from a device named Fridge. The scan is started by
			// the trigger lambda and not awaited, and its token is cancelled once the device is
			// found.
			FCOIBleDevice oDevice = m_oDevice = TestWait.For<FCOCBleDeviceEventArgs>(h => m_oManager.AdvertisementReceived += h, e => e.BleDevice.Name == "Fridge",
				() => _ = m_oManager.ScanAsync(new FCOCBleAdvertisementType(1, (uint)MODEL, typeof(CTestAdvertisement)), FCOCSensorDevice.COMPANYID, 5000, oCts.Token)).BleDevice;
			oCts.Cancel();
			TestWait.Until(() => !m_oManager.IsScanning);
			m_oSensor = new CSensor(m_oManager, oDevice) { FRAPComLoopDuration = 50 };
			m_oSensor.ConnectionStatus += (_, e) => m_oStatuses.Enqueue(e.ConnectionEvent);
		}

		public void Dispose()
		{
			m_oSensor.DisconnectAsync().Wait();
			m_oStandIn.Dispose();
		}

		private static CancellationTokenSource Cts() => new(5000);

		[Fact]
		public async Task ConnectReadsTheSensorIdentity()
		{
			// Three different profiles, so each property can be matched to the register it was
			// read from.
			m_oStandIn["UserConfig"] = new FCOCUserConfiguration(FCOEServerConfigs.nLIMITEDACCESS, MODEL).AsByteArray;
			m_oStandIn["Permissions"] = new FCOCUserConfiguration(FCOEServerConfigs.nFULLACCESS, MODEL).AsByteArray;
			m_oStandIn["DefaultUserConfiguration"] = new FCOCUserConfiguration(FCOEServerConfigs.nPROTECTED, MODEL).AsByteArray;
			ConcurrentBag<string?> oChanged = [];
			m_oSensor.PropertyChanged += (_, e) => oChanged.Add(e.PropertyName);

			Assert.True(await m_oSensor.ConnectAsync());

			// Only these two events, in this order, for a clean connect.
			Assert.Equal([FCOEConnectionEvents.nAttempting, FCOEConnectionEvents.nSuccessful], m_oStatuses);
			Assert.Equal(MODEL, m_oSensor.Versions!.TypeModel);
			Assert.Equal(0x0103u, m_oSensor.Versions.Versions);
			Assert.Equal("Fridge", m_oSensor.Name);
			Assert.Equal("A1:B2:C3:D4:E5:F6", m_oSensor.HumanReadableID);
			Assert.Equal(7, m_oSensor.UniversalKeyID);
			Assert.Equal(FCOEServerConfigs.nLIMITEDACCESS, m_oSensor.UserConfiguration!.ConfigName);
			Assert.Equal(FCOEServerConfigs.nFULLACCESS, m_oSensor.Permissions!.ConfigName);
			Assert.Equal(FCOEServerConfigs.nPROTECTED, m_oSensor.DefaultUserConfiguration!.ConfigName);
			Assert.Equal(1u, m_oSensor.LockStatus!.Status);
			foreach (string szProperty in new[] { "Versions", "Name", "UniversalKeyID", "UserConfiguration", "Permissions", "DefaultUserConfiguration", "LockStatus" })
				Assert.Contains(szProperty, oChanged);
			// RSSI changes arrive later, once the peripheral has served at least one RSSI update.
			TestWait.Until(() => oChanged.Contains("RSSI") && m_oStandIn.Peripheral.RssiUpdates > 0);
		}

		[Fact]
		public async Task SafeModeConnectsWithoutReadingAndOutOfRangeFails()
		{
			Assert.True(await m_oSensor.ConnectAsync(isSafe: true));
			Assert.Equal(FCOEConnectionEvents.nSuccessful, m_oSensor.ConnectionState);
			Assert.Equal(string.Empty, m_oSensor.Name);
			// KeepOpen, at the address of Type, is read again and again.
			TestWait.Until(() => m_oStandIn.Reads.GetValueOrDefault("Type") > 2);
			Assert.False(m_oStandIn.Reads.ContainsKey("Name"));
			Assert.True(await m_oSensor.DisconnectAsync());

			m_oStandIn.Peripheral.IsInRange = false;
			Assert.False(await m_oSensor.ConnectAsync());
			Assert.Equal(FCOEConnectionEvents.nFailed, m_oSensor.ConnectionState);

			// Every attempt times out: one retry, then the failure.
			m_oStandIn.Peripheral.IsInRange = true;
			// Cleared so that only the events of this attempt are compared.
			m_oStatuses.Clear();
			Assert.False(await m_oSensor.ConnectAsync(2, 1));
			Assert.Equal([FCOEConnectionEvents.nAttempting, FCOEConnectionEvents.nRetrying, FCOEConnectionEvents.nFailed], m_oStatuses);
		}

		[Fact]
		public async Task DisconnectClosesAndStopsTheTraffic()
		{
			Assert.True(await m_oSensor.ConnectAsync());
			Assert.True(await m_oSensor.DisconnectAsync());
			Assert.Equal(FCOEConnectionEvents.nClosed, m_oSensor.ConnectionState);
			int nReads = m_oStandIn.Reads.Values.Sum();
			await Task.Delay(300);
			Assert.Equal(nReads, m_oStandIn.Reads.Values.Sum());
			Assert.Equal(Plugin.BLE.Abstractions.DeviceState.Disconnected, m_oStandIn.Peripheral.State);
		}

		[Fact]
		public async Task DisposeDisconnectsBeforeTheBleDeviceIsDisposed()
		{
			Assert.True(await m_oSensor.ConnectAsync());
			m_oSensor.Dispose();
			// The BLE device refuses to be disposed while connected: it goes once the disconnect has ended.
			TestWait.Until(() => m_oDevice.State == FCOEBleDeviceState.Unknown);
			Assert.Equal(FCOEConnectionEvents.nClosed, m_oSensor.ConnectionState);
			Assert.Equal(Plugin.BLE.Abstractions.DeviceState.Disconnected, m_oStandIn.Peripheral.State);
		}

		[Fact]
		public async Task RenameWritesTheNameAndRefusesEmptyOrLongNames()
		{
			Assert.True(await m_oSensor.ConnectAsync());
			Assert.Equal((true, "Kitchen"), await m_oSensor.SetDeviceName("Kitchen", Cts()));
			Assert.Equal("Kitchen", Encoding.UTF8.GetString((byte[])m_oStandIn["Name"]).TrimEnd('\0'));
			Assert.Equal((false, null), await m_oSensor.SetDeviceName("", Cts()));
			// This text is 17 bytes in UTF-8 and is refused like the empty name; the name stays
			// the one last written.
			Assert.Equal((false, null), await m_oSensor.SetDeviceName("A name of 17 byte", Cts()));
			Assert.Equal("Kitchen", m_oSensor.Name);
		}

		[Fact]
		public async Task TokenAndConfigurationCallsWriteAndReadBack()
		{
			Assert.True(await m_oSensor.ConnectAsync());
			byte[] aucToken = Enumerable.Range(1, 24).Select(i => (byte)i).ToArray();
			string szToken = Convert.ToHexString(aucToken);
			// Register values that the later calls read back: an 8-byte lock code, a 16-byte
			// ownership token and a lock status of 2.
			m_oStandIn["LockCode"] = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };
			m_oStandIn["OwnershipToken"] = Enumerable.Repeat((byte)0xAB, 16).ToArray();
			m_oStandIn["DeviceLockStatus"] = 2UL;

			// The configuration is written and saved as default, then full access is written and read back.
			FCOCUserConfiguration oLimited = new(FCOEServerConfigs.nLIMITEDACCESS, MODEL);
			var (isSet, oConfig) = await m_oSensor.SetUserConfigAsync(oLimited, true, Cts());
			Assert.True(isSet);
			Assert.Equal(FCOEServerConfigs.nFULLACCESS, oConfig!.ConfigName);
			Assert.Equal(["UserConfig", "SaveDefaultUserConfigurations", "UserConfig"], m_oStandIn.Writes.Select(w => w.szRegister));
			Assert.Equal(oLimited.AsByteArray, (byte[])m_oStandIn.Writes.First().oValue);

			var (isRead, oStatus, szLockCode, nKeyId) = await m_oSensor.GetStatusLockCodeAndKeyIDAsync(Cts());
			Assert.True(isRead);
			// The lock code comes back as upper-case hex of its 8 bytes.
			Assert.Equal((2u, "0102030405060708", 7), (oStatus!.Status, szLockCode, nKeyId));

			// The 32-digit hex ownership code is written as 16 bytes, 15 of them zero and the last
			// one 1. The reply holds the token as hex and the key ID.
			Assert.Equal((true, string.Concat(Enumerable.Repeat("AB", 16)), 7), await m_oSensor.SetOwnershipCodeAndGetOwnTokenAndKeyIDAsync(new string('0', 31) + "1", Cts()));
			Assert.Equal(15, ((byte[])m_oStandIn["OwnershipCode"]).Count(b => b == 0));

			Assert.Equal((true, "0102030405060708"), await m_oSensor.SetServerPermissionTokenAndGetLockCodeAsync(szToken, Cts()));
			// The 48-digit hex token is written as its 24 bytes, 1 to 24.
			Assert.Equal(aucToken, (byte[])m_oStandIn["ServerPermissionToken"]);

			var (isConfigured, oUserConfig) = await m_oSensor.SetServerConfigTokenGetUserConfigAsync(szToken, Cts());
			Assert.True(isConfigured);
			// The user configuration read back is still the full-access one written by the first
			// call.
			Assert.Equal(FCOEServerConfigs.nFULLACCESS, oUserConfig!.ConfigName);
			Assert.Equal(aucToken, (byte[])m_oStandIn["ServerConfigurationToken"]);

			Assert.Equal((true, "0102030405060708"), await m_oSensor.SetServerLockTokenAndGetLockCodeAsync(szToken, Cts()));
			Assert.Equal(aucToken, (byte[])m_oStandIn["LockToken"]);
			m_oStandIn["DeviceLockStatus"] = 0UL;
			// Each lock-status read reflects the register at that moment: 0 after the lock token,
			// then 3.
			Assert.Equal(0u, (await m_oSensor.SetServerLockTokenAndGetLockStatusAsync(szToken, Cts())).Item2!.Status);
			m_oStandIn["DeviceLockStatus"] = 3UL;
			Assert.Equal(3u, (await m_oSensor.GetLockStatus(Cts())).Item2!.Status);
		}

		[Fact]
		public async Task PacketSizeFollowsTheInterfaceInfo()
		{
			Assert.True(await m_oSensor.ConnectAsync());
			using CancellationTokenSource oCts = Cts();
			Assert.True(await m_oSensor.AskToMaximizePacketSizeAsync(oCts.Token));
			Assert.Equal(244, m_oSensor.MaxPacketSize);
		}

		[Fact]
		public async Task AutoUpdateSwitchesAndASilentSensorIsLost()
		{
			Assert.True(await m_oSensor.ConnectAsync());
			m_oSensor.AddAutoreadRegister("VersionAgain", 1);
			await Task.Delay(300);
			// Adding the register alone does not poll it: Version is read at most twice in 300 ms.
			// Once main-data auto-update is switched on, its reads pass four.
			Assert.False(m_oStandIn.Reads.GetValueOrDefault("Version") > 2);
			m_oSensor.EnableMainDataAutoUpdate(true);
			TestWait.Until(() => m_oStandIn.Reads.GetValueOrDefault("Version") > 4);
			m_oSensor.EnableMainDataAutoUpdate(false);

			m_oStandIn.IsAnswering = false;
			using CancellationTokenSource oCts = new(10000);
			Assert.Equal((false, null), await m_oSensor.GetLockStatus(oCts));
			// The com thread notifies nLost after it has cancelled the pending read.
			TestWait.Until(() => m_oStatuses.Contains(FCOEConnectionEvents.nLost));
		}
	}
}
