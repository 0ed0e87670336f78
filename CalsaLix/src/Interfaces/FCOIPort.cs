/*
 * Byte-stream port. PutData sends a slice of a buffer, and GetData fills one and returns the byte
 * count it read.
 */
using CalsaLix.Enums;
using System;

namespace CalsaLix.Interfaces
{
	/// <summary>
	/// Interface that defines how a port should behave.
	/// </summary>
	public interface FCOIPort: IDisposable
	{
		#region === Accessors ==================================================
		FCOEPortState State { get; }
		#endregion // Accessors

		bool PutData(byte[] aucBuffer, int nOffset, int nLength);
		int GetData(byte[] aucBuffer, int nOffset, int nLength);
		int GetData(byte[] aucBuffer, int nOffset, int nLength, int nTimeout);
		void DiscardInputBuffer();
	}
}
