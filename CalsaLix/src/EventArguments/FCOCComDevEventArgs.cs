using CalsaLix.Enums;

namespace CalsaLix.EventArguments
{
	/// <summary>
	/// Carries the new communication state of a device.
	/// </summary>
	public class FCOCComDevEventArgs : EventArgs
	{
		public FCOEComState ComState { get; }

		public FCOCComDevEventArgs(FCOEComState eComState)
		{
			ComState = eComState;
		}
	}
}
