/*
 * Value encodings; AddRegister passes one to each local register.
 */
namespace CalsaLix.Enums
{
	public enum FCOERegisterDataType
	{
		INT = 0,
		UINT,
		BIN,
		PERCENT,
		TEXT,
		ARRAY,
		FIXEDP_50_50,
		FIXEDP_25_75,
		FIXEDP_75_25
	}
}
