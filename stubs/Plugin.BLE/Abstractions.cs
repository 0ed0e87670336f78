// Stand-in for the phone's BLE radio library: the value types the BLE adapter uses (see Contracts.cs).
using Plugin.BLE.Abstractions.Contracts;

namespace Plugin.BLE.Abstractions
{
	public enum DeviceState
	{
		Disconnected,
		Connecting,
		Connected,
		Limited
	}

	public enum CharacteristicWriteType
	{
		Default,
		WithResponse,
		WithoutResponse
	}

	/// <summary>
	/// Plugin.BLE defines many more record types, such as flags and service UUID lists, but this
	/// stub has only these three, whose values are the Bluetooth advertising data type codes of the
	/// same names.
	/// </summary>
	public enum AdvertisementRecordType
	{
		ShortLocalName = 0x08,
		CompleteLocalName = 0x09,
		ManufacturerSpecificData = 0xFF
	}

	public class AdvertisementRecord
	{
		public AdvertisementRecord(AdvertisementRecordType type, byte[] data)
		{
			Type = type;
			Data = data;
		}

		public AdvertisementRecordType Type { get; }
		public byte[] Data { get; }
	}

	public struct ConnectParameters
	{
		public ConnectParameters(bool autoConnect = false, bool forceBleTransport = false)
		{
			AutoConnect = autoConnect;
			ForceBleTransport = forceBleTransport;
		}

		public bool AutoConnect { get; }
		public bool ForceBleTransport { get; }
	}

	/// <summary>
	/// Keeps the advertisements whose manufacturer data starts with this company ID (little endian).
	/// </summary>
	public class ManufacturerDataFilter
	{
		public ManufacturerDataFilter(int companyId)
		{
			CompanyId = companyId;
		}

		public int CompanyId { get; }
	}

	public class ScanFilterOptions
	{
		public ManufacturerDataFilter[]? ManufacturerDataFilters { get; set; }
	}
}

namespace Plugin.BLE.Abstractions.EventArgs
{
	public class DeviceEventArgs : System.EventArgs
	{
		public IDevice Device = null!;
	}

	public class BluetoothStateChangedArgs : System.EventArgs
	{
		public BluetoothStateChangedArgs(BluetoothState oldState, BluetoothState newState)
		{
			OldState = oldState;
			NewState = newState;
		}

		public BluetoothState OldState { get; }
		public BluetoothState NewState { get; }
	}

	public class CharacteristicUpdatedEventArgs : System.EventArgs
	{
		public CharacteristicUpdatedEventArgs(ICharacteristic characteristic)
		{
			Characteristic = characteristic;
		}

		public ICharacteristic Characteristic { get; }
	}
}

namespace Plugin.BLE.Abstractions.Exceptions
{
	public class DeviceConnectionException : Exception
	{
		public DeviceConnectionException(Guid deviceId, string? deviceName, string message) : base(message)
		{
			DeviceId = deviceId;
			DeviceName = deviceName;
		}

		public Guid DeviceId { get; }
		public string? DeviceName { get; }
	}
}
