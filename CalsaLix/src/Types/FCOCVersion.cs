/*
 * Splits a packed version number into Major and Minor and builds a "Major.Minor" string; each
 * constructor accepts a different packing.
 */
using System;

namespace CalsaLix.Types
{
    public class FCOCVersion
    {
        public ushort Major { get; private set; }
        public ushort Minor { get; private set; }

        public string Version { get; private set; }

        public int VersionInt { get; private set; }
        public uint VersionUInt { get; private set; }

        /// <summary>
        /// 32-bit packing puts Major in the high 16 bits and Minor in the low 16 bits, so
        /// 0x00020005 gives "2.5".
        /// </summary>
        public FCOCVersion(uint unVersion)
        {
            VersionUInt = unVersion;
            VersionInt = (int)unVersion;
            Major = (ushort)((unVersion >> 16) & 0x0000FFFF);
            Minor = (ushort)(unVersion & 0x0000FFFF);

            Version = $"{Major}.{Minor}";
        }

        /// <summary>
        /// 16-bit packing puts Major in the high byte, so 0x0205 gives "2.5". VersionUInt here
        /// keeps 0x0205, not the 32-bit form.
        /// </summary>
        public FCOCVersion(ushort usVersion)
        {
            VersionUInt = usVersion;
            VersionInt = usVersion;

            Major = (ushort)((usVersion >> 8) & 0x00FF);
            Minor = (ushort)((usVersion) & 0x00FF);

            Version = $"{Major}.{Minor}";
        }

        public FCOCVersion(ushort usMajor, ushort usMinor)
        {
            Major = usMajor;
            Minor = usMinor;

            // Packs into the 32-bit form, so (2, 5) gives 0x00020005, as the uint constructor
            // does.
            VersionUInt = (((uint)(usMajor)) << 16) | usMinor;
            VersionInt = (int)VersionUInt;

            Version = $"{Major}.{Minor}";
        }
    }
}
