using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using CalsaLix.Enums;

namespace CalsaLix.Types
{
    /// <summary>
    /// This class representing a Register is not as ambitious as the similar classes 
    /// for higher levels (in particular for the FRAP device), so that it is possible to have 
    /// registers of any size.
    /// </summary>
    internal abstract class FCOCRegisterBase
    {
        public int Address { get; }
        public int Size { get; }
        public FCOERegisterAccessType AccessType { get; }
        public FCOERegisterDataType DataType { get; }
        public Type ExpectedType { get; }
        
        private readonly object m_oMethodLock = new object();


        /// <summary>
        /// Register constructor.
        /// </summary>
        /// <param name="nAddress">Address of the Register (on MODBUS, this is the number of the Holding Register)</param>
        /// <param name="nSize">Size of the Register, in bytes. Must be in conformance with eDataType.</param>
        /// <param name="eAccessType">Define if the Register is read-only(R), write-only(W) or both(RW)</param>
        /// <param name="eDataType">Define the type of Data of the Register</param>
        /// <exception cref="ArgumentOutOfRangeException">nSize is negative.</exception>
        /// <exception cref="ArgumentException">Size is greater than 8 for a numeric data type, or not 0 for a function.</exception>
        protected FCOCRegisterBase(int nAddress, int nSize, FCOERegisterAccessType eAccessType, FCOERegisterDataType eDataType)
        {
            // A size of zero is allowed; only function registers (access FCT) require it.
            if (nSize < 0) throw new ArgumentOutOfRangeException(nameof(nSize), "Register size cannot be negative !");
            if (eAccessType == FCOERegisterAccessType.FCT && nSize > 0) throw new ArgumentException("Function size must be 0 !", nameof(nSize));

            switch (eDataType)
            {
                case FCOERegisterDataType.INT:
                case FCOERegisterDataType.UINT:
                case FCOERegisterDataType.PERCENT:
                case FCOERegisterDataType.FIXEDP_50_50:
                case FCOERegisterDataType.FIXEDP_25_75:
                case FCOERegisterDataType.FIXEDP_75_25:
                    // Numeric types are decoded through a 64-bit value, so they cannot exceed 8
                    // bytes.
                    if (nSize > 8) throw new ArgumentException($"Size of register type {eDataType} must be <=8 !", nameof(nSize)); break;
            }

            Address = nAddress;
            Size = nSize;
            AccessType = eAccessType;
            DataType = eDataType;
            ExpectedType = DataType.GetObjectType();
        }

        /// <summary>
        /// Converts raw register bytes to a value of ExpectedType; length must equal Size.
        /// </summary>
        public object Decode(byte[] aucValue, bool isLittleEndian = true)
        {
            if (aucValue.Length != Size) throw new ArgumentOutOfRangeException(nameof(aucValue), "aucValue length must equal register size");
            // Big-endian input is reversed in place, so the caller's array is changed.
            if (!isLittleEndian) Array.Reverse(aucValue);

            return DataType switch
            {
                FCOERegisterDataType.INT => this.ArrayTo<long>(aucValue),
                FCOERegisterDataType.UINT => this.ArrayTo<ulong>(aucValue),
                FCOERegisterDataType.PERCENT => (this.ArrayTo<ulong>(aucValue) * 100UL) / Math.Pow(2, Size * 8),
                FCOERegisterDataType.FIXEDP_50_50 => this.ArrayTo<ulong>(aucValue) / Math.Pow(2, 8 * Size / 2),
                FCOERegisterDataType.FIXEDP_25_75 => this.ArrayTo<ulong>(aucValue) / Math.Pow(2, 24 * Size / 4),
                FCOERegisterDataType.FIXEDP_75_25 => this.ArrayTo<ulong>(aucValue) / Math.Pow(2, 8 * Size / 4),
                FCOERegisterDataType.BIN       => AsBitArray(),
                FCOERegisterDataType.TEXT      => Encoding.ASCII.GetString(aucValue, 0, Size),
                FCOERegisterDataType.ARRAY     => aucValue,
                _ => throw new NotSupportedException($"Register type @ {Address} is not supported."),
            };

