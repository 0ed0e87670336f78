// Stand-in for the phone's BLE radio: a simulated radio in which a test or the example puts peripherals in range. A
// peripheral advertises its name and manufacturer data, offers one service with an Rx characteristic whose writes reach
// RxWritten and a Tx characteristic whose notifications Notify sends, and changes state on connect and disconnect.
using System.Collections.Concurrent;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;

namespace Plugin.BLE
{
	public static class CrossBluetoothLE
	{
		public static IBluetoothLE Current { get; } = new SimulatedBluetoothLE();
	}

	public class SimulatedBluetoothLE : IBluetoothLE
	{
		private BluetoothState m_eState = BluetoothState.On;

		public event EventHandler<BluetoothStateChangedArgs>? StateChanged;

		public static SimulatedBluetoothLE Radio => (SimulatedBluetoothLE)CrossBluetoothLE.Current;

		public BluetoothState State
		{
			get => m_eState;
			set
			{
				BluetoothState eOld = m_eState;
				m_eState = value;
				if (eOld != value) StateChanged?.Invoke(this, new BluetoothStateChangedArgs(eOld, value));
			}
		}

		public bool IsAvailable => State != BluetoothState.Unavailable;

		public IAdapter Adapter { get; } = new SimulatedAdapter();

		/// <summary>
		/// The peripherals the radio can hear.
		/// </summary>
		public ConcurrentDictionary<Guid, SimulatedPeripheral> Peripherals { get; } = new();

		public SimulatedPeripheral Add(SimulatedPeripheral oPeripheral)
		{
			Peripherals[oPeripheral.Id] = oPeripheral;
			return oPeripheral;
		}

		public void Remove(SimulatedPeripheral oPeripheral) => Peripherals.TryRemove(oPeripheral.Id, out _);
	}

	public class SimulatedAdapter : IAdapter
	{
		private CancellationTokenSource m_oStopScan = new();

		public event EventHandler<DeviceEventArgs>? DeviceAdvertised;

		public bool IsScanning { get; private set; }

		public int ScanTimeout { get; set; } = 10000;

		public ScanMode ScanMode { get; set; }

		/// <summary>
		/// Each peripheral in range advertises every 100 ms until the scan times out, is cancelled or stopped.
		/// </summary>
		public async Task StartScanningForDevicesAsync(ScanFilterOptions? scanFilterOptions = null, Func<IDevice, bool>? deviceFilter = null,
			bool allowDuplicatesKey = false, CancellationToken cancellationToken = default)
		{
			m_oStopScan = new CancellationTokenSource();
			using CancellationTokenSource oScan = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, m_oStopScan.Token);
			oScan.CancelAfter(ScanTimeout);
			HashSet<Guid> oSeen = [];
			IsScanning = true;
			try
			{
				while (!oScan.IsCancellationRequested)
				{
					foreach (SimulatedPeripheral oPeripheral in SimulatedBluetoothLE.Radio.Peripherals.Values)
					{
						if (!oPeripheral.IsInRange || (!allowDuplicatesKey && !oSeen.Add(oPeripheral.Id))) continue;
						if (scanFilterOptions?.ManufacturerDataFilters is { } aoFilters && !aoFilters.Any(oFilter => oPeripheral.HasCompanyId(oFilter.CompanyId))) continue;
						if (deviceFilter != null && !deviceFilter(oPeripheral)) continue;
						DeviceAdvertised?.Invoke(this, new DeviceEventArgs { Device = oPeripheral });
					}
					await Task.Delay(100, oScan.Token);
				}
			}
			catch (OperationCanceledException) { }
			finally
			{
				IsScanning = false;
			}
		}

		public Task StopScanningForDevicesAsync()
		{
			m_oStopScan.Cancel();
			return Task.CompletedTask;
		}

