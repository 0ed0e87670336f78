/*
 * Tests the BLE layer against a simulated radio: scanning filtered by advertised type and name,
 * adapter state following the radio, connecting only to peripherals with the FRAP service,
 * retrying GATT error 133, FRAP register traffic over an FCOCPortBLE, collection of an undisposed
 * device, and connecting by address. Peripherals created through Add are disposed after each test.
 * Because the radio is shared, Dispose turns it back on after a test that switches it off.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using CalsaLix.Devices;
using CalsaLix.Enums;
using CalsaLix.EventArguments;
using CalsaLix.Interfaces;
using CalsaLix.Managers;
using CalsaLix.Ports;
using LanlaTo;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Stubs.Devices;
using Tests.CalsaLix;

namespace Tests.LanlaTo
{
	/// <summary>
	/// Every class marked with the "BLE" collection runs serially, never alongside another.
	/// </summary>
	[CollectionDefinition("BLE", DisableParallelization = true)]
	public class BleCollection { }

	/// <summary>
	/// The simulated radio is shared, so the BLE tests run alone.
	/// </summary>
	[Collection("BLE")]
	public class BleTests : IDisposable
	{
		/// <summary>
		/// Company id passed to every scan as its filter.
		/// </summary>
		private static readonly byte[] ms_aucCompanyId = [0x0E, 0x07];
		private readonly List<FCOCBleFRAPPeripheral> m_oPeripherals = [];
		/// <summary>
		/// The adapter gets the FRAP service definition and the test advertisement types; the
		/// manager wraps it.
		/// </summary>
		private readonly FCOCBleMobileAdapter m_oAdapter = new([FCOCBleFRAPPeripheral.ServiceDef], CTestAdvertisement.ms_oTypes);
		private readonly FCOCBleManager m_oManager;

		public BleTests()
		{
			m_oManager = new FCOCBleManager(m_oAdapter);
		}

		public void Dispose()
		{
			m_oPeripherals.ForEach(p => p.Dispose());
			// AdapterStateFollowsTheRadio leaves the static radio Off or Unauthorized; this
			// restores it for the next test.
			SimulatedBluetoothLE.Radio.State = BluetoothState.On;
		}

		private FCOCBleFRAPPeripheral Add(ulong ulAddress, string? szName, ushort usType = 0xC1, bool isFrapServiceOffered = true)
		{
			// The advertisement payload is built from usType, so a type outside the scanned types
			// is not reported.
			FCOCBleFRAPPeripheral oPeripheral = new(ulAddress, szName, CTestAdvertisement.Message(usType), isFrapServiceOffered: isFrapServiceOffered);
			m_oPeripherals.Add(oPeripheral);
			return oPeripheral;
		}

		/// <summary>
		/// Scans until the named device is reported.
		/// </summary>
		private FCOIBleDevice Find(string szName)
		{
			using CancellationTokenSource oCts = new();
			// Starts a scan limited to 5000 ms and returns the first reported device with the
			// given name.
			FCOIBleDevice oDevice = TestWait.For<FCOCBleDeviceEventArgs>(h => m_oManager.AdvertisementReceived += h, e => e.BleDevice.Name == szName,
				() => _ = m_oManager.ScanAsync(CTestAdvertisement.ms_oTypes[0], ms_aucCompanyId, 5000, oCts.Token)).BleDevice;
			// Stops the scan once the device is found, then waits for IsScanning to clear so no
			// later scan or connect overlaps it.
			oCts.Cancel();
			TestWait.Until(() => !m_oManager.IsScanning);
			return oDevice;
		}

		[Fact]
		public async Task ScanReportsNamedPeripheralsOfARegisteredType()
		{
			Add(0x01, "Sensor A");
			// An unnamed peripheral and one of another type are both expected to be filtered out.
			Add(0x02, null);
			Add(0x03, "Other type", 0xC7);
			ConcurrentBag<FCOIBleDevice> oReported = [];
			m_oManager.AdvertisementReceived += (_, e) => oReported.Add(e.BleDevice);

			Task oScan = m_oManager.ScanAsync(CTestAdvertisement.ms_oTypes[0], ms_aucCompanyId, 400);
			Assert.True(m_oManager.IsScanning);
			// A 400 ms scan must finish within 3 s and then clear IsScanning.
			Assert.True(await Task.WhenAny(oScan, Task.Delay(3000)) == oScan);
			Assert.False(m_oManager.IsScanning);

			Assert.NotEmpty(oReported);
			Assert.All(oReported, d => Assert.Equal("Sensor A", d.Name));
			FCOCBleMobileDevice oDevice = Assert.IsType<FCOCBleMobileDevice>(oReported.First());
			Assert.Equal(-60, oDevice.RSSI);
			Assert.Equal(0x00C1_0002u, oDevice.BleAdvertisement.TypeModel);
			// The Id is a GUID ending in the peripheral address, e.g. 0xA1B2C3D4E5F6 gives
			// "...-a1b2c3d4e5f6".
			Assert.Equal("00000000-0000-0000-0000-000000000001", oDevice.Id);

			oScan = m_oManager.ScanAsync([.. CTestAdvertisement.ms_oTypes], [ms_aucCompanyId], 60000);
			// The array overload runs for 60 s unless stopped, so StopScanAsync must end it within
			// the 3 s below.
			await m_oManager.StopScanAsync();
			Assert.True(await Task.WhenAny(oScan, Task.Delay(3000)) == oScan);
		}

		[Fact]
		public void AdapterStateFollowsTheRadio()
		{
			FCOCBleStateEventArgs oChange = TestWait.For<FCOCBleStateEventArgs>(h => m_oAdapter.StateChanged += h, _ => true,
				() => SimulatedBluetoothLE.Radio.State = BluetoothState.Off);
			Assert.Equal(FCOEBleState.Off, oChange.State);
			Assert.Equal(FCOEBleState.Off, m_oManager.BLEState);
			SimulatedBluetoothLE.Radio.State = BluetoothState.Unauthorized;
			// After Unauthorized, the adapter's State property is read directly without waiting
			// for the event.
			Assert.Equal(FCOEBleState.UnAuthorized, m_oAdapter.State);
		}

		[Fact]
		public async Task ConnectNeedsTheFrapServiceAndRetriesGattError133()
		{
			Add(0x11, "Plain", isFrapServiceOffered: false);
			FCOIBleDevice oPlain = Find("Plain");
			// A peripheral without the FRAP service is refused and stays disconnected.
			Assert.False(await m_oManager.ConnectToDeviceAsync(oPlain));
			Assert.Equal(FCOEBleDeviceState.Disconnected, oPlain.State);

			FCOCBleFRAPPeripheral oSensor = Add(0x12, "Flaky");
			// The peripheral throws two GATT errors; connecting still succeeds, and the zero
			// counter shows both were used up by retries.
			oSensor.Peripheral.GattErrorsToThrow = 2;
			FCOIBleDevice oFlaky = Find("Flaky");
			Assert.True(await m_oManager.ConnectToDeviceAsync(oFlaky));
			Assert.Equal(0, oSensor.Peripheral.GattErrorsToThrow);
			Assert.True(await m_oManager.DisconnectFromDeviceAsync(oFlaky));
		}

		[Fact]
		public async Task FrapRunsOverBleUntilTheDeviceDisconnects()
		{
			FCOCBleFRAPPeripheral oSensor = Add(0x21, "Sensor");
			ulong ulValue = 7;
			oSensor.Client.AddRegister("Block", 0x30, 16, FCOERegisterAccessType.R, FCOERegisterDataType.ARRAY, new byte[16]);
			// Reads return ulValue, and the handler below stores each written value there, so a
			// read-back shows what the master wrote.
			oSensor.Client.AddRegister("Value", 0x31, 4, FCOERegisterAccessType.RW, FCOERegisterDataType.UINT, 0UL, () => ulValue);
			oSensor.Client.RegisterUpdatedEvent += (_, e) => { if (e.RegisterName == "Value") ulValue = (ulong)e.Value; };
			FCOIBleDevice oDevice = Find("Sensor");
			Assert.True(await m_oManager.ConnectToDeviceAsync(oDevice));

			using FCOCPortBLE oPort = new(oDevice) { PutDataTimeout = 500 };
			Assert.Equal(FCOEPortState.Open, oPort.State);
			using FCOCRAPDevice oMaster = new(20, 128, oPort, 1, 85, 0, false, 50);
			oMaster.AddRegister("Block", 0x30, 16, FCOERegisterAccessType.R, FCOERegisterDataType.ARRAY, false);
			oMaster.AddRegister("Value", 0x31, 4, FCOERegisterAccessType.RW, FCOERegisterDataType.UINT, true);
			oMaster.SetValue("Value", 42UL);
			// The value reaches the sensor and the next read returns 42.
			TestWait.Until(() => oMaster.GetLastValueRead("Value") is 42UL);
			// The answer with 16 bytes of data takes two notifications.
			FCOCDataDevEventArgs oBlock = TestWait.For<FCOCDataDevEventArgs>(h => oMaster.DataDevEvtOccured += h, e => e.RegisterName == "Block",
				() => oMaster.GetValue("Block", true));
			Assert.Equal(new byte[16], oBlock.Data);

			// One RSSI request is counted once by the peripheral.
			Assert.True(await m_oManager.UpdateRssi(oDevice));
			Assert.Equal(1, oSensor.Peripheral.RssiUpdates);

			// Disconnecting makes the master report Lost; .Result blocks inside the trigger action
			// until the disconnect finishes.
			TestWait.For<FCOCComDevEventArgs>(h => oMaster.ComDevEvtOccured += h, e => e.ComState == FCOEComState.Lost,
				() => Assert.True(m_oManager.DisconnectFromDeviceAsync(oDevice).Result));
			// The port closes together with the link.
			Assert.Equal(FCOEPortState.Closed, oPort.State);
		}

		/// <summary>
		/// A device made as the adapter makes one for an advertisement, then dropped without Dispose.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static WeakReference Dropped() =>
			new(new FCOCBleMobileDevice(new SimulatedPeripheral(0x31, "Dropped", -60, null), "Dropped", ms_aucCompanyId, null!, FCOCBleFRAPPeripheral.ServiceDef));

		[Fact]
		public void ADroppedDeviceIsCollected()
		{
			WeakReference oDevice = Dropped();
			TestWait.Until(() =>
			{
				// Collects and finalizes repeatedly until the device dies; it only can because
				// NoInlining keeps it out of this method's frame.
				GC.Collect();
				GC.WaitForPendingFinalizers();
				return !oDevice.IsAlive;
			});
		}

		[Fact]
		public async Task AKnownDeviceIsReachedByItsAddress()
		{
			FCOCBleFRAPPeripheral oSensor = Add(0xA1B2C3D4E5F6, "Known");
			// Connects by 48-bit address without scanning first.
			FCOIBleDevice oDevice = await m_oAdapter.ConnectToDeviceAsync(0xA1B2C3D4E5F6, CancellationToken.None);
			Assert.Equal("00000000-0000-0000-0000-a1b2c3d4e5f6", oDevice.Id);
			Assert.Equal(FCOEBleDeviceState.Connected, oDevice.State);
			Assert.True(await oDevice.WriteRxAsync([1, 2, 3]));
			await m_oAdapter.DisconnectFromDeviceAsync(oDevice);
		}
	}
}
