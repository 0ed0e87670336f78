/*
 * Decodes an interface description from raw bytes: the interface kind from the high nibble of the
 * first byte, three flags from the low bits of a status byte, plus an address and a maximum packet
 * size.
 */
using CalsaLix.Enums;

namespace CalsaLix.Types
{
    public class FCOCInterfaceInfo
    {
        

        public FCOEInterfaceType InterfaceType { get; private set; }
        public bool IsTheInterfaceToCommunicate { get; private set; }
        public bool IsFrap { get; private set; }
        public bool IsRoutable { get; private set; }
        public byte Address { get; private set; }
        public ushort MaxPacketSize { get; private set; }

        public FCOCInterfaceInfo(byte ucInterfaceType, byte ucBitStatus = 0, byte ucAdd = 0, ushort usMaxSize = 0)
        {
            // Only the high nibble selects the kind, so 0x45 gives 4, which is BLE.
            switch ((ucInterfaceType >> 4) & 0x0F)
            {
                // NONE and unknown kinds return early, leaving every flag false and the address
                // and size at 0.
                case 0: InterfaceType = FCOEInterfaceType.NONE; return;
                case 1: InterfaceType = FCOEInterfaceType.I2C; break;
                case 2: InterfaceType = FCOEInterfaceType.IP; break;
                case 3: InterfaceType = FCOEInterfaceType.RS485; break;
                case 4: InterfaceType = FCOEInterfaceType.BLE; break;
                case 5: InterfaceType = FCOEInterfaceType.CAN; break;
                default: InterfaceType = FCOEInterfaceType.UNKNOWN; return;
            }

            // Bit 0 marks the communicating interface, bit 1 FRAP and bit 2 routable; a status of
            // 0x05 sets the first and third only.
            IsTheInterfaceToCommunicate = (ucBitStatus & 0x01) == 0x01;
            IsFrap = (ucBitStatus & 0x02) == 0x02;
            IsRoutable = (ucBitStatus & 0x04) == 0x04;

            Address = ucAdd;
            MaxPacketSize = usMaxSize;
        }
    }
}
