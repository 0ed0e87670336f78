namespace CalsaLix.EventArguments
{
	/// <summary>
	/// Tells that an autoread register has been queued for reading.
	/// </summary>
	public class FCOCAutoreadRegAddedToQueueEventArgs : EventArgs
	{
		public string RegisterName { get; }

		public object? CallbackParameter { get; }

		public FCOCAutoreadRegAddedToQueueEventArgs(string szRegisterName, object? oCallbackParameter)
		{
			RegisterName = szRegisterName;
			CallbackParameter = oCallbackParameter;
		}
	}
}
