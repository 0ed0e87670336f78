using System;
using System.Collections;
using CalsaLix.Enums;

namespace CalsaLix.Types
{
    /// <summary>
    /// Register mirrored from a device, remembering the last value read and written.
    /// </summary>
    internal class FCOCRegisterDevice : FCOCRegisterBase
    {

        public bool IsAutoReadEnabled { get; set; }
        public object GeneralCallbackParameter { get; }
        public FCOCRegisterDevice AutoReadPreWrite { get; }

        public object LastDataWritten { get; private set; }
        public object LastDataRead { get; private set; }

        public FCOCRegisterDevice(int nAddress, int nSize, FCOERegisterAccessType eAccessType, FCOERegisterDataType eDataType, bool isAutoReadEnabled, object oAutoReadCallbackParameter = default(object), FCOCRegisterDevice oAutoReadPreWrite = default(FCOCRegisterDevice))
            : base(nAddress, nSize, eAccessType, eDataType)
        {
            IsAutoReadEnabled = isAutoReadEnabled;
            object oVal = null;
            GeneralCallbackParameter = oAutoReadCallbackParameter;
            AutoReadPreWrite = oAutoReadPreWrite;

            
            // Function registers (access FCT) keep null; others start at the zero value of their
            // data type so readers see a typed default.
            if (eAccessType != FCOERegisterAccessType.FCT)
            {
                switch (eDataType)
                {
                    case FCOERegisterDataType.INT: oVal = 0L; break;
                    case FCOERegisterDataType.UINT: oVal = 0UL; break;
                    // BitArray and byte array defaults are sized to the register.
                    case FCOERegisterDataType.BIN: oVal = new BitArray(Size * 8); break;
                    case FCOERegisterDataType.TEXT: oVal = ""; break;
                    case FCOERegisterDataType.ARRAY: oVal = new byte[Size]; break;
                    case FCOERegisterDataType.PERCENT:
                    case FCOERegisterDataType.FIXEDP_50_50:
                    case FCOERegisterDataType.FIXEDP_25_75:
                    case FCOERegisterDataType.FIXEDP_75_25:
                        oVal = 0.0; break;
                    default: break;
                }
                LastDataRead = oVal;
                LastDataWritten = oVal;
            }
        }

        /// <summary>
        /// Store the last value written to the register.
        /// </summary>
        /// <param name="oValue">Value written.</param>
        public void SetLastDataToWrite(object oValue)
        {
            LastDataWritten = oValue;
        }

        /// <summary>
        /// Set data from a read request.
        /// </summary>
        /// <param name="aucValue">byte array from the request.</param>
        /// <param name="isLittleEndian">Byte order of aucValue.</param>
        /// <returns>Decoded value</returns>
        /// <exception cref="ArgumentOutOfRangeException">aucValue length do not match the register size.</exception>
        public object SetDataRead(byte[] aucValue, bool isLittleEndian = true)
        {
            // Decode may reverse aucValue in place when isLittleEndian is false.
            LastDataRead = Decode(aucValue, isLittleEndian);
            return LastDataRead;
        }
    }
}
