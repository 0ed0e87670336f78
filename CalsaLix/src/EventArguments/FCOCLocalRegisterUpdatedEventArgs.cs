namespace CalsaLix.EventArguments
{
	/// <summary>
	/// Tells that the master wrote a register of the local (slave) map.
	/// </summary>
	public class FCOCLocalRegisterUpdatedEventArgs : EventArgs
	{
		public string RegisterName { get; }

		public object Value { get; }

		public FCOCLocalRegisterUpdatedEventArgs(string szRegisterName, object oValue)
		{
			RegisterName = szRegisterName;
			Value = oValue;
		}
	}
}
