using System;
using System.IO;
using System.Linq;

namespace CalsaLix.Types
{
    /// <summary>
    /// Firmware image with its own versions and the minimum firmware and hardware versions it
    /// needs, for one chunk or for a little/big pair.
    /// </summary>
    public class FCOCFirmwareStream
    {
        private Stream m_oStream;

        /// <summary>
        /// Stream containing all chunks of the firmware to load to the device.
        /// Can only be defined once (when constructing the object) !
        /// </summary>
        public Stream Stream
        {
            get => m_oStream;
            set
            {
                // A second assignment throws, including after the constructor set it; a null from
                // the constructor still allows one later assignment.
                if (m_oStream != null) throw new ArgumentException("The stream of this firmware stream is already defined") ;

                m_oStream = value;
            }
        }
        /// <summary>
        /// Firmware model.
        /// </summary>
        public FCOCVersion TypeModel { get; private set; }

        // FIRMWARE VERSIONS

        /// <summary>
        /// Versions of all firmwares. Little chunk first.
        /// </summary>
        public FCOCVersion[] FirmwareVersions { get; private set; }

        
        /// <summary>
        /// Firmware of the little chunk in a dual-chunk firmware set. If there is a single firmware, points toward
        /// the unique version.
        /// </summary>
        public FCOCVersion FirmwareVersionLittle { get; private set; }


        // FIRMWARE MIN VERSIONS

        /// <summary>
        /// Firmware of the big chunk in a dual-chunk firmware set.
        /// This property is null if there is a single firmware.
        /// </summary>
        public FCOCVersion FirmwareVersionBig { get; private set; }


        /// <summary>
        /// Minimum versions of all firmwares. Little chunk first.
        /// </summary>
        public FCOCVersion[] FirmwareMinVersions { get; private set; }

        /// <summary>
        /// Minimal firmware of the little chunk in a dual-chunk firmware set. When there is a single firmware,
        /// the value points to that minimal firmware.
        /// </summary>
        public FCOCVersion FirmwareMinVersionLittle { get; private set; }
        
        /// <summary>
        /// Minimal firmware of the big chunk in a dual-chunk firmware set. This property is null if there is
        /// a single firmware.
        /// </summary>
        public FCOCVersion FirmwareMinVersionBig { get; private set; }


        // HARDWARE VERSIONS

        /// <summary>
        /// Hardware versions of all chunks. Little chunk first.
        /// </summary>
        public FCOCVersion[] HardwareVersions { get; private set; }
        
        /// <summary>
        /// Hardware of the little chunk in a dual-chunk firmware set. If there is no chaining, this property
        /// points to the single hardware version.
        /// </summary>
        public FCOCVersion HardwareVersionLittle { get; private set; }
        
        /// <summary>
        /// Hardware of the big chunk in a dual-chunk firmware set.
        /// This property is null if there is a single firmware.
        /// </summary>
        public FCOCVersion HardwareVersionBig { get; private set; }


        /// <summary>
        /// Minimum versions of all hardware from the firmware stream. Little chunk first.
        /// </summary>
        public FCOCVersion[] HardwareMinVersions { get; private set; }

        /// <summary>
        /// Minimal hardware for the little chunk of the firmware stream.
        /// </summary>
        public FCOCVersion HardwareMinVersionLittle { get; private set; }

        /// <summary>
        /// Minimal hardware for the big chunk of the firmware stream.
        /// </summary>
        public FCOCVersion HardwareMinVersionBig { get; private set; }

        /// <summary>
        /// Single firmware constructor.
        /// </summary>
        public FCOCFirmwareStream(uint unTypeModel, uint unFirmware, uint unFirmwareMin, uint unHardware, uint unHardwareMin, Stream oStream = null)
        {
            // Assigned through the setter so the one-time rule also covers the constructor.
            Stream = oStream;
            TypeModel = new FCOCVersion(unTypeModel);

            FirmwareVersionLittle = new FCOCVersion(unFirmware);

            // Single-chunk arrays hold one entry; the Big properties stay null.
            FirmwareVersions = new FCOCVersion[] { FirmwareVersionLittle };


            FirmwareMinVersionLittle = new FCOCVersion(unFirmwareMin);

            FirmwareMinVersions = new FCOCVersion[] { FirmwareMinVersionLittle  };

            HardwareVersionLittle = new FCOCVersion(unHardware);

            HardwareVersions = new FCOCVersion[] { HardwareVersionLittle };

            HardwareMinVersionLittle = new FCOCVersion(unHardwareMin);

            HardwareMinVersions = new FCOCVersion[] { HardwareMinVersionLittle };
        }

        /// <summary>
        /// Firmware constructor for two-chunk versions. The arrays must have two entries each.
        /// Little first, Big second.
        /// </summary>
        /// <exception cref="ArgumentException">An array does not have two entries.</exception>
        public FCOCFirmwareStream(uint unTypeModel, uint[] aunFirmware, uint[] aunFirmwareMin, uint[] aunHardware, uint[] aunHardwareMin, Stream oStream = null)
        {
            // Every array must have exactly two entries, little chunk at index 0, big chunk at
            // index 1; null arrays throw NullReferenceException rather than ArgumentException.
            if (aunFirmware.Length != 2 || aunFirmwareMin.Length != 2 || aunHardware.Length != 2 || aunHardwareMin.Length !=2 ) throw new ArgumentException("All versions parameters must have two entries");

            Stream = oStream;
            TypeModel = new FCOCVersion(unTypeModel);
            FirmwareVersionLittle = new FCOCVersion(aunFirmware[0]);
            FirmwareVersionBig = new FCOCVersion(aunFirmware[1]);

            // Arrays keep the little-first order so index 0 is always the little chunk.
            FirmwareVersions = new FCOCVersion[] { FirmwareVersionLittle , FirmwareVersionBig };


            FirmwareMinVersionLittle = new FCOCVersion(aunFirmwareMin[0]);
            FirmwareMinVersionBig = new FCOCVersion(aunFirmwareMin[1]);

            FirmwareMinVersions = new FCOCVersion[] { FirmwareMinVersionLittle, FirmwareMinVersionBig };



            HardwareVersionLittle = new FCOCVersion(aunHardware[0]);
            HardwareVersionBig = new FCOCVersion(aunHardware[1]);

            HardwareVersions = new FCOCVersion[] { HardwareVersionLittle, HardwareVersionBig };


            HardwareMinVersionLittle = new FCOCVersion(aunHardwareMin[0]);
            HardwareMinVersionBig = new FCOCVersion(aunHardwareMin[1]);

            HardwareMinVersions = new FCOCVersion[] { HardwareMinVersionLittle, HardwareMinVersionBig };


        }
    }
}
