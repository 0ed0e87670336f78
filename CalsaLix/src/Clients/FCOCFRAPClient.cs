/*
 * Runs a small register server on a port. The constructor starts a background loop that reads
 * bytes, splits them into frames with ValidateRequest, and sends the frames addressed to this node
 * to HandleRequest. HandleRequest looks up registers that AddRegister stored, by address. Reads
 * encode a register's value into the answer and writes decode request bytes into it. Answers to
 * frames that arrive together are queued and sent in one PutData. Register updates are raised
 * again as RegisterUpdatedEvent, carrying the register's name, until Dispose cancels the loop and
 * detaches the handlers.
 */
using CalsaLix.EventArguments;
using CalsaLix.Enums;
using CalsaLix.Tools;
using CalsaLix.Types;
using CalsaLix.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Runtime.CompilerServices;

namespace CalsaLix.Clients
{
	public class FCOCFRAPClient : IDisposable
	{
		#region === Const, enum ===
		/// <summary>
		/// Outcome of ValidateRequest. Every result but Incomplete comes with the frame length,
		/// which tells the caller how many bytes to consume or skip.
		/// </summary>
		protected enum EValidationResult
		{
			Incomplete = 0,
			NotForUs = 1,
			BadChecksum = 2,
			Valid = 3,
		}
		#endregion
		#region === Constructor, destructor ===

		public FCOCFRAPClient(int nNumberOfRegisters, int nBufferSize, FCOIPort oComPort, int nLocalAddress)
		{
			if (nBufferSize > 0x0F_FF_FF_FF)
			{ throw new ArgumentOutOfRangeException(nameof(nBufferSize), "Max buffer size is 268'435'455"); }
			
			// Concurrency level 2, with the register count as initial capacity. Keys are register
			// names.
			m_oRegistersList = new ConcurrentDictionary<string, FCOCRegisterLocal>(2, nNumberOfRegisters);
			m_nBufferSize = nBufferSize;
			m_oComPort = oComPort;
			m_nLocalAddress = nLocalAddress;
			m_oCts = new CancellationTokenSource();

			_ = Task.Run(async () =>
			{
				while (!m_oCts.IsCancellationRequested)
				{
					// Each pass starts with fresh buffers. If the receive buffer fills without a
					// complete frame, the inner loop ends and the held bytes and any queued
					// answers are dropped.
					byte[] aucBuffer = new byte[nBufferSize];
					byte[] aucAnswer = new byte[nBufferSize];
					int nReceivedByteCount = 0;
					int nNextIndex = 0;
					int nAnswerIndex = 0;

					while (nReceivedByteCount < aucBuffer.Length && !m_oCts.IsCancellationRequested)
					{
						// GetData appends after the bytes already held and returns how many it
						// added.
						nReceivedByteCount += m_oComPort.GetData(aucBuffer, nReceivedByteCount, aucBuffer.Length - nReceivedByteCount);
						if (nReceivedByteCount > 0)
						{
							(EValidationResult eValidationResult, nNextIndex, int nSize, int nSizeByteCount) = ValidateRequest(aucBuffer, nReceivedByteCount);
							switch (eValidationResult)
							{
								case EValidationResult.Incomplete:
									// The held bytes stay in place, so the next read appends the
									// rest of the frame to them.
									await Task.Delay(1);
									break;
								case EValidationResult.Valid:
									byte[] aucRequest = new byte[nNextIndex];
									Array.Copy(aucBuffer, aucRequest, nSize + 2 + nSizeByteCount);
									byte[] aucOneAnswer;
									try
									{
										// The room left shrinks by the answers already queued in
										// aucAnswer, so all answers for one burst of frames fit in
										// a single buffer.
										aucOneAnswer = HandleRequest(aucRequest, nSize, nSizeByteCount, m_nBufferSize - nAnswerIndex);
									}
									catch (NotSupportedException)
									{
										// A request with an unknown command or action code is skipped without an answer.
										aucOneAnswer = [];
									}
									Array.Copy(aucOneAnswer, 0, aucAnswer, nAnswerIndex, aucOneAnswer.Length);
									nAnswerIndex += aucOneAnswer.Length;
									// If bytes follow this frame, they move to the front and the
									// answer stays queued. Queued answers are sent only once no
									// leftover bytes remain.
									if (nNextIndex < nReceivedByteCount)
									{
										Array.Copy(aucBuffer, nNextIndex, aucBuffer, 0, nReceivedByteCount - nNextIndex);
										nReceivedByteCount -= nNextIndex;
									}
									else
									{
										if (nAnswerIndex > 0) m_oComPort.PutData(aucAnswer, 0, nAnswerIndex);
										nReceivedByteCount = 0;
										nAnswerIndex = 0;
									}
									nNextIndex = 0;
									break;
								case EValidationResult.NotForUs:
								case EValidationResult.BadChecksum:
									// Frames for another address or with a bad checksum are skipped without an answer.
									Array.Copy(aucBuffer, nNextIndex, aucBuffer, 0, nReceivedByteCount - nNextIndex);
									nReceivedByteCount -= nNextIndex;
									nNextIndex = 0;
									break;
							}
						}
						else
						{
							await Task.Delay(10);
						}
					}
				}
				// The task disposes the token source after cancellation ends the loop; DoDispose
				// only cancels it.
				m_oCts.Dispose();
			});
		}
		/// <summary>
		/// Destructor
		/// </summary>
		~FCOCFRAPClient()
		{
			DoDispose();
		}

