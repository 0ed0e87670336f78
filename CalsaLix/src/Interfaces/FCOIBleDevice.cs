/*
 * Defines one Bluetooth device: its identity, signal strength, last advertisement and connection
 * state. It raises events for state and Tx changes.
 */
using CalsaLix.EventArguments;
using CalsaLix.Enums;
using CalsaLix.Types;
using System;
using System.Threading.Tasks;
using System.Threading;

namespace CalsaLix.Interfaces
{
	/// <summary>
	/// Interface that defines how a Bluetooth device should behave.
	/// </summary>
	public interface FCOIBleDevice: IDisposable
    {
        event System.EventHandler<FCOCBleDeviceStateEventArgs> StateChanged;
        event System.EventHandler<FCOCBleDeviceTxEventArgs> TxChanged;

        FCOCBleAdvertisementAbstract BleAdvertisement { get; }

        string Id { get; }

        bool IsNew { get; set; }

        string Name { get; }

        int RSSI { get; }

        FCOEBleDeviceState State { get; }

        /// <summary>
        /// Writes bytes to the device and returns a bool result; the token defaults to none.
        /// </summary>
        Task<bool> WriteRxAsync(byte[] aucData, CancellationToken oCt = default);
    }
}
