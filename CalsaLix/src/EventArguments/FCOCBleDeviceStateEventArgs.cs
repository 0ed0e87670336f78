using CalsaLix.Enums;

namespace CalsaLix.EventArguments
{
	/// <summary>
	/// Carries the new state of a Bluetooth device.
	/// </summary>
	public class FCOCBleDeviceStateEventArgs : EventArgs
	{
		public FCOEBleDeviceState State { get; }

		public FCOCBleDeviceStateEventArgs(FCOEBleDeviceState eState)
		{
			State = eState;
		}
	}
}
