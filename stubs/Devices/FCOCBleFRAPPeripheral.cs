// Stand-in for a device's BLE side: a simulated peripheral in range of the simulated radio, whose FRAP slave
// (FCOCFRAPClient) reads what the central writes to the Rx characteristic and answers through Tx notifications of at
// most 20 bytes each, as a real link splits them.
using CalsaLix.Clients;
using CalsaLix.Enums;
using CalsaLix.Types;
using Plugin.BLE;
using Plugin.BLE.Abstractions;

namespace Stubs.Devices
{
	public class FCOCBleFRAPPeripheral : IDisposable
	{
		public static readonly Guid SERVICE = new("6e400001-b5a3-f393-e0a9-e50e24dcca9e");
		public static readonly Guid RX = new("6e400002-b5a3-f393-e0a9-e50e24dcca9e");
		public static readonly Guid TX = new("6e400003-b5a3-f393-e0a9-e50e24dcca9e");

		/// <summary>
		/// The FRAP service of the stand-in peripherals, as the BLE adapter is given it.
		/// </summary>
		public static FCOCBleFRAPServiceDef ServiceDef { get; } = new(SERVICE, RX, TX);

		/// <param name="isFrapServiceOffered">False for a peripheral without the FRAP service.</param>
		public FCOCBleFRAPPeripheral(ulong ulAddress, string? szName, byte[]? aucManufacturerData, int nFrapAddress = 85, bool isFrapServiceOffered = true)
		{
			Peripheral = new SimulatedPeripheral(ulAddress, szName, -60, aucManufacturerData, isFrapServiceOffered ? SERVICE : null, RX, TX);
			Port = new FCOCBlePeripheralPort(Peripheral);
			Client = new FCOCFRAPClient(64, 512, Port, nFrapAddress);
			SimulatedBluetoothLE.Radio.Add(Peripheral);
		}

		public SimulatedPeripheral Peripheral { get; }

		public FCOCBlePeripheralPort Port { get; }

		public FCOCFRAPClient Client { get; }

		public virtual void Dispose()
		{
			Client.Dispose();
			SimulatedBluetoothLE.Radio.Remove(Peripheral);
			GC.SuppressFinalize(this);
		}
	}

	/// <summary>
	/// The port of the FRAP slave behind a simulated peripheral.
	/// </summary>
	public sealed class FCOCBlePeripheralPort : FCOCBufferedPort
	{
		private const int NOTIFICATIONSIZE = 20;
		private readonly SimulatedPeripheral m_oPeripheral;

		public FCOCBlePeripheralPort(SimulatedPeripheral oPeripheral)
		{
			m_oPeripheral = oPeripheral;
			m_oPeripheral.RxWritten += Receive;
		}

		/// <summary>
		/// A muted port sends nothing: the device no longer answers.
		/// </summary>
		public bool IsMuted { get; set; }

		public override FCOEPortState State
		{
			get => m_oPeripheral.State == DeviceState.Connected ? FCOEPortState.Open : FCOEPortState.Closed;
			set { }
		}

		public override bool PutData(byte[] aucBuffer, int nOffset, int nLength)
		{
			if (IsMuted) return false;
			for (int i = nOffset; i < nOffset + nLength; i += NOTIFICATIONSIZE)
			{
				m_oPeripheral.Notify(aucBuffer[i..Math.Min(i + NOTIFICATIONSIZE, nOffset + nLength)]);
			}
			return true;
		}
	}
}
