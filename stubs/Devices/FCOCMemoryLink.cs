// Stand-in for the wire between a FRAP master and its slaves (a serial bus or radio link): an in-memory
// link. What the master end puts reaches every slave end; what a slave end puts reaches the master end.
using CalsaLix.Enums;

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
	/// One end of an in-memory link.
	/// </summary>
	public sealed class FCOCMemoryPort : FCOCBufferedPort
	{
		private readonly Action<byte[]> m_oSend;

		internal FCOCMemoryPort(Action<byte[]> oSend)
		{
			m_oSend = oSend;
		}

		/// <summary>
		/// Set Closed to cut this end off: nothing is sent from it any more.
		/// </summary>
		public override FCOEPortState State { get; set; } = FCOEPortState.Open;

		public override bool PutData(byte[] aucBuffer, int nOffset, int nLength)
		{
			if (State != FCOEPortState.Open) return false;
			m_oSend(aucBuffer[nOffset..(nOffset + nLength)]);
			return true;
		}
	}
}
