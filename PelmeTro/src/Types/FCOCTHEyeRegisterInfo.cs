using CalsaLix.Enums;

namespace PelmeTro.Types
{
    /// <summary>
    /// Description of one device register.
    /// </summary>
    public class FCOCTHEyeRegisterInfo
    {
        public int Address { get; set; }

        public int Size { get; set; }

        public FCOERegisterAccessType AccessType { get; set; }

        public bool IsAutoReadEnabled { get; set; }

        /// <summary>
        /// Type the application reads the register as.
        /// </summary>
        public Type? TCSType { get; set; }

        /// <summary>
        /// FRAP data type, from TCSType: uint as UINT, int as INT, anything else as raw bytes.
        /// </summary>
        public FCOERegisterDataType DataType => TCSType == typeof(uint) ? FCOERegisterDataType.UINT
                                              : TCSType == typeof(int) ? FCOERegisterDataType.INT
                                              : FCOERegisterDataType.ARRAY;
    }
}
