/*
 * HandleRequest refuses reads of W or FCT registers and writes to R registers.
 */
namespace CalsaLix.Enums
{
	public enum FCOERegisterAccessType
	{
		FCT = 0,
		R,
		W,
		RW
	}
}
