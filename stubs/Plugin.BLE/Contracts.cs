// Stand-in for the phone's BLE radio library (Plugin.BLE), which needs a phone: only the types and members the BLE adapter
// calls, written from those calls. The radio itself is simulated in Simulation.cs.
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE.Abstractions.Contracts
{
	public enum BluetoothState
	{
		Unknown,
		Unavailable,
		Unauthorized,
		TurningOn,
		On,
		TurningOff,
		Off
	}

	public enum ScanMode
	{
		Passive,
		LowPower,
		Balanced,
		LowLatency
	}

	public interface IBluetoothLE
	{
		event EventHandler<BluetoothStateChangedArgs> StateChanged;
		BluetoothState State { get; }
		bool IsAvailable { get; }
		IAdapter Adapter { get; }
	}

	public interface IAdapter
	{
		event EventHandler<DeviceEventArgs> DeviceAdvertised;
		bool IsScanning { get; }
		int ScanTimeout { get; set; }
		ScanMode ScanMode { get; set; }
		Task StartScanningForDevicesAsync(ScanFilterOptions? scanFilterOptions = null, Func<IDevice, bool>? deviceFilter = null,
			bool allowDuplicatesKey = false, CancellationToken cancellationToken = default);
		Task StopScanningForDevicesAsync();
		Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default);
		Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default);
		Task DisconnectDeviceAsync(IDevice device);
	}

	public interface IDevice : IDisposable
	{
		Guid Id { get; }
		string? Name { get; }
		int Rssi { get; }
		DeviceState State { get; }
		IReadOnlyList<AdvertisementRecord> AdvertisementRecords { get; }
		Task<IService?> GetServiceAsync(Guid id, CancellationToken cancellationToken = default);
		Task<bool> UpdateRssiAsync();
	}

	public interface IService
	{
		Task<ICharacteristic?> GetCharacteristicAsync(Guid id);
	}

	public interface ICharacteristic
	{
		event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
		byte[] Value { get; }
		CharacteristicWriteType WriteType { get; set; }
		Task<int> WriteAsync(byte[] data, CancellationToken cancellationToken = default);
		Task StartUpdatesAsync(CancellationToken cancellationToken = default);
		Task StopUpdatesAsync(CancellationToken cancellationToken = default);
	}
}
