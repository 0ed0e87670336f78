// Stand-in for the sensor's bootloader, as the firmware upgrader drives it: on a ForceDataFlash call with a FlashPointer
// command (bytes 0..3 offset | command, 4..5 = 55 AA) it writes the 64 bytes of FlashData0..3 into its flash (0x02),
// reads 64 bytes of flash back into them (0x01), commits the flashed image (0x06; 0x26 for the little image of an LTBGBL
// file) or switches from big to little mode (0x16). After a commit or a switch it is silent a moment, then its Version
// register reports the version found in the committed image's header (ARM32, MIMXRT, LTBGBL or PIC, where the upgrader's
// parser reads it), or the little code's, with bit 0x80 in little mode.
using System.Text;

namespace Stubs.Devices
{
	public class FCOCBootloaderDevice : FCOCSensorDevice
	{
		private const int PACKETSIZE = 64, SILENCE = 200;
		private readonly List<byte> m_aucFlash = [];

		public FCOCBootloaderDevice(ulong ulAddress, string szName, uint unTypeModel, uint unVersion, ushort usLittleVersion = 0, ushort usMaxPacketSize = 244)
			: base(ulAddress, szName, unTypeModel, usMaxPacketSize)
		{
			this["Version"] = (ulong)unVersion;
			LittleVersion = usLittleVersion;
			Client.RegisterUpdatedEvent += (_, e) => { if (e.RegisterName == "ForceDataFlash") OnForceDataFlash(); };
		}

		/// <summary>
		/// Version (major &lt;&lt; 8 | minor) of the little code the device holds.
		/// </summary>
		public ushort LittleVersion { get; private set; }

		public byte[] Flash
		{
			get { lock (m_aucFlash) return [.. m_aucFlash]; }
		}

		/// <summary>
		/// A failing flash answers every command with the error status (low nibble F).
		/// </summary>
		public bool IsFlashFailing { get; set; }

		private void OnForceDataFlash()
		{
			byte[] aucPointer = (byte[])this["FlashPointer"];
			if (aucPointer[4] != 0x55 || aucPointer[5] != 0xAA) return;
			int nCommand = aucPointer[0] & 0x3F;
			int nOffset = (int)(BitConverter.ToUInt32(aucPointer, 0) & ~0x3Fu);
			if (IsFlashFailing)
			{
				this["FlashPointer"] = new byte[] { (byte)(aucPointer[0] | 0x0F), aucPointer[1], aucPointer[2], aucPointer[3], 0x55, 0xAA };
				return;
			}
			lock (m_aucFlash)
			{
				switch (nCommand)
				{
					case 0x02:
						while (m_aucFlash.Count < nOffset + PACKETSIZE) m_aucFlash.Add(0xFF);
						for (int i = 0; i < 4; i++)
						{
							byte[] aucData = (byte[])this["FlashData" + i];
							for (int j = 0; j < 16; j++) m_aucFlash[nOffset + 16 * i + j] = aucData[j];
						}
						break;
					case 0x01:
						for (int i = 0; i < 4; i++)
						{
							this["FlashData" + i] = Enumerable.Range(nOffset + 16 * i, 16).Select(n => n < m_aucFlash.Count ? m_aucFlash[n] : (byte)0xFF).ToArray();
						}
						break;
					case 0x06:
						// "TorsaNex" also begins "TorsaNex32": the PIC signature is looked for last.
						Restart(ImageVersion("TorsaNex32", 10) ?? ImageVersion("ixvaRiaBg", 12) ?? ImageVersion("TorsaNex", 8, 6, 7));
						break;
					case 0x26:
						LittleVersion = ImageVersion("ixvaRiaLt", 12) ?? LittleVersion;
						Restart((ushort)(LittleVersion | 0x80));
						break;
					case 0x16:
						Restart((ushort)(LittleVersion | 0x80));
						break;
				}
			}
		}

		/// <summary>
		/// Firmware version (major &lt;&lt; 8 | minor) in the header of the flashed image: the header follows the signature
		/// at nHeaderOffset, and holds the major and minor numbers at its bytes nMajorAt and nMinorAt (5 and 4 in the
		/// little-endian ARM headers, 6 and 7 in the big-endian PIC one).
		/// </summary>
		private ushort? ImageVersion(string szSignature, int nHeaderOffset, int nMajorAt = 5, int nMinorAt = 4)
		{
			byte[] aucImage = [.. m_aucFlash];
			byte[] aucSignature = Encoding.ASCII.GetBytes(szSignature);
			int nAt = aucImage.AsSpan().IndexOf(aucSignature);
			return nAt < 0 || nAt + nHeaderOffset + 12 > aucImage.Length ? null
				: (ushort)(aucImage[nAt + nHeaderOffset + nMajorAt] << 8 | aucImage[nAt + nHeaderOffset + nMinorAt]);
		}

		/// <summary>
		/// Reboots into the given firmware version: silent a moment, then the new version, hardware version unchanged.
		/// </summary>
		private void Restart(ushort? usVersion)
		{
			if (usVersion == null) return;
			IsAnswering = false;
			this["Version"] = ((ulong)this["Version"] & 0xFFFF0000UL) | usVersion.Value;
			_ = Task.Delay(SILENCE).ContinueWith(_ => IsAnswering = true);
		}
	}
}
