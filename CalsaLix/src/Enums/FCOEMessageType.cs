namespace CalsaLix.Enums
{
	/// <summary>
	/// Members have no explicit values, so their numbers follow declaration order; moving a member
	/// changes its number.
	/// </summary>
	public enum FCOEMessageType
	{
		/// <summary>
		/// The message is a comment.
		/// </summary>
		Comment,
		/// <summary>
		/// The message is a writing request.
		/// </summary>
		Write,
		/// <summary>
		/// The message is a reading request.
		/// </summary>
		Read,
		/// <summary>
		/// The message is a magic word message.
		/// </summary>
		WaitingReboot,
		/// <summary>
		/// The message is an error message.
		/// </summary>
		Error,
		/// <summary>
		/// The message is a progress message.
		/// </summary>
		Progress
	}// enum
}
