using CalsaLix.Devices;
using CalsaLix.EventArguments;
using CalsaLix.Enums;
using System;
using CalsaLix.Types;

namespace CalsaLix.Interfaces
{
	/// <summary>
	/// This contract covers the register map, sub devices, autoread, buffer sizes and the link to
	/// the port. It is disposable, and Delete is obsolete in favour of Dispose. Writes are
	/// mandatory by default and reads are not. So a bare SetValue overrides an ongoing request,
	/// while a bare GetValue leaves it in place.
	/// </summary>
	public interface FCOIDevice: IDisposable
	{
		/// <summary>
		/// Event raised when autoread registers are added to the reading queue.
		/// </summary>
		event System.EventHandler<FCOCAutoreadRegAddedToQueueEventArgs> AutoreadRegAddedToQueue;
		/// <summary>
		/// Event raised when device connection has changed.
		/// </summary>
		event System.EventHandler<FCOCComDevEventArgs> ComDevEvtOccured;
		/// <summary>
		/// Event used for new data available event.
		/// </summary>
		event System.EventHandler<FCOCDataDevEventArgs> DataDevEvtOccured;
		/// <summary>
		/// Event used by the device only after the get interface info process start responding. But it IS NULL by default.
		/// Do not forget to subscribe in order to receive information about the HW interfaces of the device.
		/// </summary>
		event System.EventHandler<FCOCInterfaceInfoReceivedEventArgs> InterfaceInfoReceived;

		/// <summary>
		/// This is read-only. Connection changes are announced through ComDevEvtOccured, so
		/// subscribers need not poll this value. Besides connection states it can also hold frame
		/// errors such as ChecksumError, FrameIDError or Timeout.
		/// </summary>
		FCOEComState ComState { get; }
		/// <summary>
		/// Interface discovery is started by AskGetInterfaceInfo. Its results are reported through
		/// InterfaceInfoReceived, which has no subscriber by default, so nothing arrives unless one
		/// is attached. While discovery is still in progress, GetThisInterfaceInfo returns -1
		/// instead of an index.
		/// </summary>
		FCOCInterfaceInfo[] InterfacesInfo { get; }
		bool IsLegacyGetInfoAllowed { get; set; }

