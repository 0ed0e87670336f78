namespace CalsaLix.Enums
{
	/// <summary>
	/// State of the port
	/// </summary>
	public enum FCOEPortState
	{
		/// <summary>
		/// Port is opened.
		/// </summary>
		Open,
		/// <summary>
		/// Port is opening.
		/// </summary>
		Opening,
		/// <summary>
		/// Port is closed.
		/// </summary>
		Closed,
		/// <summary>
		/// Port is closing.
		/// </summary>
		Closing,
		/// <summary>
		/// Port state unknown.
		/// </summary>
		Unknown
	}// enum
}
