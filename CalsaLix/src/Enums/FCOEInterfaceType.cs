namespace CalsaLix.Enums
{
	/// <summary>
	/// The type of the interfaces, can be RS-485 communication bus, IP communication bus or I²C bus
	/// </summary>
	public enum FCOEInterfaceType
	{
		/// <summary>
		/// no interface
		/// </summary>
		NONE,
		/// <summary>
		/// for I²C interfaces.
		/// </summary>
		I2C,
		/// <summary>
		/// for IP interfaces.
		/// </summary>
		IP,
		/// <summary>
		/// for RS 485 interfaces.
		/// </summary>
		RS485,
		/// <summary>
		/// for BLE interfaces.
		/// </summary>
		BLE,
		/// <summary>
		/// for CAN interfaces.
		/// </summary>
		CAN,
		/// <summary>
		/// for unknown interface type
		/// </summary>
		UNKNOWN
	}// enum
}