		public void Dispose()
		{
			DoDispose();
			GC.SuppressFinalize(this);
		}
		#endregion

		public event EventHandler<FCOCLocalRegisterUpdatedEventArgs> RegisterUpdatedEvent;

		#region === Public Methods =============================================
		public virtual void AddRegister(string szRegisterName, int nRegisterAddress, int nRegisterSize, FCOERegisterAccessType eRegisterAccessType,
			FCOERegisterDataType eDataType, object oInitialValue, FCOTBeforeReadDelegate oBeforeReadDelegate = null)
		{
			// A request carries the byte count in the low 5 bits of its command byte, hence the
			// limit of 31.
			if (nRegisterSize > 31)
			{ throw new ArgumentOutOfRangeException(nameof(nRegisterSize), "Max register size is 31 bytes"); }

			FCOCRegisterLocal oRegister = new FCOCRegisterLocal(nRegisterAddress, nRegisterSize, eRegisterAccessType, eDataType, oBeforeReadDelegate);

			// A duplicate name is only logged, and the existing register is kept. Addresses are
			// not checked for uniqueness, and HandleRequest uses the first register it finds at an
			// address.
			if (!m_oRegistersList.TryAdd(szRegisterName, oRegister))
			{
				Console.Error.WriteLine($"{GetType().Name} - {nameof(AddRegister)}: A register with Key = {szRegisterName} already exists.");
			}
			else
			{
				// The value is set before subscribing, so this initial assignment is not relayed
				// through OnRegisterUpdated.
				oRegister.Value = oInitialValue;
				oRegister.RegisterUpdatedEvent += OnRegisterUpdated;
			}
		}
		#endregion // Public Methods

		#region === Event Handlers =============================================

		#endregion // Event Handlers

