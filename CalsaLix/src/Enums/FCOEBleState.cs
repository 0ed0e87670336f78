/*
 * Power, availability and permission states of the Bluetooth adapter.
 */
namespace CalsaLix.Enums
{
    public enum FCOEBleState
    {
        Off,
        On,
        TurningOff,
        TurningOn,
        UnAuthorized,
        Unavailable,
        Unknown
    }
}
