/*
 * Wraps a Bluetooth adapter and filters its advertisements. The constructor subscribes to the
 * adapter's AdvertisementReceived event. ScanAsync stores the requested advertisement types and
 * company IDs before starting the adapter's scan, and OnAdvertisementReceived re-raises only the
 * advertisements that match both lists. RSSI, connect and disconnect calls pass straight to the
 * adapter; the connect and disconnect results are then read back from the device's State. Each
 * scan replaces both filter lists, so an advertisement that arrives after a later ScanAsync is
 * judged against the newer lists.
 */
using CalsaLix.Enums;
using CalsaLix.EventArguments;
using CalsaLix.Interfaces;
using CalsaLix.Types;

namespace CalsaLix.Managers
{
	/// <summary>
	/// Bluetooth manager over a Bluetooth adapter: scans for the requested advertisement types and
	/// company IDs, connects and disconnects devices.
	/// </summary>
	public class FCOCBleManager : FCOIBleManager
	{
		private readonly FCOIBleAdapter m_oAdapter;
		/// <summary>
		/// Both lists start empty, and Any on an empty list is false, so nothing is forwarded
		/// before the first ScanAsync.
		/// </summary>
		private List<FCOCBleAdvertisementType> m_oRequestedAdvertisements = [];
		private List<byte[]> m_oRequestedCompanyIds = [];

		public event EventHandler<FCOCBleDeviceEventArgs>? AdvertisementReceived;

		public FCOCBleManager(FCOIBleAdapter oAdapter)
		{
			m_oAdapter = oAdapter;
			m_oAdapter.AdvertisementReceived += OnAdvertisementReceived;
		}

		public FCOEBleState BLEState => m_oAdapter.State;

		public bool IsScanning => m_oAdapter.IsScanning;

		public Task ScanAsync(FCOCBleAdvertisementType oAdvertisement, byte[] aucCompanyId, int nScanTime = 5000, CancellationToken oCt = default)
		{
			// Wraps the single type and company ID in one-element lists and uses the list
			// overload.
			return ScanAsync([oAdvertisement], [aucCompanyId], nScanTime, oCt);
		}

		/// <summary>
		/// Scans for nScanTime ms, or until cancelled or stopped.
		/// </summary>
		public async Task ScanAsync(List<FCOCBleAdvertisementType> oAdvertisementsList, List<byte[]> oCompanyIdsList, int nScanTime = 5000, CancellationToken oCt = default)
		{
			// The lists are stored before the scan starts, so advertisements raised during the
			// scan are filtered against them.
			m_oRequestedAdvertisements = oAdvertisementsList;
			m_oRequestedCompanyIds = oCompanyIdsList;
			// ScanTimeout is set before the start so that this scan lasts nScanTime ms.
			m_oAdapter.ScanTimeout = nScanTime;
			await m_oAdapter.StartScanningForDevicesAsync(oCt, oCompanyIdsList);
		}

		public async Task StopScanAsync(CancellationToken oCt = default)
		{
			await m_oAdapter.StopScanningForDevicesAsync();
		}

		public async Task<bool> UpdateRssi(FCOIBleDevice oDevice)
		{
			return await m_oAdapter.UpdateRssi(oDevice);
		}

		/// <summary>
		/// True when the device ends connected; a cancelled attempt gives false.
		/// </summary>
		public async Task<bool> ConnectToDeviceAsync(FCOIBleDevice oBleDevice, CancellationToken oCt = default)
		{
			// A cancelled connect gives false instead of throwing; any other exception reaches the
			// caller.
			try
			{
				await m_oAdapter.ConnectToDeviceAsync(oBleDevice, oCt);
			}
			catch (OperationCanceledException)
			{
				return false;
			}
			// The result comes from the device's State after the call, not from the adapter call
			// itself.
			return oBleDevice.State == FCOEBleDeviceState.Connected;
		}

		/// <summary>
		/// True when the device ends disconnected.
		/// </summary>
		public async Task<bool> DisconnectFromDeviceAsync(FCOIBleDevice oBleDevice, CancellationToken oCt = default)
		{
			await m_oAdapter.DisconnectFromDeviceAsync(oBleDevice);
			return oBleDevice.State == FCOEBleDeviceState.Disconnected;
		}

		private void OnAdvertisementReceived(object? oSender, FCOCBleDeviceEventArgs oEventArgs)
		{
			FCOCBleAdvertisementAbstract oAdvertisement = oEventArgs.BleDevice.BleAdvertisement;
			// An advertisement passes only when some requested type matches both its Version and
			// its TypeModel, and some requested company ID equals its CompanyID byte for byte. For
			// example, with one requested type of version 1 and one company ID, an advertisement
			// of version 1 with the same TypeModel and ID bytes is forwarded; one differing ID
			// byte drops it.
			if (m_oRequestedAdvertisements.Any(oType => oType.Version == oAdvertisement.Version && oType.TypeModel == oAdvertisement.TypeModel)
				&& m_oRequestedCompanyIds.Any(aucId => aucId.SequenceEqual(oAdvertisement.CompanyID)))
			{
				AdvertisementReceived?.Invoke(this, oEventArgs);
			}
		}
	}
}
