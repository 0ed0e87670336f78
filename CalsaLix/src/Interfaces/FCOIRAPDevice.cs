namespace CalsaLix.Interfaces
{
	/// <summary>
	/// Interface that defines a device speaking the FRAP register protocol.
	/// </summary>
	public interface FCOIRAPDevice: FCOIDevice
	{
		/// <summary>
		/// Largest frame exchanged with the device, in bytes.
		/// </summary>
		int MaxPacketSize { get; set; }
	}
}
