namespace CalsaLix.EventArguments
{
	/// <summary>
	/// Carries the bytes a Bluetooth device notified on its Tx characteristic.
	/// </summary>
	public class FCOCBleDeviceTxEventArgs : EventArgs
	{
		public byte[] Data { get; }

		public FCOCBleDeviceTxEventArgs(byte[] aucData)
		{
			Data = aucData;
		}
	}
}
