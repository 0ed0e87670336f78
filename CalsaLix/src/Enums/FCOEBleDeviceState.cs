namespace CalsaLix.Enums
{
	/// <summary>
	/// Specifies the current state of the Bluetooth device.
	/// </summary>
	public enum FCOEBleDeviceState
	{
        /// <summary>
        /// Unknown is the first member and so the zero value; an uninitialised state reads as
        /// Unknown.
        /// </summary>
        Unknown,
		Connected,
		Connecting,
		Disconnected,
		Limited
    }
}
