using CalsaLix.Enums;

namespace CalsaLix.EventArguments
{
	/// <summary>
	/// Carries the new state of the Bluetooth radio.
	/// </summary>
	public class FCOCBleStateEventArgs : EventArgs
	{
		public FCOEBleState State { get; }

		public FCOCBleStateEventArgs(FCOEBleState eState)
		{
			State = eState;
		}
	}
}
