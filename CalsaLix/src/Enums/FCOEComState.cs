namespace CalsaLix.Enums
{
	/// <summary>
	/// The com state for one interface of the device
	/// </summary>
	public enum FCOEComState
	{
		/// <summary>
		/// Connecting process is running.
		/// </summary>
		Connecting,
		/// <summary>
		/// Device is connected.
		/// </summary>
		Connected,
		/// <summary>
		/// Connecting process failed.
		/// </summary>
		Failed,
		/// <summary>
		/// Communication failed and connection has been lost.
		/// </summary>
		Lost,
		/// <summary>
		/// Device has been disconnected.
		/// </summary>
		Disconnected,
		/// <summary>
		/// There is a CRC error
		/// </summary>
		ChecksumError,
		/// <summary>
		/// The frame ID is not the one expected
		/// </summary>
		FrameIDError,
		/// <summary>
		/// The frame size gathered is greated than the expected one
		/// </summary>
		FrameSizeError,
		/// <summary>
		/// Some register are not handled
		/// </summary>
		FrameDataError,
		/// <summary>
		/// Connection timeout
		/// </summary>
		Timeout,
		/// <summary>
		/// The device answer time is too short
		/// </summary>
		PeriodTooShort,
		/// <summary>
		/// The answer is fragmented
		/// </summary>
		Fragmented,
		/// <summary>
		/// An unknow error occurs
		/// </summary>
		UnknownError
	}// enum
}