		#region === Private Methods ============================================
		/// <summary>
		/// A frame is byte 0 (the address), byte 1, a size field of nSizeByteCount bytes from index
		/// 2, then nSize bytes ending in 0xE3 and a checksum. Example: nSize 6 with a 1-byte size
		/// field gives 9 bytes, with the marker at index 7 and the checksum at index 8, equal to
		/// the low byte of the sum of indices 0 to 7.
		/// </summary>
		private (EValidationResult, int, int, int) ValidateRequest(byte[] aucBuffer, int nReceivedByteCount)
		{
			if (nReceivedByteCount < 7)
			{
				return (EValidationResult.Incomplete, 0, 0, 0);
			}

			var (nSize, nSizeByteCount) = FCOCRAPTools.ByteArrayToSize(aucBuffer, 2);
			if (nSize + 2 + nSizeByteCount > nReceivedByteCount)
			{
				return (EValidationResult.Incomplete, nReceivedByteCount, 0, 0);
			}

			// The address is checked before the checksum, so a frame for another node is skipped
			// whole even if it is corrupted.
			if (aucBuffer[0] != m_nLocalAddress)
			{
				return (EValidationResult.NotForUs, nSize + 2 + nSizeByteCount, 0, 0);
			}

			uint nChecksumComputed = 0;
			for (int nCpt = 0; nCpt < nSize + 2 + nSizeByteCount - 1; nCpt++)
			{
				nChecksumComputed += aucBuffer[nCpt];
			}

			if ((aucBuffer[nSize + 2 + nSizeByteCount - 2] != 0xE3) || ((nChecksumComputed & 0xFF) != aucBuffer[nSize + 2 + nSizeByteCount - 1]))
			{
				return (EValidationResult.BadChecksum, nSize + 2 + nSizeByteCount, 0, 0);
			}

			return (EValidationResult.Valid, nSize + 2 + nSizeByteCount, nSize, nSizeByteCount);
		}
		private byte[] HandleRequest(byte[] aucRequest, int nSize, int nSizeByteCount, int nRemainingSpace)
		{
			int nCurIndex = 2 + nSizeByteCount;
			// The answer header swaps the request's first two bytes; the size field is inserted
			// after them at the end.
			List<byte> aucResponse = [aucRequest[1], aucRequest[0]];
			// This overhead is reserved in every room check: 6 bytes, plus one at each buffer-size
			// threshold 0x80, 0x4000 and 0x200000. A 256-byte buffer gives 7.
			int nSizeLength = 6;
			if (m_nBufferSize >= 0x80 && m_nBufferSize < 0x4000)
			{ nSizeLength = 7; }
			if (m_nBufferSize >= 0x4000 && m_nBufferSize < 0x20_0000)
			{ nSizeLength = 8; }
			if (m_nBufferSize >= 0x20_0000)
			{ nSizeLength = 9; }

			bool isFrameOverflow = false;
			// Items are read up to the trailing 0xE3 and checksum. The top 3 bits of a command
			// byte pick the operation (000 read, 010 write, 111 action), and the low 5 bits give
			// the byte count.
			while (nCurIndex < aucRequest.Length - 2 && !isFrameOverflow)
			{
				// Read req.
				if ((aucRequest[nCurIndex] & 0xE0) == 0)
				{
					int nNbRequested = aucRequest[nCurIndex] & 0x1F;
					int nRegAddress = aucRequest[++nCurIndex];
					FCOCRegisterLocal oRegister = m_oRegistersList.Values.FirstOrDefault(oReg => oReg.Address == nRegAddress);

					// A read is answered only for a matching size, a non-null value and access
					// other than W or FCT. Any other read gets 0xE0 followed by the address.
					if (oRegister is not null && oRegister.Value is not null && oRegister.Size == nNbRequested &&
						oRegister.AccessType != FCOERegisterAccessType.W && oRegister.AccessType != FCOERegisterAccessType.FCT)
					{
						if (aucResponse.Count + nSizeLength + nNbRequested <= nRemainingSpace)
						{
							byte[] aucDataToSend = oRegister.Encode(oRegister.Value, true);
							aucResponse.Add((byte)(0x20 | (nNbRequested & 0x1F)));
							aucResponse.Add((byte)nRegAddress);
							// Exactly the announced byte count: a shorter value is padded with zeros, a longer one cut.
							for (int nCpt = 0; nCpt < nNbRequested; nCpt++)
							{
								aucResponse.Add(nCpt < aucDataToSend.Length ? aucDataToSend[nCpt] : (byte)0);
							}
						}
						else
						{
							// 0xE4 ends the answer early, and the remaining items are not
							// processed.
							aucResponse.Add(0xE4);
							isFrameOverflow = true;
						}
					}
					else
					// Reserved for future use considered as invalid ...
					{
						if (aucResponse.Count + nSizeLength <= nRemainingSpace)
						{
							aucResponse.Add(0xE0);
							aucResponse.Add((byte)nRegAddress);
						}
						else
						{
							aucResponse.Add(0xE4);
							isFrameOverflow = true;
						}
					}
				}
				// Write Req
				else if ((aucRequest[nCurIndex] & 0xE0) == 0x40)
				{
					int nNbRequested = aucRequest[nCurIndex] & 0x1F;
					int nRegAddress = aucRequest[++nCurIndex];
					FCOCRegisterLocal oRegister = m_oRegistersList.Values.FirstOrDefault(oReg => oReg.Address == nRegAddress);
					if (oRegister is not null && oRegister.Size == nNbRequested && oRegister.AccessType != FCOERegisterAccessType.R)
					{
						// ++nCurIndex runs before the range end is computed, so the slice is
						// exactly the data bytes after the address. The next line leaves nCurIndex
						// on the last data byte. A successful write adds nothing to the answer.
						oRegister.Value = oRegister.Decode(aucRequest[++nCurIndex..(nCurIndex + nNbRequested)], true);
						nCurIndex += nNbRequested - 1;
					}
					else
					{
						if (aucResponse.Count + nSizeLength <= nRemainingSpace)
						{
							aucResponse.Add(0xE0);
							aucResponse.Add((byte)nRegAddress);
							// Skips the rejected write's data bytes.
							nCurIndex += nNbRequested;
						}
						else
						{
							aucResponse.Add(0xE4);
							isFrameOverflow = true;
						}
					}
				}
				// Action request
				else if ((aucRequest[nCurIndex] & 0xE0) == 0xE0)
				{
					switch (aucRequest[nCurIndex])
					{
						// 0xE1 is answered with 0xE2, followed by the byte that comes after it.
						case 0xE1:
							if (aucResponse.Count + nSizeLength <= nRemainingSpace)
							{
								aucResponse.Add(0xE2);
								aucResponse.Add(aucRequest[++nCurIndex]);
							}
							else
							{
								aucResponse.Add(0xE4);
								isFrameOverflow = true;
							}
							break;
						default:
							// This throw drops the whole answer for the frame, including the items
							// already answered.
							throw new NotSupportedException();
					}
				}
				else
				{
					throw new NotSupportedException();
				}
				nCurIndex++;
			}

			// The size is taken before insertion, so it counts the header and the items. With 0xE3
			// and the checksum appended, a size of 6 and a 1-byte field make a 9-byte frame, the
			// same rule ValidateRequest applies.
			uint nSizeToSend = (uint)aucResponse.Count;
			byte[] aucSizeTableToSend = FCOCRAPTools.SizeToByteArray(nSizeToSend);
			int nInsertIndex = 2;
			foreach (byte bSizeByte in aucSizeTableToSend)
			{
				aucResponse.Insert(nInsertIndex++, bSizeByte);
			}

			// The checksum is the low byte of the sum of all bytes up to and including 0xE3, the
			// same check ValidateRequest makes.
			aucResponse.Add(0xE3);
			uint nCrc = 0;
			for (int nCpt = 0; nCpt < aucResponse.Count; nCpt++)
			{
				nCrc += aucResponse[nCpt];
			}
			aucResponse.Add((byte)(nCrc & 0xFF));

			return aucResponse.ToArray();
		}

