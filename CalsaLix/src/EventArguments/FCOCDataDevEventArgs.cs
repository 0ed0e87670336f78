using CalsaLix.Enums;

namespace CalsaLix.EventArguments
{
	/// <summary>
	/// Carries a register value read, written or refused by a device.
	/// </summary>
	public class FCOCDataDevEventArgs : EventArgs
	{
		public string RegisterName { get; }

		public object? Data { get; }

		public FCOEDataState DataState { get; }

		public object? CallbackParameter { get; }

		public FCOCDataDevEventArgs(string szRegisterName, object? oData, FCOEDataState eState, object? oCallbackParameter)
		{
			RegisterName = szRegisterName;
			Data = oData;
			DataState = eState;
			CallbackParameter = oCallbackParameter;
		}
	}
}
