/*
 * Defines a Bluetooth manager that scans for chosen advertisement types and company IDs for a set
 * time, and can stop a scan. It refreshes a device's RSSI and connects or disconnects devices.
 * Connect and disconnect each return a bool.
 */
using CalsaLix.EventArguments;
using CalsaLix.Enums;
using System.Threading.Tasks;
using System.Threading;
using CalsaLix.Types;
using System.Collections.Generic;

namespace CalsaLix.Interfaces
{
	/// <summary>
	/// Interface that defined how a Bluetooth manager should behave.
	/// </summary>
	public interface FCOIBleManager
    {
        event System.EventHandler<FCOCBleDeviceEventArgs> AdvertisementReceived;
		FCOEBleState BLEState { get; }
		bool IsScanning { get; }

        /// <summary>
        /// The single-type overload and the list overload both default the scan time to 5000.
        /// </summary>
        Task ScanAsync (FCOCBleAdvertisementType oAdvertisement, byte[] aucCompanyId, int nScanTime = 5000, CancellationToken oCt = default);
        Task<bool> UpdateRssi(FCOIBleDevice oDevice);
        Task ScanAsync(List<FCOCBleAdvertisementType> oAdvertisementsList, List<byte[]> oCompanyIdsList, int nScanTime = 5000, CancellationToken oCt = default);
        Task StopScanAsync(CancellationToken oCt = default);
        Task<bool> ConnectToDeviceAsync(FCOIBleDevice oBleDevice, CancellationToken oCt = default);
        Task<bool> DisconnectFromDeviceAsync(FCOIBleDevice oBleDevice, CancellationToken oCt = default);
    }
}
