/*
 * Buffers the bytes notified on the device's Tx characteristic and hands them out to readers.
 * OnTxChanged appends them under a lock on the buffer and wakes any waiters. The timed GetData
 * waits on that same lock until enough bytes arrive or its time runs out. PutData writes one slice
 * of the caller's array to the Rx characteristic per call. State follows the device's state until
 * Dispose; after that it reads Closed, and notifications are no longer buffered.
 */
using CalsaLix.Enums;
using CalsaLix.EventArguments;
using CalsaLix.Interfaces;

namespace CalsaLix.Ports
{
	/// <summary>
	/// FRAP port over the FRAP service of a Bluetooth device: what is put is written to its Rx
	/// characteristic, what its Tx characteristic notifies is read back.
	/// </summary>
	public class FCOCPortBLE : FCOIPort
	{
		private readonly FCOIBleDevice m_oBleDevice;
		/// <summary>
		/// The list is both the byte buffer and the monitor object that OnTxChanged and both
		/// GetData overloads lock and wait on.
		/// </summary>
		private readonly List<byte> m_aucInputBuffer = [];
		private bool m_isDisposed = false;

		public FCOCPortBLE(FCOIBleDevice oBleDevice)
		{
			m_oBleDevice = oBleDevice;
			m_oBleDevice.TxChanged += OnTxChanged;
		}

		/// <summary>
		/// Longest wait for one write, in ms.
		/// </summary>
		public int PutDataTimeout { get; set; } = 1000;

		public FCOEPortState State
		{
			get
			{
				if (m_isDisposed) return FCOEPortState.Closed;
				return m_oBleDevice.State switch
				{
					FCOEBleDeviceState.Connected => FCOEPortState.Open,
					FCOEBleDeviceState.Connecting => FCOEPortState.Opening,
					FCOEBleDeviceState.Disconnected => FCOEPortState.Closed,
					_ => FCOEPortState.Unknown,
				};
			}
		}

		public bool PutData(byte[] aucBuffer, int nOffset, int nLength)
		{
			using CancellationTokenSource oCts = new(PutDataTimeout);
			// The range copies only the requested slice; with offset 2 and length 3, bytes 2, 3
			// and 4 are sent.
			Task<bool> oWriteTask = m_oBleDevice.WriteRxAsync(aucBuffer[nOffset..(nOffset + nLength)], oCts.Token);
			// False when the write has not finished within PutDataTimeout or reports failure; the
			// token source cancels the write after the same time.
			return oWriteTask.Wait(PutDataTimeout) && oWriteTask.Result;
		}

		public int GetData(byte[] aucBuffer, int nOffset, int nLength)
		{
			lock (m_aucInputBuffer)
			{
				// Gives fewer than nLength bytes when fewer are buffered, and zero when the buffer
				// is empty; the bytes taken are removed from the front.
				int nCount = Math.Min(nLength, m_aucInputBuffer.Count);
				m_aucInputBuffer.CopyTo(0, aucBuffer, nOffset, nCount);
				m_aucInputBuffer.RemoveRange(0, nCount);
				return nCount;
			}
		}

		public int GetData(byte[] aucBuffer, int nOffset, int nLength, int nTimeout)
		{
			lock (m_aucInputBuffer)
			{
				DateTime oEnd = DateTime.UtcNow.AddMilliseconds(nTimeout);
				TimeSpan oLeft;
				// Monitor.Wait releases the lock so OnTxChanged can add data. The time left is
				// recomputed against a fixed end, so a wakeup that brings too few bytes does not
				// extend the total wait.
				while (m_aucInputBuffer.Count < nLength && (oLeft = oEnd - DateTime.UtcNow) > TimeSpan.Zero)
				{
					Monitor.Wait(m_aucInputBuffer, oLeft);
				}
				// Returns whatever is buffered, possibly less than nLength after a timeout;
				// calling back into the locked overload works because Monitor locks are reentrant.
				return GetData(aucBuffer, nOffset, nLength);
			}
		}

		public void DiscardInputBuffer()
		{
			lock (m_aucInputBuffer) m_aucInputBuffer.Clear();
		}

		public void Dispose()
		{
			m_isDisposed = true;
			m_oBleDevice.TxChanged -= OnTxChanged;
			GC.SuppressFinalize(this);
		}

		private void OnTxChanged(object? oSender, FCOCBleDeviceTxEventArgs oEventArgs)
		{
			lock (m_aucInputBuffer)
			{
				m_aucInputBuffer.AddRange(oEventArgs.Data);
				// Wakes every waiter after each chunk, so each one rechecks whether enough bytes
				// have arrived.
				Monitor.PulseAll(m_aucInputBuffer);
			}
		}
	}
}
