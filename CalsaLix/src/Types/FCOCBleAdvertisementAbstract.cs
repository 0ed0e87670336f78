/*
 * Turns a raw advertisement payload into a typed object. CreateInstanceBinder looks for a known
 * two-byte company ID at the start and strips it. It then checks the length field and the additive
 * checksum, reads the model and type, and picks the first registered FCOCBleAdvertisementType
 * whose version, type and model match. Through reflection it calls that descriptor's (descriptor,
 * message, company ID) constructor. That constructor chain ends in the protected base constructor,
 * which slices the specific data and the short UUID out of the stripped message and keeps the
 * descriptor that backs Version, Type, Model and TypeModel.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalsaLix.Types
{
    public abstract class FCOCBleAdvertisementAbstract
    {
        public byte[] CompanyID { get; }

       

        /// <summary>
        /// Descriptor that matched this payload; the four version and type properties below read
        /// through it.
        /// </summary>
        protected readonly FCOCBleAdvertisementType m_oBleAdvertisementType;
        public uint Version => m_oBleAdvertisementType.Version;
        public uint Type => m_oBleAdvertisementType.Type;
        public uint Model => m_oBleAdvertisementType.Model;
        public uint TypeModel => m_oBleAdvertisementType.TypeModel;
        protected byte[] SpecificData { get; }

        public byte[] ShortUUID { get; } = new byte[2];

        /// <summary>
        /// aucMessage is the payload with the company ID already removed. Specific data is the
        /// Length-7 bytes starting at index 5, after the info byte and the model and type words.
        /// ShortUUID is the two bytes starting three from the end, just before the trailing
        /// checksum.
        /// </summary>
        protected FCOCBleAdvertisementAbstract(FCOCBleAdvertisementType oAdvType, byte[] aucMessage, byte[] aucCompanyID = null)
        {
            int nDataLength = aucMessage.Length;

            CompanyID = aucCompanyID;

            m_oBleAdvertisementType = oAdvType;

            SpecificData = new byte[nDataLength - 7];
            Array.Copy(aucMessage, 5, SpecificData, 0, SpecificData.Length);
            Array.Copy(aucMessage, aucMessage.Length - 3, ShortUUID, 0, ShortUUID.Length);
        }

        public static FCOCBleAdvertisementAbstract CreateInstanceBinder(List<FCOCBleAdvertisementType> oAdvTypeList, byte[] aucFullMessage, List<byte[]> oCompanyIdsList = null)
        {
            if (aucFullMessage == null) throw new ArgumentNullException(nameof(aucFullMessage), "Null parameter");
            // A null or empty list falls back to a single default company ID.
            if (oCompanyIdsList == null || oCompanyIdsList.Count() < 1) oCompanyIdsList = new List<byte[]>(1) {new byte[] {0x0E,0x07}};

            foreach (byte[] aucCompanyID in oCompanyIdsList)
            {
                // IDs that are not exactly two bytes are skipped, as are IDs that do not match the
                // first two bytes of the message.
                if (aucCompanyID.Length != 2 || aucFullMessage[0] != aucCompanyID[0] || aucFullMessage[1] != aucCompanyID[1])
                {
                    continue;
                }

                // Payload length after the two company ID bytes; it must fall between 7 and 29, the
                // least that the advertisement constructor reads.
                int nDataLength = aucFullMessage.Length - 2;

                //  in the method we check the length reasonability:
                if (nDataLength > 29) throw new Exception("Length should not be bigger than 29");
                if (nDataLength < 7) throw new Exception("Length should not be smaller than 7");

                byte[] aucMessage = new byte[nDataLength];

                Array.Copy(aucFullMessage, 2, aucMessage, 0, nDataLength);

                // The info byte packs the advertisement version in its top 3 bits and, in its low
                // 5 bits, the index of the checksum byte.
                byte ucInfo = aucMessage[0];
                int nLength = ucInfo & 0x1F;
                byte ucAdvVersion = (byte)((ucInfo & 0xE0) >> 5);

                // The checksum must be the last byte. For example, a 12-byte payload needs 11 in
                // the low 5 bits of the info byte.
                if (nLength + 1 != nDataLength) throw new Exception("Length of the signature is not consistent with the DataLength");

                byte ucCheckSum = 0;

                // The byte sum wraps modulo 256. It covers every byte before the checksum,
                // including the info byte.
                for (int i = 0; i < nLength; i++)
                {
                    ucCheckSum += aucMessage[i];
                }

                if (ucCheckSum != aucMessage[nLength]) throw new Exception("Computed checksum is not equal to the embedded checksum");

                // Model and type are little-endian 16-bit words, so bytes 0x34, 0x12 give 0x1234.
                ushort usModel = aucMessage[1];
                usModel += (ushort)(aucMessage[2] << 8);
                ushort usType = aucMessage[3];
                usType += (ushort)(aucMessage[4] << 8);

                // The first descriptor in list order that matches all three fields wins.
                foreach (FCOCBleAdvertisementType oAdvType in oAdvTypeList)
                {
                    if (oAdvType.Version == ucAdvVersion && oAdvType.Type == usType && oAdvType.Model == usModel)
                    {
                        if (oAdvType.AdvertisementType.IsGenericTypeDefinition)
                        {
                            throw new InvalidOperationException("The AdvertisementType must not be a generic definition.");
                        }

                        // Public and non-public instance constructors with that exact parameter
                        // list are both accepted.
                        var oConstructor = oAdvType.AdvertisementType.GetConstructor(
                            System.Reflection.BindingFlags.Public
                            | System.Reflection.BindingFlags.NonPublic
                            | System.Reflection.BindingFlags.Instance,
                            null,
                            new[] { typeof(FCOCBleAdvertisementType), typeof(byte[]), typeof(byte[]) },
                            null) ?? throw new InvalidOperationException("The AdvertisementType does not have a compatible constructor.");

                        // The constructor receives the descriptor, the stripped payload and the
                        // company ID that matched.
                        return typeof(FCOCBleAdvertisementAbstract).IsAssignableFrom(oAdvType.AdvertisementType)
                            ? (FCOCBleAdvertisementAbstract)oConstructor.Invoke(new object[] { oAdvType, aucMessage, aucCompanyID, })
                            : throw new ArgumentException("The supplied type must be a subclass of AbstractProduct");
                    }
                }

                // Once a company ID has matched, no other ID in the list is tried; an unregistered
                // version, type and model gives null.
                return null;
            }

            // No company ID matched the start of the message.
            return null;
        }

    }
}
