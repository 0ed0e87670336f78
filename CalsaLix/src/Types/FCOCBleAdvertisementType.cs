/*
 * Describes one kind of advertisement by its version, 16-bit type and 16-bit model, together with
 * the class that CreateInstanceBinder instantiates for it.
 */
using System;


namespace CalsaLix.Types
{
    public class FCOCBleAdvertisementType
    {
        public FCOCBleAdvertisementType(byte ucVersion, ushort usType, ushort usModel, Type oType)
        {
            Version = ucVersion;
            Type = usType;
            Model = usModel;

            AdvertisementType = oType;
        }

        /// <summary>
        /// The packed value holds the type in its high 16 bits and the model in its low 16 bits, so
        /// 0x00030001 gives type 3 and model 1.
        /// </summary>
        public FCOCBleAdvertisementType(byte ucVersion, uint unTypeModel, Type oType) : this(ucVersion, (ushort)(unTypeModel >> 16), (ushort)(unTypeModel & 0xFFFF), oType) //model
        {
            
        }

        public byte Version { get; }
        public ushort Type { get; }
        public ushort Model { get; }
        /// <summary>
        /// Repacks Type and Model the same way the packed constructor unpacks them.
        /// </summary>
        public uint TypeModel => (((uint)Type) << 16) | (((uint)Model) & 0xFFFF);
        public Type AdvertisementType { get; }
    }
}