		/// <summary>
		/// Cancelling ends the receive loop at its next check. Any exception here is swallowed.
		/// </summary>
		private protected virtual void DoDispose(CancellationTokenSource oLastComTimeout = null)
		{
			if (!m_isDisposed)
			{
				try
				{
					m_oCts?.Cancel();
					foreach (FCOCRegisterLocal oRegister in m_oRegistersList.Values)
					{
						oRegister.RegisterUpdatedEvent -= this.OnRegisterUpdated;
					}
				}
				catch { }
			}
		}
		protected void OnRegisterUpdated(object oSource, object oValue)
		{
			if (oSource is FCOCRegisterLocal oRegLoc)
			{
				// Finds the register's name by reference; a register no longer in the dictionary
				// yields a null name.
				RegisterUpdatedEvent?.Invoke(this, new FCOCLocalRegisterUpdatedEventArgs(m_oRegistersList.FirstOrDefault(oReg => oReg.Value == oRegLoc).Key, oValue));
			}
		}
		#endregion // Private Methods

		#region === Static & Public Fields =====================================

		#endregion // Static & Public Fields

		#region === Private Fields =============================================
		private FCOIPort m_oComPort;
		private CancellationTokenSource m_oCts;
		/// <summary>
		/// Compared with byte 0 of each incoming frame.
		/// </summary>
		private int m_nLocalAddress;
		private protected readonly ConcurrentDictionary<string, FCOCRegisterLocal> m_oRegistersList;
		/// <summary>
		/// The size of both the receive buffer and the answer buffer, and the limit for one burst
		/// of answers.
		/// </summary>
		private protected int m_nBufferSize;
		#endregion // Private Fields

		private bool m_isDisposed = false;
	}// class
}
