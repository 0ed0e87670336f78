/*
 * Wraps one Plugin.BLE native device as an FCOIBleDevice. It maps the native connection state,
 * reports RSSI and, once connected, locates the FRAP service's Rx and Tx characteristics. Frames
 * are written to Rx, and Tx notifications are raised as TxChanged with copied payloads. A
 * background loop started in the constructor polls the state and raises StateChanged on each
 * change. InitFRAPServiceAsync must succeed on a connected device before WriteRxAsync, and
 * RemoveFRAPServiceAsync undoes it. Dispose releases the native device only when it is not
 * connected, while the finalizer releases it regardless.
 */
using CalsaLix.Enums;
using CalsaLix.EventArguments;
using CalsaLix.Interfaces;
using CalsaLix.Types;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LanlaTo
{
    public class FCOCBleMobileDevice : FCOIBleDevice, IDisposable
    {
        public event EventHandler<FCOCBleDeviceStateEventArgs>? StateChanged;

        public event EventHandler<FCOCBleDeviceTxEventArgs>? TxChanged;

        public IDevice BleNativeDevice => this.m_oBleNativeDevice;

        public FCOCBleAdvertisementAbstract BleAdvertisement { get; }

        /// <summary>
        /// The native GUID in text form, fixed at construction.
        /// </summary>
        public string Id { get; private set; }

        /// <summary>
        /// Starts true and is changed only by callers.
        /// </summary>
        public bool IsNew { get => m_isNew; set => m_isNew = value; }

        public string? Name => m_szName;

        /// <summary>
        /// -1000 marks a device with no native handle and lies far outside any real RSSI. The
        /// handle is read once, as Dispose may clear it meanwhile.
        /// </summary>
        public int RSSI => this.m_oBleNativeDevice?.Rssi ?? -1000;

        /// <summary>
        /// A disposed device, with no native handle left, or an unmapped state yields Unknown.
        /// </summary>
        public FCOEBleDeviceState State => m_oBleNativeDevice?.State switch
            {
                DeviceState.Connected => FCOEBleDeviceState.Connected,
                DeviceState.Connecting => FCOEBleDeviceState.Connecting,
                DeviceState.Disconnected => FCOEBleDeviceState.Disconnected,
                DeviceState.Limited => FCOEBleDeviceState.Limited,
                _ => FCOEBleDeviceState.Unknown,
            };

        private bool m_isDisposed = false;
        private readonly byte[] m_aucCompanyId;
        private readonly FCOCBleFRAPServiceDef? m_oFRAPServiceDef;
        private readonly string m_szName;
        /// <summary>
        /// Cleared by DoDispose; afterwards State, RSSI and UpdateRssi take their no-device paths.
        /// </summary>
        private IDevice m_oBleNativeDevice;
        /// <summary>
        /// Rx takes outgoing frames and Tx delivers notifications; both are null until
        /// InitFRAPServiceAsync succeeds and again after RemoveFRAPServiceAsync.
        /// </summary>
        private ICharacteristic? m_oRx;
        private ICharacteristic? m_oTx;
        /// <summary>
        /// Cancelling this stops the polling loop, which then disposes it.
        /// </summary>
        private readonly CancellationTokenSource m_oUpdateState;
        private bool m_isNew = true;

        /// <summary>
        /// The name is supplied by the caller rather than read from the native device.
        /// </summary>
        public FCOCBleMobileDevice(
            IDevice oBleNativeDevice, string szName,
            byte[] aucCompanyId, FCOCBleAdvertisementAbstract oAdvertisement,
            FCOCBleFRAPServiceDef? oFRAPServiceDef = null)
        {
            this.m_oBleNativeDevice = oBleNativeDevice;
            this.Id = oBleNativeDevice.Id.ToString();
            this.m_szName = szName;
            this.m_aucCompanyId = aucCompanyId;
            this.m_oFRAPServiceDef = oFRAPServiceDef;
            this.BleAdvertisement = oAdvertisement;

            // Add automatic change in device state handling
            this.m_oUpdateState = new CancellationTokenSource();
            // A background loop checks the state every 100 ms and raises StateChanged only when
            // the value differs from the last one. The first check always fires because the
            // previous value starts as null. It holds the device only weakly, so a device that its
            // owner drops is still finalized; the loop then ends.
            WeakReference<FCOCBleMobileDevice> oWeakDevice = new(this);
            CancellationTokenSource oUpdateState = this.m_oUpdateState;
            try
            {
                // The loop is not awaited; the token given to Task.Run only keeps it from starting
                // if it was already cancelled.
                Task.Run(async () =>
                {
                    FCOEBleDeviceState? ePreviousState = null;
                    while (!oUpdateState.Token.IsCancellationRequested && oWeakDevice.TryGetTarget(out FCOCBleMobileDevice? oDevice))
                    {
                        var eNewState = oDevice.State;
                        if (eNewState != ePreviousState)
                        {
                            oDevice.OnDeviceStateChange(eNewState);
                            ePreviousState = eNewState;
                        }
                        // Dropping the strong reference before the delay lets the device be
                        // collected while the loop sleeps.
                        oDevice = null;
                        await Task.Delay(100);
                    }
                    // The token source is disposed by the loop itself after cancellation, so
                    // nothing else should touch it after Cancel. After a collected device, the
                    // finalizer still cancels it.
                    if (oUpdateState.IsCancellationRequested)
                    {
                        oUpdateState.Dispose();
                    }
                }, oUpdateState.Token);
            }
            catch { }
        }

        ~FCOCBleMobileDevice()
        {
            // The finalizer forces release even for a connected device.
            this.DoDispose(true);
        }

        public void Dispose()
        {
            this.DoDispose(false);
            // SuppressFinalize runs even when DoDispose refused a connected device, so the
            // finalizer will not release it later. A caller must disconnect and call Dispose
            // again, which works because the disposed flag was not set.
            GC.SuppressFinalize(this);
        }

        public void OnDeviceStateChange(FCOEBleDeviceState eBLEDeviceState)
        {
            this.StateChanged?.Invoke(this, new FCOCBleDeviceStateEventArgs(eBLEDeviceState));
        }

        public async Task<bool> UpdateRssi()
        {
            // Reached after disposal has cleared the native handle.
            if (this.BleNativeDevice == null)
            {
                return false;
            }
            return await this.BleNativeDevice.UpdateRssiAsync();
        }

        public async Task<bool> InitFRAPServiceAsync(CancellationToken oCt)
        {
            // Requires a connected device, a native handle and a service definition, and returns
            // false otherwise. Returns false as well when the service or either characteristic is
            // missing.
            if (this.State == FCOEBleDeviceState.Connected
                && this.m_oBleNativeDevice != null
                && this.m_oFRAPServiceDef != null)
            {
                if (this.m_oTx != null)
                {
                    // Removing an earlier subscription keeps a repeated call from attaching the
                    // handler twice.
                    this.m_oTx.ValueUpdated -= TxNotificationHandler;
                }
                var oFRAPService = await this.m_oBleNativeDevice
                    .GetServiceAsync(this.m_oFRAPServiceDef.UUIDService, oCt);
                if (oFRAPService == null)
                {
                    return false;
                }
                this.m_oRx = await oFRAPService.GetCharacteristicAsync(this.m_oFRAPServiceDef.UUIDRx);
                this.m_oTx = await oFRAPService.GetCharacteristicAsync(this.m_oFRAPServiceDef.UUIDTx);
                if (this.m_oRx == null || this.m_oTx == null)
                {
                    return false;
                }

                // Rx writes go out without a GATT acknowledgement.
                this.m_oRx.WriteType = CharacteristicWriteType.WithoutResponse;
                this.m_oTx.ValueUpdated += TxNotificationHandler;
                await this.m_oTx.StartUpdatesAsync(oCt);
                return true;
            }
            return false;
        }

        /// <summary>
        /// With no Tx set, only Rx is cleared. Unsubscribing before stopping updates means
        /// notifications that arrive during the stop raise no TxChanged.
        /// </summary>
        public async Task RemoveFRAPServiceAsync()
        {
            if (this.m_oTx != null)
            {
                m_oTx.ValueUpdated -= TxNotificationHandler;
                await this.m_oTx.StopUpdatesAsync();
                this.m_oTx = null;
            }
            this.m_oRx = null;
        }

        /// <summary>
        /// Throws until InitFRAPServiceAsync has set Rx. A non-zero status from WriteAsync is
        /// logged and returned as false, so only 0 counts as success.
        /// </summary>
        public async Task<bool> WriteRxAsync(byte[] aucData, CancellationToken oCt = default)
        {
            if (this.m_oRx == null)
            {
                throw new Exception("Unable to write on null Rx characteristic");
            }
            var eReturn = await this.m_oRx.WriteAsync(aucData, oCt);
            if (eReturn != 0)
            {
                Console.Error.WriteLine($"{nameof(FCOCBleMobileDevice)} - {nameof(WriteRxAsync)} returned error #{eReturn}.");
            }
            return (eReturn == 0);
        }

        /// <summary>
        /// isForced is true only from the finalizer. Releasing cancels the polling loop, disposes
        /// and clears the native handle, and sets the flag so later calls do nothing.
        /// </summary>
        private void DoDispose(bool isForced)
        {
            if (!this.m_isDisposed)
            {
                if (isForced || this.m_oBleNativeDevice == null
                    || this.m_oBleNativeDevice.State != DeviceState.Connected)
                {
                    this.m_oUpdateState?.Cancel();

                    this.m_oBleNativeDevice?.Dispose();
                    this.m_oBleNativeDevice = null;
                    this.m_isDisposed = true;
                }
                else
                {
                    Console.Error.WriteLine($"{this.GetType().Name} - {nameof(DoDispose)}: " +
                        $"Dispose asked while connected for device id {this.Id}." +
                        $"Dispose operation aborted.");
                }
            }
        }

        /// <summary>
        /// Received a Tx notification (indication) with a data payload.
        /// Trigger a Tx receive event
        /// </summary>
        private void TxNotificationHandler(object? oSender, CharacteristicUpdatedEventArgs oCharacteristicUpdatedEventArgs)
        {
            // The payload is copied into a new array, so each receiver keeps its own frame
            // whatever the characteristic's value becomes afterwards.
            var aucFrameData = new byte[oCharacteristicUpdatedEventArgs.Characteristic.Value.Length];
            oCharacteristicUpdatedEventArgs.Characteristic.Value.CopyTo(aucFrameData, 0);
            this.TxChanged?.Invoke(this, new FCOCBleDeviceTxEventArgs(aucFrameData));
        }
    }
}
