using CalsaLix.Interfaces;

namespace CalsaLix.EventArguments
{
	/// <summary>
	/// Carries a Bluetooth device that advertised.
	/// </summary>
	public class FCOCBleDeviceEventArgs : EventArgs
	{
		public FCOIBleDevice BleDevice { get; }

		public FCOCBleDeviceEventArgs(FCOIBleDevice oBleDevice)
		{
			BleDevice = oBleDevice;
		}
	}
}
