namespace CalsaLix.Enums
{
	/// <summary>
	/// Device event about data
	/// </summary>
	public enum FCOEDataState
	{
		/// <summary>
		/// New data coming.
		/// </summary>
		ValidDataEvent,
		/// <summary>
		/// Register access denied.
		/// </summary>
		InvalidRegAccess
	}
}