		public async Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default)
		{
			await ((SimulatedPeripheral)device).ConnectAsync(cancellationToken);
		}

		public async Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default)
		{
			if (!SimulatedBluetoothLE.Radio.Peripherals.TryGetValue(deviceGuid, out SimulatedPeripheral? oPeripheral))
			{
				throw new DeviceConnectionException(deviceGuid, null, $"No known device {deviceGuid}.");
			}
			await oPeripheral.ConnectAsync(cancellationToken);
			return oPeripheral;
		}

		public async Task DisconnectDeviceAsync(IDevice device)
		{
			await ((SimulatedPeripheral)device).DisconnectAsync();
		}
	}

	public class SimulatedPeripheral : IDevice
	{
		private readonly Guid? m_oServiceId;
		private readonly SimulatedCharacteristic m_oRx, m_oTx;

		/// <param name="ulAddress">Bluetooth address: the last six bytes of the device ID.</param>
		/// <param name="aucManufacturerData">Company ID (little endian) then the data; null for none.</param>
		/// <param name="oServiceId">The service with the Rx and Tx characteristics; null for none.</param>
		public SimulatedPeripheral(ulong ulAddress, string? szName, int nRssi, byte[]? aucManufacturerData,
			Guid? oServiceId = null, Guid oRxId = default, Guid oTxId = default)
		{
			Id = Guid.Parse($"00000000-0000-0000-0000-{ulAddress:x12}");
			Name = szName;
			Rssi = nRssi;
			List<AdvertisementRecord> oRecords = [];
			if (szName != null) oRecords.Add(new AdvertisementRecord(AdvertisementRecordType.CompleteLocalName, System.Text.Encoding.UTF8.GetBytes(szName)));
			if (aucManufacturerData != null) oRecords.Add(new AdvertisementRecord(AdvertisementRecordType.ManufacturerSpecificData, aucManufacturerData));
			AdvertisementRecords = oRecords;
			m_oServiceId = oServiceId;
			m_oRx = new SimulatedCharacteristic(this, oRxId);
			m_oTx = new SimulatedCharacteristic(this, oTxId);
		}

		/// <summary>
		/// What is written to the Rx characteristic.
		/// </summary>
		public event Action<byte[]>? RxWritten;

		public Guid Id { get; }
		public string? Name { get; }
		public int Rssi { get; set; }
		public DeviceState State { get; private set; } = DeviceState.Disconnected;
		public IReadOnlyList<AdvertisementRecord> AdvertisementRecords { get; }

		/// <summary>
		/// Out of range, it neither advertises nor connects.
		/// </summary>
		public bool IsInRange { get; set; } = true;

		/// <summary>
		/// How many of the next connections fail with GATT error 133.
		/// </summary>
		public int GattErrorsToThrow { get; set; }

		public int RssiUpdates { get; private set; }

		public Task<IService?> GetServiceAsync(Guid id, CancellationToken cancellationToken = default) =>
			Task.FromResult<IService?>(State == DeviceState.Connected && id == m_oServiceId ? new SimulatedService(m_oRx, m_oTx) : null);

		public Task<bool> UpdateRssiAsync()
		{
			RssiUpdates++;
			return Task.FromResult(State == DeviceState.Connected);
		}

		/// <summary>
		/// Sends a Tx notification, if the central asked for them.
		/// </summary>
		public void Notify(byte[] aucData)
		{
			if (State == DeviceState.Connected) m_oTx.Update(aucData);
		}

		public void Dispose()
		{
		}

		internal bool HasCompanyId(int nCompanyId) =>
			AdvertisementRecords.Any(r => r.Type == AdvertisementRecordType.ManufacturerSpecificData && r.Data.Length >= 2 && (r.Data[0] | (r.Data[1] << 8)) == nCompanyId);

		internal async Task ConnectAsync(CancellationToken oCt)
		{
			if (!IsInRange) throw new DeviceConnectionException(Id, Name, "Device is out of range.");
			if (GattErrorsToThrow > 0)
			{
				GattErrorsToThrow--;
				throw new DeviceConnectionException(Id, Name, "GattCallback error: 133");
			}
			State = DeviceState.Connecting;
			await Task.Delay(20, oCt);
			State = DeviceState.Connected;
		}

		/// <summary>
		/// The link goes down a moment after the request, as a radio reports it.
		/// </summary>
		internal async Task DisconnectAsync()
		{
			await Task.Delay(20);
			State = DeviceState.Disconnected;
			m_oTx.IsNotifying = false;
		}

		internal int Write(byte[] aucData)
		{
			if (State != DeviceState.Connected) return 1;
			RxWritten?.Invoke(aucData);
			return 0;
		}
	}

	internal class SimulatedService(SimulatedCharacteristic oRx, SimulatedCharacteristic oTx) : IService
	{
		public Task<ICharacteristic?> GetCharacteristicAsync(Guid id) =>
			Task.FromResult<ICharacteristic?>(id == oRx.Id ? oRx : id == oTx.Id ? oTx : null);
	}

	internal class SimulatedCharacteristic(SimulatedPeripheral oPeripheral, Guid oId) : ICharacteristic
	{
		public event EventHandler<CharacteristicUpdatedEventArgs>? ValueUpdated;

		public Guid Id => oId;
		public byte[] Value { get; private set; } = [];
		public CharacteristicWriteType WriteType { get; set; }
		internal bool IsNotifying { get; set; }

		public Task<int> WriteAsync(byte[] data, CancellationToken cancellationToken = default) => Task.FromResult(oPeripheral.Write(data));

		public Task StartUpdatesAsync(CancellationToken cancellationToken = default)
		{
			IsNotifying = true;
			return Task.CompletedTask;
		}

		public Task StopUpdatesAsync(CancellationToken cancellationToken = default)
		{
			IsNotifying = false;
			return Task.CompletedTask;
		}

		internal void Update(byte[] aucData)
		{
			if (!IsNotifying) return;
			Value = aucData;
			ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs(this));
		}
	}
}
