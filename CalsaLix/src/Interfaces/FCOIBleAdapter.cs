/*
 * Defines a Bluetooth adapter that reports its state changes and received advertisements through
 * events. It scans with a timeout and a minimum RSSI. It connects either from a device object or
 * from a raw Bluetooth address, and the address form returns the connected device.
 */
using CalsaLix.EventArguments;
using CalsaLix.Enums;
using System.Threading.Tasks;
using System.Threading;
using System.Collections.Generic;

namespace CalsaLix.Interfaces
{
	/// <summary>
	/// Interface that defines how a Bluetooth adapter should behave.
	/// </summary>
	public interface FCOIBleAdapter
    {
        event System.EventHandler<FCOCBleStateEventArgs> StateChanged;
		event System.EventHandler<FCOCBleDeviceEventArgs> AdvertisementReceived;

		FCOEBleState State { get; }
		int ScanTimeout { get; set; }
		bool IsScanning { get; }
		short MinRSSI { get; set; }

		Task ConnectToDeviceAsync(FCOIBleDevice oBleDevice, CancellationToken oCt);
        Task<FCOIBleDevice> ConnectToDeviceAsync(ulong ulBluetoothAddress, CancellationToken oCt);
        Task<bool> UpdateRssi(FCOIBleDevice oDevice);
        Task DisconnectFromDeviceAsync(FCOIBleDevice oBleDevice);
        /// <summary>
        /// The optional list gives the company IDs to scan for.
        /// </summary>
        Task StartScanningForDevicesAsync(CancellationToken oCt, List<byte[]> oCompanyIDList = null);
        Task StopScanningForDevicesAsync();
        Task<bool> DetectIfBleIsAvailable();
    }
}
