using System.Collections;

namespace CalsaLix.Enums
{
	public static class FCOCRegisterDataTypeExtensions
	{
		/// <summary>
		/// Type of the values a register of this data type holds, as Decode returns them.
		/// </summary>
		public static Type GetObjectType(this FCOERegisterDataType eDataType)
		{
			return eDataType switch
			{
				FCOERegisterDataType.INT => typeof(long),
				FCOERegisterDataType.UINT => typeof(ulong),
				FCOERegisterDataType.BIN => typeof(BitArray),
				FCOERegisterDataType.TEXT => typeof(string),
				FCOERegisterDataType.ARRAY => typeof(byte[]),
				_ => typeof(double),
			};
		}
	}
}