            BitArray AsBitArray()
            {
                BitArray oArray = new BitArray(Size * 8);

                for (int i = 0; i < Size; i++)
                {
                    byte ucValue = aucValue[i];
                    for (int j = 0; j < 8; j++)
                    {
                        // Bit j of byte i maps to index 8*i + j, least significant bit first.
                        if ((ucValue & (1 << j)) == (1 << j)) oArray.Set(8 * i + j, true);
                    }
                }
                return oArray;
            }
        }

        public byte[] Encode(object oValue, bool isLittleEndian = true)
        {
            ArgumentNullException.ThrowIfNull(oValue);
            
            try
            {
                // The value is first converted to ExpectedType so the casts below match.
                oValue = Convert.ChangeType(oValue, ExpectedType);
            }
            catch
            {
                throw new ArgumentException($"{nameof(oValue)} type is not compatible with the register " +
                    $"@ 0x{Address:X2}. It should be {ExpectedType}", nameof(oValue));
            }

            byte[] aucValue = DataType switch
            {
                FCOERegisterDataType.INT => this.ArrayFrom((long)oValue),
                FCOERegisterDataType.UINT => this.ArrayFrom((ulong)oValue),
                FCOERegisterDataType.PERCENT => this.ArrayFrom((long)(Math.Pow(2, Size * 8) * (double)oValue / 100)),
                FCOERegisterDataType.BIN => AsByteArray((BitArray)oValue),
                FCOERegisterDataType.TEXT => 
                    ((string)oValue).Length > Size ? 
                    Encoding.ASCII.GetBytes(((string)oValue).Substring(0, Size)) :
                    Encoding.ASCII.GetBytes((string)oValue),
                FCOERegisterDataType.ARRAY => (byte[])oValue,
                FCOERegisterDataType.FIXEDP_50_50 => this.ArrayFrom((long)((double)oValue * Math.Pow(2, (8 * Size / 2)))),
                FCOERegisterDataType.FIXEDP_25_75 => this.ArrayFrom((long)((double)oValue * Math.Pow(2, (24 * Size / 4)))),
                FCOERegisterDataType.FIXEDP_75_25=> this.ArrayFrom((long)((double)oValue * Math.Pow(2, (8 * Size / 4)))),
                _   => throw new NotSupportedException($"Register type @ {Address} is not supported."),
            };

            if (!isLittleEndian) Array.Reverse(aucValue);
            return aucValue;

            byte[] AsByteArray(BitArray oArray)
            {
                byte[] aucBytes = new byte[Size];

                for (int i = 0; i < Size; i++)
                {
                    byte ucValue = 0;
                    for (int j = 0; j < 8; j++)
                    {
                        if (oArray.Get(8 * i + j)) ucValue |= (byte)(1 << j);
                    }
                    aucBytes[i] = ucValue;
                }
                return aucBytes;
            }
        }

        /// <summary>
        /// Values shorter than 8 bytes are padded on the high side before the little-endian read:
        /// with zeros, or with ones for a negative INT value, so INT values are sign-extended.
        /// </summary>
        private T ArrayTo<T>(byte[] aucValue) where T : struct
        {
            if (Size < 8)
            {
                byte[] aucTempArray = new byte[8];
                if (DataType == FCOERegisterDataType.INT && Size > 0 && (aucValue[Size - 1] & 0x80) != 0) Array.Fill(aucTempArray, (byte)0xFF);
                Array.Copy(aucValue, aucTempArray, Size);
                aucValue = aucTempArray;
            }

            return MemoryMarshal.Read<T>(aucValue);
        }

        private byte[] ArrayFrom<T>(T oValue) where T : struct
        {
            byte[] aucArray = new byte[8];

            MemoryMarshal.Write(aucArray, in oValue);

            // Keeps the low Size bytes of the little-endian 64-bit value, dropping higher bytes.
            return (aucArray.AsSpan()[..Size]).ToArray(); // Copy into a new array that is Size long.
        }

    }
}
