/*
 * Wraps the process-wide Plugin.BLE Bluetooth object behind the FCOIBleAdapter contract. It maps
 * the platform radio state to FCOEBleState and re-raises radio changes as StateChanged. It runs
 * scans, optionally filtered by manufacturer company IDs, and turns each advertisement that parses
 * and carries a name into a new FCOCBleMobileDevice raised through AdvertisementReceived. A scan
 * stores its company ID list, which the advertisement handler passes to the parser while that scan
 * runs. Connecting is followed by FRAP service setup, and a connected device whose setup fails is
 * disconnected again.
 */
using CalsaLix.Enums;
using CalsaLix.EventArguments;
using CalsaLix.Interfaces;
using CalsaLix.Types;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LanlaTo
{
    public class FCOCBleMobileAdapter : FCOIBleAdapter
    {
        public event EventHandler<FCOCBleStateEventArgs>? StateChanged;

        public event EventHandler<FCOCBleDeviceEventArgs>? AdvertisementReceived;

        public FCOEBleState State
        {
            // Unknown covers both a missing Bluetooth object and any platform state that has no
            // counterpart in the switch.
            get =>
                this.m_oBLE == null
                    ? FCOEBleState.Unknown
                    : this.m_oBLE.State switch
                    {
                        BluetoothState.Off => FCOEBleState.Off,
                        BluetoothState.On => FCOEBleState.On,
                        BluetoothState.TurningOff => FCOEBleState.TurningOff,
                        BluetoothState.TurningOn => FCOEBleState.TurningOn,
                        BluetoothState.Unauthorized => FCOEBleState.UnAuthorized,
                        BluetoothState.Unavailable => FCOEBleState.Unavailable,
                        _ => FCOEBleState.Unknown,
                    };
        }
        public int ScanTimeout
        {
            // Reads and writes go straight to the shared native adapter, so the value is common to
            // every adapter object built on it.
            get => this.m_oAdapter.ScanTimeout;
            set => this.m_oAdapter.ScanTimeout = value;
        }

        public short MinRSSI { get; set; }

        public bool IsScanning => this.m_oAdapter != null
            && this.m_oAdapter.IsScanning;

        public async Task<bool> UpdateRssi(FCOIBleDevice oBleDevice)
        {
            // A null device gives false without touching the native device; the cast throws for a
            // device not built by this adapter.
            return oBleDevice != null
                && await ((FCOCBleMobileDevice)oBleDevice).UpdateRssi();
        }

        /// <summary>
        /// Only a DeviceConnectionException whose message is exactly the GATT 133 text loops back
        /// for another attempt. Every other outcome, success or failure, reaches the break after
        /// one pass, and a cancelled token ends the retries. Failures other than
        /// TaskCanceledException are logged and swallowed, so the caller sees the result only
        /// through the device state.
        /// </summary>
        public async Task ConnectToDeviceAsync(FCOIBleDevice oBleDevice, CancellationToken oCt)
        {
            if (oBleDevice is FCOCBleMobileDevice oBleMobileDevice)
            {
                while (!oCt.IsCancellationRequested)
                {
                    try
                    {
                        if (this.m_oAdapter == null)
                        {
                            throw new Exception($"{this.GetType().Name} - ConnectToDeviceAsync: Adapter is null!");
                        }
                        var oConnectParameters = new ConnectParameters(autoConnect: false, forceBleTransport: true);
                        await this.m_oAdapter.ConnectToDeviceAsync(oBleMobileDevice.BleNativeDevice, oConnectParameters, oCt);
                    }
                    catch (TaskCanceledException)
                    {
                        Console.WriteLine(this.GetType().Name + " - ConnectToDeviceAsync: Connect to Device task canceled ");
                        // TaskCanceledException derives from OperationCanceledException, so this
                        // catch must stay above the next one for the rethrow to happen.
                        throw;
                    }
                    catch (OperationCanceledException e)
                    {
                        // A plain OperationCanceledException, such as a connect timeout, is only
                        // logged, and the method goes on to the state check below.
                        Console.WriteLine($"{this.GetType().Name} - {nameof(this.ConnectToDeviceAsync)}: " +
                            $"Connect to Device TIMEOUT with OCE {e.Message}");
                    }
                    catch (DeviceConnectionException e)
                    {
                        if (e.Message == "GattCallback error: 133")
                        {
                            Console.WriteLine("Gatt error 133, attempting connection anew");
                            // continue skips the break, so the loop tries again as long as the
                            // token is not cancelled.
                            continue;
                        }
                        else
                        {
                            Console.Error.WriteLine($"{this.GetType().Name} - {nameof(this.ConnectToDeviceAsync)}: Could not connect to BLEDevice " +
                                $"with exception {e.Message} {e.StackTrace}");
                        }
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine($"{this.GetType().Name} - {nameof(this.ConnectToDeviceAsync)}: Could not connect to BLEDevice " +
                           $"with exception {e.Message} {e.StackTrace}");
                    }
                    // Reached after a success or any failure that is not retried, so only error
                    // 133 causes more than one attempt.
                    break;
                }
                // Service setup runs only when the link actually came up, whatever happened in the
                // loop above.
                if (oBleDevice.State == FCOEBleDeviceState.Connected)
                {
                    bool bServicesInited;
                    try
                    {
                        bServicesInited = await oBleMobileDevice.InitFRAPServiceAsync(oCt);
                    }
                    catch (Exception)
                    {
                        // An exception during service discovery counts as a failed setup, so the
                        // device is disconnected instead of being left connected without FRAP
                        // characteristics.
                        bServicesInited = false;
                    }
                    if (!bServicesInited)
                    {
                        await this.DisconnectFromDeviceAsync(oBleDevice);
                    }
                }
            }
        }

        /// <summary>
        /// Connects a known device by its Bluetooth address, which the native device ID carries in
        /// its last six bytes, and initialises its FRAP service.
        /// </summary>
        public async Task<FCOIBleDevice> ConnectToDeviceAsync(ulong ulBluetoothAddress, CancellationToken oCt)
        {
            if (this.m_oAdapter == null)
            {
                throw new NullReferenceException($"{this.GetType().Name} - {nameof(this.ConnectToDeviceAsync)}: Adapter object is null!");
            }
            // Worked example: address 0x001A7DDA7113 formats with x12 as "001a7dda7113", giving
            // GUID 00000000-0000-0000-0000-001a7dda7113. A value above 48 bits yields more than
            // twelve hex digits, and Guid.Parse then throws.
            var oDeviceId = Guid.Parse($"00000000-0000-0000-0000-{ulBluetoothAddress:x12}");
            var oConnectParameters = new ConnectParameters(autoConnect: false, forceBleTransport: true);
            IDevice oNativeDevice = await this.m_oAdapter.ConnectToKnownDeviceAsync(oDeviceId, oConnectParameters, oCt);
            // The device gets an empty company ID, no advertisement object and always the first
            // service definition. Unlike the other overload, exceptions from connecting or from
            // service setup reach the caller, and the bool returned by InitFRAPServiceAsync is not
            // checked.
            var oBleMobileDevice = new FCOCBleMobileDevice(oNativeDevice, oNativeDevice.Name ?? string.Empty, [], null!, this.m_oFRAPServiceDef[0]);
            await oBleMobileDevice.InitFRAPServiceAsync(oCt);
            return oBleMobileDevice;
        }

        public async Task DisconnectFromDeviceAsync(FCOIBleDevice oBleDevice)
        {
            // FRAP notifications are stopped before the link is dropped.
            await ((FCOCBleMobileDevice)oBleDevice).RemoveFRAPServiceAsync();
            if (this.m_oAdapter != null)
            {
                await this.m_oAdapter.DisconnectDeviceAsync(((FCOCBleMobileDevice)oBleDevice).BleNativeDevice);
            }
        }

        /// <summary>
        /// Each byte array becomes one manufacturer filter from its first two bytes read as a
        /// UInt16 in machine byte order; on a little-endian device {0x59, 0x00} gives 0x0059. A
        /// null list scans unfiltered, while an empty list gives filter options with zero filters.
        /// An array shorter than two bytes makes BitConverter throw.
        /// </summary>
        public async Task StartScanningForDevicesAsync(CancellationToken oCt, List<byte[]>? oCompanyIDList = null)
        {
            if (this.m_oAdapter == null)
            {
                throw new NullReferenceException($"{this.GetType().Name} - {nameof(this.StartScanningForDevicesAsync)}: " +
                    $"Adapter object is null!");
            }
            ScanFilterOptions? oScanFilterOptions = null;
            if (oCompanyIDList != null)
            {
                var aoManufacturerDataFilter = new ManufacturerDataFilter[oCompanyIDList.Count];
                for (var ix = 0; ix < oCompanyIDList.Count; ix++)
                {
                    aoManufacturerDataFilter[ix] = new ManufacturerDataFilter(BitConverter.ToUInt16(oCompanyIDList[ix]));
                }
                oScanFilterOptions = new ScanFilterOptions
                {
                    ManufacturerDataFilters = aoManufacturerDataFilter
                };
            }
            // The list is kept for AdvertisementHandler. It stays set after the scan ends and is
            // replaced by the next scan.
            this.m_oCompanyIDList = oCompanyIDList;
            // The handler is attached only for the duration of the scan. It is removed once the
            // awaited scan ends, whether by timeout, cancellation, stop or failure.
            this.m_oAdapter.DeviceAdvertised += this.AdvertisementHandler;
            try
            {
                // With duplicates allowed, each repeated advertisement of a device raises the
                // handler again, not only the first. The await lasts until the scan ends.
                await this.m_oAdapter.StartScanningForDevicesAsync(scanFilterOptions: oScanFilterOptions, deviceFilter: null,
                    allowDuplicatesKey: true, cancellationToken: oCt);
            }
            finally
            {
                this.m_oAdapter.DeviceAdvertised -= this.AdvertisementHandler;
            }
        }

        public async Task StopScanningForDevicesAsync()
        {
            // Does nothing when there is no native adapter.
            if (this.m_oAdapter != null)
            {
                await this.m_oAdapter.StopScanningForDevicesAsync();
            }
        }

        public async Task<bool> DetectIfBleIsAvailable()
        {
            // Completes synchronously with the platform's availability flag.
            return this.m_oBLE.IsAvailable;
        }

        private readonly IAdapter? m_oAdapter;
        private readonly IBluetoothLE? m_oBLE;
        private readonly List<FCOCBleFRAPServiceDef> m_oFRAPServiceDef;
        private readonly List<FCOCBleAdvertisementType> m_oAdvTypeList;
        /// <summary>
        /// Company IDs of the latest scan; null means the scan was unfiltered.
        /// </summary>
        private List<byte[]>? m_oCompanyIDList;

        /// <summary>
        /// CrossBluetoothLE.Current is one shared instance, so every adapter object uses the same
        /// native adapter, and the low-latency scan mode set here applies to all its scans.
        /// </summary>
        public FCOCBleMobileAdapter(List<FCOCBleFRAPServiceDef> oFRAPServiceDef, List<FCOCBleAdvertisementType> oAdvTypeList)
        {
            this.m_oBLE = CrossBluetoothLE.Current;
            this.m_oAdapter = CrossBluetoothLE.Current.Adapter;
            this.m_oAdapter.ScanMode = ScanMode.LowLatency;
            this.m_oFRAPServiceDef = oFRAPServiceDef;
            this.m_oBLE.StateChanged += this.StateHandler;
            this.m_oAdvTypeList = oAdvTypeList;
        }

        ~FCOCBleMobileAdapter()
        {
            // Detaches only the state handler that the constructor attached.
            this.m_oBLE.StateChanged -= this.StateHandler;
        }

        /// <summary>
        /// Walks every record of one advertisement once. A complete local name becomes the device
        /// name, and manufacturer data is parsed against the configured advertisement types and the
        /// scan's company IDs. If the name cannot be decoded or the parser returns null, the native
        /// device is disposed and the advertisement is dropped. A device is raised only when
        /// manufacturer data parsed and a non-empty name is found.
        /// </summary>
        private void AdvertisementHandler(object? oSender, DeviceEventArgs? e)
        {
            FCOCBleAdvertisementAbstract? oBleTagAdv = null;
            string? szId = null;
            var aucCompanyId = new byte[] { };
            // szData only builds a trace line, record by record.
            var szData = $"Adv {e!.Device.Id}: {e.Device.AdvertisementRecords.Count} rec :";
            foreach (var r in e.Device.AdvertisementRecords!)
            {
                switch (r.Type)
                {
                    case AdvertisementRecordType.CompleteLocalName:
                        try
                        {
                            szId = Encoding.Default.GetString(r.Data!);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"{this.GetType().Name} - {nameof(this.AdvertisementHandler)}: " +
                                $"Raised exception {ex.Message}");
                            e.Device.Dispose();
                            return;
                        }
                        szData = szData + "-> ComplLocName (" + szId + ")";
                        break;

                    case AdvertisementRecordType.ShortLocalName:
                        szData = szData + "-> ShortLocName (" + Encoding.Default.GetString(r.Data!) + ")";
                        break;

                    case AdvertisementRecordType.ManufacturerSpecificData:
                        szData += "-> SpecData ";

                        try
                        {
                            // If this throws, only this record is skipped, and a result parsed
                            // from an earlier record is kept.
                            oBleTagAdv = FCOCBleAdvertisementAbstract.CreateInstanceBinder(this.m_oAdvTypeList, r.Data!, this.m_oCompanyIDList);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"{this.GetType().Name} - {nameof(this.AdvertisementHandler)}: " +
                                $"Raised exception {ex.Message}");
                            break;
                        }
                        if (oBleTagAdv == null)
                        {
                            e.Device.Dispose();
                            return;
                        }
                        // Manufacturer-specific data begins with the 16-bit company identifier, so
                        // its first two bytes are kept in received order.
                        aucCompanyId = new byte[2];
                        aucCompanyId[0] = r.Data![0];
                        aucCompanyId[1] = r.Data[1];
                        break;

                    default:
                        szData += $"-> {r.Type}";
                        break;
                }
            }
            if (oBleTagAdv != null)
            {
                // The complete local name takes precedence, then the native device name; an empty
                // result skips the advertisement.
                szId ??= e.Device.Name ?? "";

                if (szId.Length > 0)
                {
                    Trace.TraceInformation("--> " + szId + ": " + szData);

                    // For v2.0 multiple FRAPServiceDef are possible and
                    // device should be created together for all of them
                    if (m_oFRAPServiceDef.Count > 1)
                    {
                        throw new NotImplementedException();
                    }
                    // This single definition is handed to every device built from an
                    // advertisement.
                    FCOCBleFRAPServiceDef oServiceDef = m_oFRAPServiceDef[0];

                    // A fresh device object is built for every advertisement, and each one starts
                    // its own state-polling loop.
                    var oBleMobileDevice = new FCOCBleMobileDevice(e.Device, szId, aucCompanyId, 
                        oBleTagAdv, oServiceDef);
                    AdvertisementReceived?.Invoke(this,
                        new FCOCBleDeviceEventArgs(oBleMobileDevice));
                }
                else
                {
                    Trace.TraceInformation($"Adv {e.Device.Id} " +
                        $"skipped because name is missing.");
                }
            }
        }

        private void StateHandler(object? oSource, BluetoothStateChangedArgs oBluetoothStateChangedArgs)
        {
            // The platform event data is ignored; the State property is read and mapped again.
            StateChanged?.Invoke(this, new FCOCBleStateEventArgs(State));
        }
    }
}
