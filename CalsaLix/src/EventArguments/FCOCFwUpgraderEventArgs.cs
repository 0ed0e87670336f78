using CalsaLix.Enums;

namespace CalsaLix.EventArguments
{
	/// <summary>
	/// Carries a message and the progress of a firmware upgrade.
	/// </summary>
	public class FCOCFwUpgraderEventArgs : EventArgs
	{
		public FCOEMessageType MessageType { get; }

		public string Message { get; }

		public double Percent { get; }

		public int TimeCount { get; }

		public int Timeout { get; }

		public FCOCFwUpgraderEventArgs(FCOEMessageType eType, string szMessage, double dPercent, int nTimeCount, int nTimeout)
		{
			MessageType = eType;
			Message = szMessage;
			Percent = dPercent;
			TimeCount = nTimeCount;
			Timeout = nTimeout;
		}
	}
}
