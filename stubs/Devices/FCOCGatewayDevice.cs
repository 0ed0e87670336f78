// Stand-in for a gateway device: a FRAP slave with registers of its own that also routes requests to the devices on its
// interfaces. A routed request is [dst][src][size] [0xC0 | interface][timeout][n][inner frame of n bytes] [0xE3][checksum];
// the inner frame goes out on that interface, and the sub-device's answer comes back wrapped the way the master parses it:
// [src][dst][size] [0xD0 | interface][n][inner answer of n bytes] [0xE3][checksum].
using CalsaLix.Clients;
using CalsaLix.Interfaces;
using CalsaLix.Tools;

namespace Stubs.Devices
{
	public class FCOCGatewayDevice : IDisposable
	{
		private const int ANSWERTIMEOUT = 500;
		private readonly FCOIPort m_oUpstream;
		private readonly int m_nAddress;
		private readonly FCOCMemoryLink m_oOwnLink = new();
		private readonly Dictionary<int, FCOCMemoryLink> m_oInterfaces = [];
		private readonly CancellationTokenSource m_oCts = new();

		public FCOCGatewayDevice(FCOIPort oUpstream, int nAddress)
		{
			m_oUpstream = oUpstream;
			m_nAddress = nAddress;
			Client = new FCOCFRAPClient(32, 512, m_oOwnLink.SlaveEnd, nAddress);
			// Routing blocks while it waits for frames: it gets a thread of its own.
			_ = Task.Factory.StartNew(Route, TaskCreationOptions.LongRunning);
		}

		/// <summary>
		/// The gateway's own registers.
		/// </summary>
		public FCOCFRAPClient Client { get; }

		/// <summary>
		/// The link of interface nInterface; its sub-devices listen on its slave ends.
		/// </summary>
		public FCOCMemoryLink AddInterface(int nInterface) => m_oInterfaces[nInterface] = new FCOCMemoryLink();

		public void Dispose()
		{
			m_oCts.Cancel();
			Client.Dispose();
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Reads one whole frame, or null when none comes in time.
		/// </summary>
		public static byte[]? ReadFrame(FCOIPort oPort, int nTimeout)
		{
			byte[] aucFrame = new byte[4096];
			if (oPort.GetData(aucFrame, 0, 3, nTimeout) < 3) return null;
			int nHeader = 3;
			if ((aucFrame[2] & 0x80) != 0 && oPort.GetData(aucFrame, nHeader++, 1, nTimeout) < 1) return null;
			var (nSize, _) = FCOCRAPTools.ByteArrayToSize(aucFrame, 2);
			return oPort.GetData(aucFrame, nHeader, nSize, nTimeout) < nSize ? null : aucFrame[..(nHeader + nSize)];
		}

		private void Route()
		{
			while (!m_oCts.IsCancellationRequested)
			{
				byte[]? aucRequest = ReadFrame(m_oUpstream, 100);
				if (aucRequest == null || aucRequest[0] != m_nAddress) continue;
				int nBody = aucRequest.Length - FCOCRAPTools.ByteArrayToSize(aucRequest, 2).nSize;
				byte[]? aucAnswer;
				if ((aucRequest[nBody] & 0xF0) == 0xC0)
				{
					int nInterface = aucRequest[nBody] & 0x0F;
					var (nInnerSize, nSizeByteCount) = FCOCRAPTools.ByteArrayToSize(aucRequest, nBody + 2);
					int nInner = nBody + 2 + nSizeByteCount;
					if (!m_oInterfaces.TryGetValue(nInterface, out FCOCMemoryLink? oLink)) continue;
					oLink.MasterEnd.PutData(aucRequest, nInner, nInnerSize);
					byte[]? aucInnerAnswer = ReadFrame(oLink.MasterEnd, ANSWERTIMEOUT);
					if (aucInnerAnswer == null) continue;
					aucAnswer = Wrap(aucRequest[1], [(byte)(0xD0 | nInterface), .. FCOCRAPTools.SizeToByteArray((uint)aucInnerAnswer.Length), .. aucInnerAnswer]);
				}
				else
				{
					m_oOwnLink.MasterEnd.PutData(aucRequest, 0, aucRequest.Length);
					aucAnswer = ReadFrame(m_oOwnLink.MasterEnd, ANSWERTIMEOUT);
				}
				if (aucAnswer != null) m_oUpstream.PutData(aucAnswer, 0, aucAnswer.Length);
			}
		}

		private byte[] Wrap(byte ucDestination, byte[] aucBody)
		{
			byte[] aucFrame = [ucDestination, (byte)m_nAddress, .. FCOCRAPTools.SizeToByteArray((uint)aucBody.Length + 2), .. aucBody, 0xE3, 0];
			aucFrame[^1] = (byte)aucFrame[..^1].Sum(b => b);
			return aucFrame;
		}
	}
}
