// Stand-in for the receiving side of a device link (see FCOCMemoryLink and FCOCBlePeripheralPort): received bytes are
// buffered, and GetData with a timeout waits for them.
using CalsaLix.Enums;
using CalsaLix.Interfaces;

namespace Stubs.Devices
{
	public abstract class FCOCBufferedPort : FCOIPort
	{
		private readonly List<byte> m_aucInput = [];

		public abstract FCOEPortState State { get; set; }

		public abstract bool PutData(byte[] aucBuffer, int nOffset, int nLength);

		public int GetData(byte[] aucBuffer, int nOffset, int nLength)
		{
			return GetData(aucBuffer, nOffset, nLength, 0);
		}

		public int GetData(byte[] aucBuffer, int nOffset, int nLength, int nTimeout)
		{
			lock (m_aucInput)
			{
				DateTime oEnd = DateTime.UtcNow.AddMilliseconds(nTimeout);
				TimeSpan oLeft;
				while (m_aucInput.Count < nLength && (oLeft = oEnd - DateTime.UtcNow) > TimeSpan.Zero)
				{
					Monitor.Wait(m_aucInput, oLeft);
				}
				int nCount = Math.Min(nLength, m_aucInput.Count);
				m_aucInput.CopyTo(0, aucBuffer, nOffset, nCount);
				m_aucInput.RemoveRange(0, nCount);
				return nCount;
			}
		}

		public void DiscardInputBuffer()
		{
			lock (m_aucInput) m_aucInput.Clear();
		}

		public void Dispose()
		{
			State = FCOEPortState.Closed;
		}

		internal void Receive(byte[] aucData)
		{
			lock (m_aucInput)
			{
				m_aucInput.AddRange(aucData);
				Monitor.PulseAll(m_aucInput);
			}
		}
	}
}