		/// <summary>
		/// Add a register to the map of the device.
		/// </summary>
		/// <param name="szRegisterName">Name of the register to set.</param>
		/// <param name="nRegisterAddress">Address of the register within the device map.</param>
		/// <param name="nRegisterSize">Register size in bytes.</param>
		/// <param name="eRegisterAccessType">Access type (read-only, write-only, read or write) of the register.</param>
		/// <param name="eDataType">Data type (int, uint or bin) of the register.</param>
		/// <param name="isAutoReadEnabled">State of the autoread.</param>
		/// <param name="oGeneralCallbackParameter">Callback to set as attribute of each read requests of this register.</param>
		void AddRegister(string szRegisterName, int nRegisterAddress, int nRegisterSize, FCOERegisterAccessType eRegisterAccessType,
			FCOERegisterDataType eDataType, bool isAutoReadEnabled, object oGeneralCallbackParameter = null, string szAutoReadPreWriteRegisterName = null);
		/// <summary>
		/// Add a sub device to this device
		/// </summary>
		/// <param name="szSubDevName">name of the sub device</param>
		/// <param name="nAddress">Address of the device on the bus</param>
		/// <param name="nNumberOfRegisters">number of registers</param>
		/// <param name="nInterface">Interface Used by the device</param>
		/// <returns>The subdevice</returns>
		FCOCDevice AddSubDevice(string szSubDevName, int nAddress, int nNumberOfRegisters, int nInterface);
		/// <summary>
		/// Send a request in order to discover what are the interfaces of the device.
		/// </summary>
		/// <param name="isCreateRegisters">If true, gets interface discovery frames implemented by the device.</param>
		/// <param name="oAsker">Item that initiate the info request (usefull in case of intern and extern requests)</param>
		bool AskGetInterfaceInfo(bool isCreateRegisters = false, object oAsker = null);
		/// <summary>
		/// Call this method to call the Call register or to restart the device
		/// </summary>
		/// <param name="szRegisterName">Name of the register to call</param>
		void Call(string szRegisterName);
		/// <summary>
		/// The attribute carries a message only, so existing callers still compile and get a
		/// warning rather than an error. New code should call Dispose.
		/// </summary>
		[Obsolete("Do not use this method anymore. Use Dispose method instead.")]
		void Delete();
		/// <summary>
		/// Gets the state of the autoread.
		/// </summary>
		/// <returns>State of the autoread.</returns>
		bool GetAutoreadSupended();
		/// <summary>
		/// Get the max buffer size of FCT frames.
		/// </summary>
		/// <returns>The buffer size.</returns>
		int GetBufferSize();
		/// <summary>
		/// Get the communication port used by the device
		/// </summary>
		/// <returns>The communication port</returns>
		FCOIPort GetCommunicationPort();
		/// <summary>
		/// Get interface used by the device
		/// </summary>
		/// <returns>Interface number</returns>
		int GetInterface();
		/// <summary>
		/// Gets the last known value of the specified register.
		/// </summary>
		/// <param name="szRegisterName">Name of the register of interest.</param>
		/// <returns>Last known register value.</returns>
		object GetLastValueRead(string szRegisterName);
		/// <summary>
		/// Gets the last known value of the specified register.
		/// </summary>
		/// <param name="szRegisterName">Name of the register of interest.</param>
		/// <returns>Last known register value.</returns>
		object GetLastValueWritten(string szRegisterName);
		/// <summary>
		/// Method that gets the address of a register.
		/// </summary>
		/// <param name="szRegisterName">Name of the register of interest.</param>
		/// <param name="nRegisterAddress">The register address.</param>
		/// <returns>True if register exists, false otherwise.</returns>
		bool GetRegisterAddress(string szRegisterName, out int nRegisterAddress);
		/// <summary>
		/// Gets info of the interface to which the device is connected.
		/// The device interface's info are the informations about the HW interfaces of the device.
		/// </summary>
		/// <returns>-1 if thisInterfaceInfo of method is still in progress, the index of thisInterfaceInfo otherwhise.</returns>
		int GetThisInterfaceInfo();
		/// <summary>
		/// This returns a long. No setter with this name exists in the interface; SetThreadLoopTime
		/// is the only thread timing setter.
		/// </summary>
		long GetThreadSleepTime();
		/// <summary>
		/// Make a 'read' request.
		/// </summary>
		/// <param name="szRegisterName">Name of the register.</param>
		/// <param name="isMandatory">If == true, overwrites ongoing read request.</param>
		/// <param name="oCallbackParameter">This parameter is attached to the GetValue request then when the OnRegisterReadCompleted callback is raised this parameter is valued with the value given when the read was requested</param>
		void GetValue(string szRegisterName, bool isMandatory = false, object oCallbackParameter = null);
		/// <summary>
		/// Remove a register from the map.
		/// </summary>
		/// <param name="szRegisterName">Name of the register to remove.</param>
		/// <returns>True if the register is in our list and properly removed, else false.</returns>
		bool RemoveRegister(string szRegisterName);
		/// <summary>
		/// This is the counterpart of AddSubDevice and matches the sub device by name. Unlike
		/// RemoveRegister it returns nothing, so the caller cannot tell whether the name was found.
		/// </summary>
		void RemoveSubDevice(string szSubDevName);
		/// <summary>
		/// Sets the state of a specified register within the autoread registers table.
		/// </summary>
		/// <param name="szRegisterName">Name of the register.</param>
		/// <param name="isAutoReadEnabled">State of the autoread (true = enabled).</param>
		void SetAutoreadState(string szRegisterName, bool isAutoReadEnabled);
		/// <summary>
		/// Suspend or resume the reading thread.
		/// </summary>
		/// <param name="isSuspended">State of the autoread.</param>
		void SetAutoreadSupended(bool isSuspended);
		/// <summary>
		/// Set buffer size.
		/// </summary>
		/// <param name="nBufferSize">The buffer size to set.</param>
		void SetBufferSize(int nBufferSize);
		/// <summary>
		/// Log message enabler.
		/// </summary>
		/// <param name="isEnabled">Can be 'true' or 'false'.</param>
		void SetDebugLogEnabled(bool isEnabled);
		/// <summary>
		/// Set interface com supended state
		/// </summary>
		/// <param name="isInterfaceComSupended">Used to suspend the comm to an interface (if multiple devices are on the same interface</param>
		void SetInterfaceComSupendedState(bool isInterfaceComSupended);
		/// <summary>
		/// Set max buffer size.
		/// </summary>
		/// <param name="nParentMaxBufferSize">Buffer size used by parent device.</param>
		void SetMaxParentBufferSize(int nParentMaxBufferSize);
		/// <summary>
		/// Method that sets the autoread state of a specified register.
		/// </summary>
		/// <param name="szRegisterName">Name of the register to change.</param>
		/// <param name="isAutoReadEnabled">Boolean that describes the new autoread state of the specified register.</param>
		/// <returns>True if the change has been made successfully, false otherwise.</returns>
		bool SetRegisterAutoread(string szRegisterName, bool isAutoReadEnabled);
		/// <summary>
		/// This takes a long, the same type that GetThreadSleepTime returns.
		/// </summary>
		void SetThreadLoopTime(long lThreadLoopTime);
		/// <summary>
		/// Do a 'write' request.
		/// </summary>
		/// <param name="szRegisterName">Name of the register.</param>
		/// <param name="oValue">Value to write.</param>
		/// <param name="isMandatory">If == true, overwrites ongoing read request.</param>
		void SetValue(string szRegisterName, object oValue, bool isMandatory = true);
	}
}
