// Stand-in for the wire between a FRAP master and its slaves (a serial bus or radio link): an in-memory
// link. What the master end puts reaches every slave end; what a slave end puts reaches the master end.
using CalsaLix.Enums;
using CalsaLix.Interfaces;

namespace Stubs.Devices
{
	public sealed class FCOCMemoryLink
	{
		private readonly List<FCOCMemoryPort> m_aoSlaveEnds = [];

		public FCOCMemoryLink()
		{
			MasterEnd = new FCOCMemoryPort(aucData => { lock (m_aoSlaveEnds) m_aoSlaveEnds.ForEach(oEnd => oEnd.Receive(aucData)); });
			SlaveEnd = AddSlaveEnd();
		}

		public FCOCMemoryPort MasterEnd { get; }

		/// <summary>
		/// The first slave end.
		/// </summary>
		public FCOCMemoryPort SlaveEnd { get; }

		/// <summary>
		/// Another slave on the same link.
		/// </summary>
		public FCOCMemoryPort AddSlaveEnd()
		{
			FCOCMemoryPort oEnd = new(MasterEnd.Receive);
			lock (m_aoSlaveEnds) m_aoSlaveEnds.Add(oEnd);
			return oEnd;
		}
	}

	/// <summary>
	/// One end of an in-memory link: GetData with a timeout waits for the bytes.
	/// </summary>
	public sealed class FCOCMemoryPort : FCOIPort
	{
		private readonly List<byte> m_aucInput = [];
		private readonly Action<byte[]> m_oSend;

		internal FCOCMemoryPort(Action<byte[]> oSend)
		{
			m_oSend = oSend;
		}

		/// <summary>
		/// Set Closed to cut this end off: nothing is sent from it any more.
		/// </summary>
		public FCOEPortState State { get; set; } = FCOEPortState.Open;

		public bool PutData(byte[] aucBuffer, int nOffset, int nLength)
		{
			if (State != FCOEPortState.Open) return false;
			m_oSend(aucBuffer[nOffset..(nOffset + nLength)]);
			return true;
		}

		public int GetData(byte[] aucBuffer, int nOffset, int nLength)
		{
			return GetData(aucBuffer, nOffset, nLength, 0);
		}

		public int GetData(byte[] aucBuffer, int nOffset, int nLength, int nTimeout)
		{
			lock (m_aucInput)
			{
				DateTime oEnd = DateTime.UtcNow.AddMilliseconds(nTimeout);
				while (m_aucInput.Count < nLength && DateTime.UtcNow < oEnd)
				{
					Monitor.Wait(m_aucInput, oEnd - DateTime.UtcNow);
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
