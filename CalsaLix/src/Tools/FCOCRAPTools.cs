using CalsaLix.Types;

namespace CalsaLix.Tools
{
	/// <summary>
	/// Encoding helpers shared by the FRAP master and slave.
	/// </summary>
	public static class FCOCRAPTools
	{
		/// <summary>
		/// FRAP size field: 7 bits a byte, low group first, bit 7 set when more bytes follow (1 to 4 bytes).
		/// </summary>
		public static byte[] SizeToByteArray(uint unSize)
		{
			List<byte> aucSize = [];
			do
			{
				byte ucByte = (byte)(unSize & 0x7F);
				unSize >>= 7;
				if (unSize != 0) ucByte |= 0x80;
				aucSize.Add(ucByte);
			} while (unSize != 0 && aucSize.Count < 4);
			return aucSize.ToArray();
		}

		/// <summary>
		/// Reads the FRAP size field at nIndex; returns the size and how many bytes the field takes.
		/// </summary>
		public static (int nSize, int nSizeByteCount) ByteArrayToSize(byte[] aucBuffer, int nIndex)
		{
			int nSize = 0;
			int nSizeByteCount = 0;
			while (nSizeByteCount < 4 && nIndex + nSizeByteCount < aucBuffer.Length)
			{
				byte ucByte = aucBuffer[nIndex + nSizeByteCount];
				nSize |= (ucByte & 0x7F) << (7 * nSizeByteCount++);
				if ((ucByte & 0x80) == 0) break;
			}
			return (nSize, nSizeByteCount);
		}

		/// <summary>
		/// Writes a write block [0x40 | Size][Address][Size bytes of the value] at nOffset; a function
		/// register gets [0x40][Address] only. Returns the offset after the block.
		/// </summary>
		internal static int FillBufferWithData(FCOCRegisterDevice oRegister, object? oValue, byte[] aucBuffer, int nOffset)
		{
			aucBuffer[nOffset++] = (byte)(0x40 | (oRegister.Size & 0x1F));
			aucBuffer[nOffset++] = (byte)oRegister.Address;
			if (oValue != null && oRegister.Size > 0)
			{
				byte[] aucValue = oRegister.Encode(oValue, true);
				Array.Clear(aucBuffer, nOffset, oRegister.Size);
				Array.Copy(aucValue, 0, aucBuffer, nOffset, Math.Min(aucValue.Length, oRegister.Size));
				nOffset += oRegister.Size;
			}
			return nOffset;
		}

		/// <summary>
		/// Decodes the Size bytes at nIndex into the register's last read value.
		/// </summary>
		internal static (int nNextIndex, object oValue) GetDataFromBuffer(FCOCRegisterDevice oRegister, byte[] aucBuffer, int nIndex)
		{
			object oValue = oRegister.SetDataRead(aucBuffer[nIndex..(nIndex + oRegister.Size)], true);
			return (nIndex + oRegister.Size, oValue);
		}
	}
}
