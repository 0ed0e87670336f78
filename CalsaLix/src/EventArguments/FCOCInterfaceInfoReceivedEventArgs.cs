using CalsaLix.Types;

namespace CalsaLix.EventArguments
{
	/// <summary>
	/// Carries the interfaces reported by a device after a get interface info request.
	/// </summary>
	public class FCOCInterfaceInfoReceivedEventArgs : EventArgs
	{
		public FCOCInterfaceInfo[] InterfacesInfo { get; }

		public object? CallbackParameter { get; }

		public FCOCInterfaceInfoReceivedEventArgs(FCOCInterfaceInfo[] aoInterfacesInfo, object? oCallbackParameter)
		{
			InterfacesInfo = aoInterfacesInfo;
			CallbackParameter = oCallbackParameter;
		}
	}
}
