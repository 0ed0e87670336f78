/*
 * Identifies a firmware binary by the signature texts it contains, reads the version, type and
 * hardware limits from the header that follows them, and then upgrades a device through a set of
 * temporary registers whose names end in "_FWU". Upgrade runs a polling state machine inside a
 * worker task while holding m_oUpgradingLock; the loop counts down a timeout budget, waits for
 * reboots and checks versions. OndataDevEvtOccured stores each register answer, and on every
 * FlashPointer answer it drives the packet chain of writes and read-back checks. For the two-image
 * LTBGBL format, a device in big mode is first rebooted into little mode, then the first image is
 * written, verified and flashed, and the BG image goes through the same cycle afterwards. The loop
 * and the handlers share m_eState, the budget, the refresh flags and the packet counter without
 * locking, and the temporary registers are removed when the loop ends or throws.
 */
using CalsaLix.Devices;
using CalsaLix.EventArguments;
using CalsaLix.Interfaces;
using CalsaLix.Ports;
using CalsaLix.Types;
using System.Text;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using CalsaLix.Enums;
using System.Runtime.InteropServices;

namespace CalsaLix.Tools
{
    /// <summary>
    /// One instance holds one loaded file and one target device at a time. The file, the devices
    /// and the upload buffers persist between calls, and an Upgrade started while the loop of
    /// another is running returns false at once.
    /// </summary>
    public class FCOCFwUpgrader
    {
        /// <summary>
        /// Answer record read by CheckEraseAnswer and CheckWriteFlashAnswer: Header must be 51, an
        /// Error of 1 means a bad checksum, and Parameters carry ASCII text whose length is
        /// NbOfParameters minus 2.
        /// </summary>
        private class CIPMessage
        {
            public ushort Header { get; set; }
            public ushort Id { get; set; }
            public ushort NbOfParameters { get; set; }
            public byte[] Parameters { get; set; }
            public int Error { get; set; }
        }

        private const int UPGRADEPORT = 8004;

        /// <summary>
        /// Register addresses given to the temporary registers. When a register of the same name
        /// already exists at another address, CreateFirmwareUpgRegister refuses to start the
        /// upgrade.
        /// </summary>
        private const byte REG_VERSION = 1;
        private const byte REG_TYPE = 0;
        /// <summary>
        /// The four data registers carry 16 bytes each, so one write or read of all four covers one
        /// 64-byte packet.
        /// </summary>
        private const byte REG_FLASHDATA0 = 24;
        private const byte REG_FLASHDATA1 = 25;
        private const byte REG_FLASHDATA2 = 26;
        private const byte REG_FLASHDATA3 = 27;
        /// <summary>
        /// Six bytes: a little-endian offset whose byte 0 low nibble carries a command or status
        /// code, followed by the pair 0x55 0xAA.
        /// </summary>
        private const byte REG_FLASHPOINTER = 28;
        /// <summary>
        /// Calling this function register makes the device act on the flash pointer value written
        /// last.
        /// </summary>
        private const byte REG_FORCEDATAFLASH = 29;
        private const byte REG_RESET = 2;

        /// <summary>
        /// Budget in milliseconds for each step. The loop subtracts the elapsed time on every pass,
        /// each request or answer re-arms it, and a negative budget fails the upgrade. It also
        /// seeds the minimum interval in the timing statistics.
        /// </summary>
        private const int TIMEOUT = 2500;
        private const int NBSIGNATURES = 5;
        /// <summary>
        /// The fallback scan in FindSignatures stops this many bytes before the end of the stream.
        /// </summary>
        private const int SIGNATUREMAXLENGTH = 8;
        private const int REBOOTLITTLETIME = 120000; // To reboot little code (time out) : 2min = 120s
        /// <summary>
        /// Also the denominator of the progress shown while the device flashes the first or only
        /// image.
        /// </summary>
        private const int FLASHINGTIME = 120000;     // After full upload to flash time : 2min = 120s
        private const int FLASHINGTIMEBIG = 120000;  // To flash big code (time out) : 2min = 120s

        /// <summary>
        /// The eight bytes of these two values, low byte first, form the repeating XOR key used by
        /// TorsaNexDecode.
        /// </summary>
        private const uint CODINGNUMBER1 = 2490103095;
        private const uint CODINGNUMBER2 = 2436098578;

        /// <summary>
        /// Length of the all-0xFF run that marks the end of the BG image; StartLoadBinFile searches
        /// for it in steps of the same length.
        /// </summary>
        private const int ENDPATTERNLENGTH = 16;
        /// <summary>
        /// Pause between loop passes in milliseconds. The wait states also end once the budget
        /// falls to this value or less.
        /// </summary>
        private const int THREADSLEEPTIME = 4;
        public const int ROUTING_MAX_NB = 20;
        /// <summary>
        /// Processor byte that must follow the BG signature for a file with only that signature to
        /// be taken as MIMXRT.
        /// </summary>
        public const byte MIMXRT1176PROC = 0x40;

        /// <summary>
        /// Called from the worker task when the device firmware is newer than the file within the
        /// same major version. Returning false refuses the upgrade.
        /// </summary>
        public delegate bool askToDowngradeDelegate();
        /// <summary>
        /// Called when the device's little-mode version equals the file's first-image version. True
        /// rewrites the first image; false goes straight to the BG image.
        /// </summary>
        public delegate bool askUpdateLittleCodeDelegate();
        /// <summary>
        /// Raised synchronously by FwUpgraderRaiseEvent on whichever thread reports, including the
        /// worker task and the device event handlers.
        /// </summary>
        public event EventHandler<FCOCFwUpgraderEventArgs>? FwUpgraderEvent;
        /// <summary>
        /// Shared by all instances and indexed by ESignatures. InitSignatures fills it lazily while
        /// entry 0 is still empty.
        /// </summary>
        private readonly static string[] ms_aszSignatures = new string[NBSIGNATURES];

        /// <summary>
        /// Upgrade holds this for its whole loop, so LoadFile and the device setters that pass
        /// their m_isUpgrading check wait until the upgrade ends.
        /// </summary>
        private readonly object m_oUpgradingLock = new();

        // private members
        private CalsaLix.Devices.FCOCDevice m_oDevice;
        /// <summary>
        /// Device whose communication events are watched and whose thread loop time is lowered to 1
        /// during the upgrade. It may be the same object as m_oDevice.
        /// </summary>
        private CalsaLix.Devices.FCOCDevice m_oMainDevice;
        /// <summary>
        /// Stream set by LoadFile, which closes the previous stream when a different one is loaded.
        /// </summary>
        private Stream m_oBinFile;
        /// <summary>
        /// Image currently being written and read back, in 64-byte packets. StartLoadBinFile and
        /// StartLoadBigBinFile give it a length that is a multiple of 64.
        /// </summary>
        private byte[] m_aucBinBuf;
        /// <summary>
        /// First LTBGBL image with an 8-byte header in front, built by StartLoadBinFile.
        /// </summary>
        private byte[] m_aucFATBufSDLTBL;
        /// <summary>
        /// BG image of an LTBGBL file, with its size and checksum patched into bytes 24 to 35.
        /// StartLoadBigBinFile hands it to m_aucBinBuf.
        /// </summary>
        private byte[] m_aucFATBufBG;
        private int m_nFATBufLengthSDLTBL;
        private int m_nFATBufLengthBG;
        /// <summary>
        /// Processor byte shared by the LT, BG and BL signatures. StartLoadBinFile checks that the
        /// three agree and uses it to pick the page size and address limits.
        /// </summary>
        private byte m_ucProcessorUsed;
        /// <summary>
        /// Two-byte ID read after the processor byte. The LT and BG copies must be equal.
        /// </summary>
        private ushort m_usStructureID;
        private ushort m_usBootloaderVersion;
        /// <summary>
        /// Page size, soft-device start and highest searched address, all set from the processor
        /// byte in StartLoadBinFile.
        /// </summary>
        private int m_nPageSize;
        private bool m_isSoftDevicePresent;
        private int m_nSoftDeviceStartAddress;
        private int m_nBigCodeMaxAddress;

        /// <summary>
        /// A plain field that other threads read without the lock. It is set true only inside the
        /// locked loop, just before the handlers are attached.
        /// </summary>
        private bool m_isUpgrading = false;
        /// <summary>
        /// Each flag is cleared before its register is requested and set by OndataDevEvtOccured
        /// when the answer arrives. The loop waits on version and type, and the read-back check
        /// waits on the four data flags.
        /// </summary>
        private bool m_isVersionRefresh = false;
        private bool m_isTypeRefresh = false;
        private bool m_isFlashData0Refresh = false;
        private bool m_isFlashData1Refresh = false;
        private bool m_isFlashData2Refresh = false;
        private bool m_isFlashData3Refresh = false;
        private bool m_isFlashPointerRefresh = false;
        /// <summary>
        /// Set by Cancel. The loop turns it into a failure on its next pass and clears it when it
        /// ends.
        /// </summary>
        private bool m_isCanceled = false;
        /// <summary>
        /// Autoread state of m_oDevice before the upgrade, saved in nSTART and restored on failure
        /// and on success.
        /// </summary>
        private bool m_isSavedSuspended = false;
        private double m_dProgress = 0;
        /// <summary>
        /// While true, lost, disconnected and timeout communication events are logged instead of
        /// failing the upgrade, because the device is expected to reboot.
        /// </summary>
        private bool m_isRestarting = false;

        /// <summary>
        /// Set by ReadNextPackets, and cleared on a failed check or once the last packet is
        /// verified. CheckAndReadNextPacket acts only while it is set.
        /// </summary>
        private bool m_isReadingFlash = false;
        /// <summary>
        /// Packet number at which the current read-back batch is complete.
        /// </summary>
        private uint m_unPacketNumberToReach = 0;

        // Device informations
        private int m_nDeviceHWVersion;
        /// <summary>
        /// Decoded from Version_FWU by OndataDevEvtOccured in the major &lt;&lt; 16 | minor form.
        /// For LTBGBL files, bit 0x80 marks a device running in little mode.
        /// </summary>
        private int m_nDeviceFWVersion;
        /// <summary>
        /// First four bytes of the Type_FWU answer as a little-endian integer, compared with the
        /// file's type.
        /// </summary>
        private long m_lDeviceTypeModel;

        /// <summary>
        /// Thread loop time of the main device before the upgrade, restored when it ends.
        /// </summary>
        private long m_lSavedCalsaLixSleepTime;

        /// <summary>
        /// Stream length after LoadFile. StartLoadBinFile and StartLoadBigBinFile replace it with
        /// the padded length of the image being sent.
        /// </summary>
        private uint m_unFileLength = 0;
        /// <summary>
        /// File offset of each signature, or -1 when absent, indexed by ESignatures.
        /// </summary>
        int[] m_anSignaturesAdd = new int[NBSIGNATURES];

        /// <summary>
        /// Byte read right after each found signature.
        /// </summary>
        byte[] m_aucProcessor = new byte[NBSIGNATURES];

        private EBinFileType m_eBinType;

        /// <summary>
        /// Header values for PIC, ARM32 and MIMXRT files. LoadFile leaves them untouched for LTBGBL
        /// files.
        /// </summary>
        long m_lFileTypeModel;
        long m_lFileVersion;
        int m_nFileHardVersion;
        long m_lFileMinVersion;
        int m_nMinLastHardVersion;

        /// <summary>
        /// Pairs indexed 0 for the LT image and 1 for the BG image, filled from LTBGBL headers.
        /// </summary>
        readonly int[] m_anActualTypeLTBG = new int[2];
        readonly int[] m_anFileTypeLTBG = new int[2];
        readonly int[] m_anActualVersionLTBG = new int[2];
        readonly int[] m_anFileVersionLTBG = new int[2];
        readonly int[] m_anMinLastVersionLTBG = new int[2];
        readonly int[] m_anActualHardVersionLTBG2 = new int[2];
        readonly int[] m_anFileHardVersionLTBG = new int[2];
        readonly int[] m_anMinLastHardVersionLTBG = new int[2];

        /// <summary>
        /// Mirrors of the four 16-byte data registers. SendNextPackets fills them before writing,
        /// and read-back answers overwrite them before CheckReadFlash compares them with the image.
        /// </summary>
        private readonly byte[] m_aucFlashData0;
        private readonly byte[] m_aucFlashData1;
        private readonly byte[] m_aucFlashData2;
        private readonly byte[] m_aucFlashData3;
        /// <summary>
        /// Last FlashPointer value, sent or received. Bytes 0 to 3 are the offset, and the low
        /// nibble of byte 0 is reused as status: 0x0F is an error, 0x0E is busy.
        /// </summary>
        private byte[] m_aucFlashPointer;

        /// <summary>
        /// Sixteen 0xFF bytes, filled by the constructor.
        /// </summary>
        private readonly byte[] m_aucPatternBGEnd = new byte[ENDPATTERNLENGTH];

        /// <summary>
        /// Current loop state. The event handlers also write it when a write pass or read-back
        /// ends, or when a communication error occurs.
        /// </summary>
        private EGeneralState m_eState;
        /// <summary>
        /// Packet being written, or the next packet to check during read-back.
        /// </summary>
        private uint m_unPacketNumber;

        /// <summary>
        /// Remaining budget in milliseconds, counted down by the loop.
        /// </summary>
        private int m_nUpgrateTimeOut;
        /// <summary>
        /// Remembers a granted downgrade, so TestVersionAndType asks at most once per upgrade.
        /// </summary>
        private bool m_isOkToDowngrade;
        /// <summary>
        /// STD for single-image files. For LTBGBL files it is LITTLE or BIG, taken from bit 0x80 of
        /// the device version.
        /// </summary>
        private EDeviceMode m_eActualDeviceMode;
        /// <summary>
        /// Last progress report, refreshed every 500 ms, and last version poll, repeated every 3 s,
        /// in the wait states.
        /// </summary>
        private DateTime m_oProgressDate;
        private DateTime m_oRebootDate;

        /// <summary>
        /// Time the current packet or batch was sent, used for the minimum, maximum and mean
        /// intervals printed at the end of each pass.
        /// </summary>
        private DateTime m_oStartWriteTime;
        /// <summary>
        /// Packets per read-back batch, from CalculateMaxRdPacketSim.
        /// </summary>
        private uint m_unReadPacketSimultaneous;

        private uint m_unMoyWriteInterval;
        private int m_nMaxWriteInterval;
        private uint m_unMaxWritePacket;
        private int m_nMinWriteInterval;
        public askToDowngradeDelegate? m_oAskToDowngrade;
        public askUpdateLittleCodeDelegate? m_oAskUpdateLittleCode;

        /// <summary>
        /// Set-only. While upgrading, the new value is ignored with a Comment event; a null value
        /// raises an Error event and keeps the previous device.
        /// </summary>
        public CalsaLix.Devices.FCOCDevice Device
        {
            set
            {
                if (m_isUpgrading)
                {
                    FwUpgraderRaiseEvent(FCOEMessageType.Comment, "Upgrading is in progress and a new Device can't be assigned until the progess is finished.");
                    return;
                }
                lock (m_oUpgradingLock)
                {
                    if (value == null)
                    {
                        FwUpgraderRaiseEvent(FCOEMessageType.Error, "Assigned device is not valid");
                        return;
                    }
                    m_oDevice = value;
                    FwUpgraderRaiseEvent(FCOEMessageType.Comment, "A new device is assigned for Upgrade");
                }
            }
        }

        /// <summary>
        /// Same rules as Device, except that a successful assignment raises no event.
        /// </summary>
        public CalsaLix.Devices.FCOCDevice MainDevice
        {
            set
            {
                if (m_isUpgrading)
                {
                    FwUpgraderRaiseEvent(FCOEMessageType.Comment, "Upgrading is in progress and a new Device can't be assigned until the progess is finished.");
                    return;
                }

                lock (m_oUpgradingLock)
                {
                    if (value == null)
                    {
                        FwUpgraderRaiseEvent(FCOEMessageType.Error, "Assigned Main Device is not valid");
                        return;
                    }
                    m_oMainDevice = value;
                }
            }
        }

        /// <summary>
        /// True while the device is expected to reboot after a mode switch or a flash command.
        /// </summary>
        public bool IsRestarting => m_isRestarting;

        /// <summary>
        /// Header values of a PIC, ARM32 or MIMXRT file as loaded by LoadFile. They keep earlier
        /// values when an LTBGBL file is loaded.
        /// </summary>
        public long FileTypeModel => m_lFileTypeModel;

        public long FileVersion => m_lFileVersion;
        public long FileMinVersion => m_lFileMinVersion;
        public int FileHardversion => m_nFileHardVersion;
        public int FileMinHardversion => m_nMinLastHardVersion;
        public int MinLastHardVersion => m_nMinLastHardVersion;

        /// <summary>
        /// LT/BG pairs for LTBGBL files. The arrays themselves are returned.
        /// </summary>
        public int[] FileTypeLTBG => m_anFileTypeLTBG;

        public int[] FileVersionLTBG => m_anFileVersionLTBG;
        public int[] FileMinVersionLTBG => m_anMinLastVersionLTBG;
        public int[] FileHardVersionLTBG => m_anFileHardVersionLTBG;
        public int[] FileMinHardVersionLTBG => m_anMinLastHardVersionLTBG;
        public bool IsUpgrading => m_isUpgrading;

        public string Version1
        {
            get
            {

                // Prints the stored major << 16 | minor form. For LTBGBL files it shows the LT
                // image.
                switch (m_eBinType)
                {
                    case EBinFileType.nBIN_PIC:
                    case EBinFileType.nBIN_ARM32:
                    case EBinFileType.nBIN_ARM_MIMXRT:
                        // Versions are stored as major << 16 | minor, so 0x00030004 prints as 3.4.
                        return (m_lFileVersion >> 16).ToString() + "." + (m_lFileVersion & 0xFFFF).ToString();
                    // Bit 0x80 flags the boot mode, so it is cleared before printing: 0x00020085
                    // prints as LT : 2.5.
                    case EBinFileType.nBIN_LTBGBL:
                        {
                            int nTmp = (int)(m_anFileVersionLTBG[0] & 0xFFFFFF7F); // Masque BootMode
                            return "LT : " + (nTmp >> 16).ToString() + "." + (nTmp & 0xFFFF).ToString();
                        }
                    // Reached when no file is loaded or the file was not recognised.
                    default:
                        return "--.--";
                }
            }
        }

        public string Version2
        {
            get
            {

                // Only LTBGBL files have a second version to show. It is the BG image's, printed
                // without masking.
                return m_eBinType switch
                {
                    EBinFileType.nBIN_PIC or EBinFileType.nBIN_ARM32 or EBinFileType.nBIN_ARM_MIMXRT => "",
                    EBinFileType.nBIN_LTBGBL => "BG : " + (m_anFileVersionLTBG[1] >> 16).ToString() + "." + (m_anFileVersionLTBG[1] & 0xFFFF).ToString(),
                    _ => string.Empty,
                };
            }
        }

        /// <summary>
        /// Stream length after LoadFile, or the padded image length once an upgrade has prepared
        /// its buffers.
        /// </summary>
        public uint LengthOfFile
        {
            get
            {
                return m_unFileLength;
            }
        }

        /// <summary>
        /// Throws when oDevice is null or when a given file cannot be loaded. oMainDevice may be
        /// null here; only Upgrade checks it.
        /// </summary>
        public FCOCFwUpgrader(CalsaLix.Devices.FCOCDevice oMainDevice, CalsaLix.Devices.FCOCDevice oDevice, askToDowngradeDelegate oAskDelegate, Stream? oBinFile = null, askUpdateLittleCodeDelegate? oAskUpdateLittleCode = null)
        {
            m_oDevice = oDevice ?? throw new System.Exception("Device is not valid");
            m_oMainDevice = oMainDevice;

            // The shared table is filled on first use, here or in GetFileInfo.
            if (ms_aszSignatures[0] == null || ms_aszSignatures[0].Length == 0)
            {
                InitSignatures();
            }

            m_eBinType = EBinFileType.nBIN_UNKNOWN;
            for (int nPos = 0; nPos < ENDPATTERNLENGTH; nPos++)
            {
                m_aucPatternBGEnd[nPos] = 0xFF;
            }

            m_unFileLength = 0;

            // FwUpgraderEvent has no handler yet during construction. LoadFile's messages
            // therefore go nowhere, and a failure shows only through the exception.
            if (oBinFile != null)
            {
                if (!LoadFile(oBinFile))
                {
                    throw new System.Exception("Bin file is not valid");
                }
            }

            // Sizes match the FlashPointer register (6 bytes) and the FlashData registers (16
            // bytes each).
            m_aucFlashPointer = new byte[6];
            m_aucFlashData0 = new byte[16];
            m_aucFlashData1 = new byte[16];
            m_aucFlashData2 = new byte[16];
            m_aucFlashData3 = new byte[16];

            m_oAskToDowngrade = oAskDelegate;
            m_oAskUpdateLittleCode = oAskUpdateLittleCode;
        }

        /// <summary>
        /// Fills the shared table in ESignatures order. The texts are compared as they stand with
        /// the bytes found in the file.
        /// </summary>
        private static void InitSignatures()
        {
            ms_aszSignatures[(int)ESignatures.nSIGN_5COLT] = "ixvaRiaLt";
            ms_aszSignatures[(int)ESignatures.nSIGN_5COBG] = "ixvaRiaBg";
            ms_aszSignatures[(int)ESignatures.nSIGN_5COBL] = "ixvaRiaBl";
            ms_aszSignatures[(int)ESignatures.nSIGN_TORSANEX32] = "TorsaNex32";
            ms_aszSignatures[(int)ESignatures.nSIGN_TORSANEX] = "TorsaNex";
        }

        /// <summary>
        /// Returns the offset of each signature (-1 when absent) and the byte following it. A
        /// signature table at the start of the file is tried first. When the table does not
        /// validate all three LT, BG and BL entries, the whole file is scanned instead.
        /// </summary>
        private static (int[] anSignaturesAdd, byte[] aucProcessor) FindSignatures(Stream oBinFile)
        {
            int[] anSignaturesAdd = new int[NBSIGNATURES];
            byte[] aucProcessor = new byte[NBSIGNATURES];

            for (int i = 0; i < NBSIGNATURES; i++)
            {
                anSignaturesAdd[i] = -1;
                aucProcessor[i] = 0;
            }

            // Room for the longest signature and its terminator.
            byte[] aucSignaturesx86 = new byte[ms_aszSignatures.Max(szSignature => szSignature.Length) + 1];
            bool isSignTablePresent = false;
            byte[] aucBuf = new byte[16];

            // The first 16 bytes are a 14-character table name followed by a little-endian 16-bit
            // table version.
            oBinFile.Seek(0, SeekOrigin.Begin);
            oBinFile.Read(aucBuf, 0, 16);
            var oEncoding = new UTF8Encoding();

            if (oEncoding.GetString(aucBuf, 0, 14) == "SignatureTable")
            {
                int nSignAddr;
                ushort usSignTableVersion = BitConverter.ToUInt16(aucBuf, 14);
                // Version 1 holds three 8-byte entries: a 4-character tag and a little-endian
                // 32-bit offset. Other versions leave every offset at -1, so the method falls
                // through to the scan.
                if (usSignTableVersion == 1)
                {
                    // LTBGBL file
                    for (int i = 0; i < 3; i++)
                    {
                        // Each read continues where the previous one ended, because the stream is
                        // only advanced between entries.
                        oBinFile.Read(aucBuf, 0, 8);
                        nSignAddr = BitConverter.ToInt32(aucBuf, 4);

                        if (oEncoding.GetString(aucBuf, 0, 4) == "LT :")
                        {
                            anSignaturesAdd[(int)ESignatures.nSIGN_5COLT] = nSignAddr;
                        }
                        else if (oEncoding.GetString(aucBuf, 0, 4) == "BG :")
                        {
                            anSignaturesAdd[(int)ESignatures.nSIGN_5COBG] = nSignAddr;
                        }
                        else if (oEncoding.GetString(aucBuf, 0, 4) == "BL :")
                        {
                            anSignaturesAdd[(int)ESignatures.nSIGN_5COBL] = nSignAddr;
                        }
                    }

                }

                // Each table offset must point at the expected signature text, and the processor
                // byte right after it is kept. The first mismatch stops the loop, and only three
                // successes (NBSIGNATURES - 2) accept the table.
                int nTreatedSign = 0;
                for (int i = 0; i < NBSIGNATURES; i++)
                {
                    // Only LT, BG and BL can come from the table.
                    if (i != (int)ESignatures.nSIGN_5COLT && i != (int)ESignatures.nSIGN_5COBG && i != (int)ESignatures.nSIGN_5COBL)
                    {
                        continue;
                    }

                    nSignAddr = anSignaturesAdd[i];
                    if (nSignAddr >= 0)
                    {
                        oBinFile.Seek(nSignAddr, SeekOrigin.Begin);
                        oBinFile.Read(aucSignaturesx86, 0, ms_aszSignatures[i].Length);
                        aucSignaturesx86[ms_aszSignatures[i].Length] = 0;

                        if (oEncoding.GetString(aucSignaturesx86, 0, ms_aszSignatures[i].Length) == ms_aszSignatures[i])
                        {
                            aucProcessor[i] = (byte)oBinFile.ReadByte();
                            nTreatedSign++;
                        }
                        else
                        {
                            break;
                        }
                    }
                }

                if (nTreatedSign == NBSIGNATURES - 2)
                {
                    isSignTablePresent = true;
                }
            }

            // Scans every 4-byte-aligned offset for every signature, and a later match overwrites
            // an earlier one, so the last occurrence wins. The TorsaNex text is a prefix of the
            // TorsaNex32 text, so every TorsaNex32 occurrence is also reported as TorsaNex at the
            // same offset.
            if (!isSignTablePresent)
            {
                for (int i = 0; i < oBinFile.Length - SIGNATUREMAXLENGTH; i += 4)
                {
                    for (int j = 0; j < NBSIGNATURES; j++)
                    {
                        // Seeks again for each signature because the previous read moved the
                        // position.
                        oBinFile.Seek(i, SeekOrigin.Begin);
                        oBinFile.Read(aucSignaturesx86, 0, ms_aszSignatures[j].Length);
                        aucSignaturesx86[ms_aszSignatures[j].Length] = 0;
                        if (oEncoding.GetString(aucSignaturesx86, 0, ms_aszSignatures[j].Length) == ms_aszSignatures[j])
                        {
                            anSignaturesAdd[j] = i;
                            // The byte after the signature is kept as its processor byte, as in
                            // the table path.
                            aucProcessor[j] = (byte)oBinFile.ReadByte();
                        }
                    }
                }
            }

            return (anSignaturesAdd, aucProcessor);

        }

        /// <summary>
        /// The set of signatures found decides the type: only the two TorsaNex ones gives ARM32,
        /// TorsaNex alone gives PIC, exactly LT, BG and BL gives LTBGBL, and BG alone with
        /// processor 0x40 gives MIMXRT.
        /// </summary>
        private static EBinFileType GetBinType(int[] anSignaturesAdd, byte[] aucProcessor)
        {
            // Every found signature is counted, which makes each test below exclusive: an extra
            // signature anywhere turns the file UNKNOWN.
            int nTotalSignFound = 0;

            for (int i = 0; i < NBSIGNATURES; i++)
            {
                if (anSignaturesAdd[i] != -1)
                {
                    nTotalSignFound++;
                }
            }

            // ARM32 expects two matches because the scan also reports TorsaNex at every TorsaNex32
            // offset. A file found with TorsaNex alone is PIC.
            if (anSignaturesAdd[(int)ESignatures.nSIGN_TORSANEX32] != -1 && anSignaturesAdd[(int)ESignatures.nSIGN_TORSANEX] != -1 && nTotalSignFound == 2) // Seulement ARM 32 bits
            {
                // ARM 32 bits
                return EBinFileType.nBIN_ARM32;
            }
            else if (anSignaturesAdd[(int)ESignatures.nSIGN_TORSANEX] != -1 && nTotalSignFound == 1)
            {
                // PIC 8 bits
                return EBinFileType.nBIN_PIC;
            }
            else if (anSignaturesAdd[(int)ESignatures.nSIGN_5COLT] != -1 && anSignaturesAdd[(int)ESignatures.nSIGN_5COBG] != -1 && anSignaturesAdd[(int)ESignatures.nSIGN_5COBL] != -1 && nTotalSignFound == 3)
            {
                // LT BG BL
                return EBinFileType.nBIN_LTBGBL;
            }
            else if (anSignaturesAdd[(int)ESignatures.nSIGN_5COBG] != -1 && aucProcessor[(int)ESignatures.nSIGN_5COBG] == MIMXRT1176PROC && nTotalSignFound == 1)
            {
                // ARM MIXRT1176
                return EBinFileType.nBIN_ARM_MIMXRT;
            }

            // Only logged here; LoadFile raises its own event for the UNKNOWN result.
            System.Console.Error.WriteLine("Valid signature not found in the bin file");
            return EBinFileType.nBIN_UNKNOWN;
        }

        /// <summary>
        /// Layout around the signature: a little-endian header size that must be 36 in the 4 bytes
        /// before it, then the signature, 12 header bytes and a 32-bit file size. An empty array is
        /// returned on any mismatch, and callers test for it through Length.
        /// </summary>
        private static byte[] GetBufHeaderDataOfArm32(Stream oBinFile, int nSignatureAddress)
        {

            byte[] aucBufHeaderData = new byte[12];
            byte[] aucBuf = new byte[4];

            oBinFile.Seek(nSignatureAddress - 4, SeekOrigin.Begin);
            oBinFile.Read(aucBuf, 0, 4);
            int nHeaderSize = BitConverter.ToInt32(aucBuf);

            if (nHeaderSize != 36)
            {
                System.Console.Error.WriteLine("Bad header size in 32bits bin file. Header size read = " + nHeaderSize);
                return [];
            }

            // The file size stored right after the 12 header bytes must equal the stream length. A
            // truncated or padded file is refused.
            oBinFile.Seek(nSignatureAddress + ms_aszSignatures[(int)ESignatures.nSIGN_TORSANEX32].Length + 12, SeekOrigin.Begin);
            oBinFile.Read(aucBuf, 0, 4);
            uint unBinFileSizeInHeader = BitConverter.ToUInt32(aucBuf);

            if (oBinFile.Length != unBinFileSizeInHeader)
            {
                System.Console.Error.WriteLine("Bad file size in header 32bits bin file. File size in header :" + unBinFileSizeInHeader + " File size = " + oBinFile.Length);
                return [];
            }

            // The 12 header bytes start right after the signature text.
            oBinFile.Seek(nSignatureAddress + ms_aszSignatures[(int)ESignatures.nSIGN_TORSANEX32].Length, SeekOrigin.Begin);
            oBinFile.Read(aucBufHeaderData, 0, 12);

            return aucBufHeaderData;
        }

        /// <summary>
        /// Works on LT, then BG. The header size before each signature must be 36, and 12 bytes are
        /// read starting 3 bytes after the signature, past the processor byte and the 2-byte
        /// structure ID. On error both entries are empty arrays, and callers check entry 0.
        /// </summary>
        private static byte[][] GetBufHeaderDataOfLtbgbl(Stream oBinFile, int[] anSignAdd)
        {
            byte[] aucBuf = new byte[4];
            byte[][] aucBufHeaderData = new byte[2][];

            for (int i = 0; i < 2; i++)
            {
                int nSignaturePos;
                if (i == 0)
                {
                    nSignaturePos = (int)ESignatures.nSIGN_5COLT;
                }
                else
                {
                    nSignaturePos = (int)ESignatures.nSIGN_5COBG;
                }

                oBinFile.Seek(anSignAdd[nSignaturePos] - 4, SeekOrigin.Begin);
                oBinFile.Read(aucBuf, 0, 4);
                int nHeaderSize = BitConverter.ToInt32(aucBuf);
                if (nHeaderSize != 36)
                {
                    System.Console.Error.WriteLine("Bad header size in bin file for " + ms_aszSignatures[nSignaturePos] + "\t Header size read = " + nHeaderSize);
                    // The LT and BG enum values are 0 and 1, so they address the same entries as
                    // the loop index.
                    aucBufHeaderData[(int)ESignatures.nSIGN_5COLT] = [];
                    aucBufHeaderData[(int)ESignatures.nSIGN_5COBG] = [];
                    return aucBufHeaderData;
                }
                oBinFile.Seek(anSignAdd[nSignaturePos] + ms_aszSignatures[nSignaturePos].Length + 3, SeekOrigin.Begin);
                aucBufHeaderData[i] = new byte[12];
                oBinFile.Read(aucBufHeaderData[i], 0, 12);
            }

            return aucBufHeaderData;
        }

        /// <summary>
        /// Same scheme as ARM32, but with a header size of 0x100 and the BG signature. The file
        /// size in the header must still equal the stream length.
        /// </summary>
        private static byte[] GetBufHeaderDataOfArmMimxrt(Stream oBinFile, int nSignatureAddress)
        {
            byte[] aucBufHeaderData = new byte[12];
            byte[] aucBuf = new byte[4];

            oBinFile.Seek(nSignatureAddress - 4, SeekOrigin.Begin);
            oBinFile.Read(aucBuf, 0, 4);
            int nHeaderSize = BitConverter.ToInt32(aucBuf);

            if (nHeaderSize != 0x100)
            {
                System.Console.Error.WriteLine("Bad header size in 32bits bin file.\t Header size read = " + nHeaderSize);
                return [];
            }

            // As in the LTBGBL blocks, the processor byte and the 2-byte structure ID follow the
            // signature, then the 12 header bytes, then the file size.
            int nHeaderAddress = nSignatureAddress + ms_aszSignatures[(int)ESignatures.nSIGN_5COBG].Length + 3;
            oBinFile.Seek(nHeaderAddress + 12, SeekOrigin.Begin);
            oBinFile.Read(aucBuf, 0, 4);
            uint unBinFileSizeInHeader = BitConverter.ToUInt32(aucBuf);

            if (oBinFile.Length != unBinFileSizeInHeader)
            {
                System.Console.Error.WriteLine(string.Format("Bad file size in header 32bits bin file. File size in header :{0} File size = {1}", unBinFileSizeInHeader, oBinFile.Length));
                return [];
            }

            oBinFile.Seek(nHeaderAddress, SeekOrigin.Begin);
            oBinFile.Read(aucBufHeaderData, 0, 12);

            return aucBufHeaderData;
        }

        /// <summary>
        /// PIC header fields are big-endian, so each group of 4 bytes is reversed before
        /// conversion: 00 03 00 04 gives 0x00030004 on a little-endian host. A zero in byte 4 or
        /// byte 8 marks a group that holds one plain 32-bit value, and that group's hardware limit
        /// is then 0xFFFFFFFF.
        /// </summary>
        private static FCOCFirmwareStream FillPicFirmwareStream(byte[] aucBufHeaderData)
        {

            byte[] aucTemp = new byte[4];

            Array.Copy(aucBufHeaderData, aucTemp, 4);
            Array.Reverse(aucTemp);

            uint unVersion = BitConverter.ToUInt32(aucTemp);

            uint unMinVersion;
            uint unHWVer;

            if (aucBufHeaderData[4] == 0)
            {
                unHWVer = 0xFFFFFFFF;
                Array.Copy(aucBufHeaderData, 4, aucTemp, 0, 4);
                Array.Reverse(aucTemp);
                unMinVersion = BitConverter.ToUInt32(aucTemp);
            }
            else
            {
                // Otherwise each pair of bytes is packed as major << 16 | minor. With bytes 4..7 =
                // 01 02 03 04, the hardware version is 0x00010002 and the minimum version is
                // 0x00030004.
                unHWVer = Convert.ToUInt32(aucBufHeaderData[4] << 16 & 0x00FF0000);
                unHWVer += Convert.ToUInt32(aucBufHeaderData[5] & 0x000000FF);
                unMinVersion = Convert.ToUInt32(aucBufHeaderData[6] << 16 & 0x00FF0000);
                unMinVersion += Convert.ToUInt32(aucBufHeaderData[7] & 0x000000FF);
            }

            uint unMinHWVer;
            uint unHWVersion;

            // Bytes 8 to 11 follow the same rule as bytes 4 to 7.
            if (aucBufHeaderData[8] == 0)
            {
                unMinHWVer = 0xFFFFFFFF;
                Array.Copy(aucBufHeaderData, 8, aucTemp, 0, 4);
                Array.Reverse(aucTemp);
                unHWVersion = BitConverter.ToUInt32(aucTemp);
            }
            else
            {
                unMinHWVer = Convert.ToUInt32(aucBufHeaderData[8] << 16 & 0x00FF0000);
                unMinHWVer += Convert.ToUInt32(aucBufHeaderData[9] & 0x000000FF);
                unHWVersion = Convert.ToUInt32(aucBufHeaderData[10] << 16 & 0x00FF0000);
                unHWVersion += Convert.ToUInt32(aucBufHeaderData[11] & 0x000000FF);
            }

            FCOCFirmwareStream FilePicStream = new(unVersion, unMinVersion, unHWVersion, unHWVer, unMinHWVer, null);

            return FilePicStream;
        }

        /// <summary>
        /// Bytes 0 to 3 form a little-endian value that is passed first. In each further group of
        /// 4, a zero top byte (byte 7 or 11) means the group is one little-endian value and its
        /// hardware limit is unknown (0xFFFFFFFF). Otherwise the group packs two values, high byte
        /// first: bytes 4..7 = 05 02 01 01 give version 0x00020005 and minimum hardware 0x00010001.
        /// MIMXRT headers use this decoder too.
        /// </summary>
        private static FCOCFirmwareStream FillArm32FirmwareStream(byte[] aucBufHeaderData)
        {

            uint unContent = BitConverter.ToUInt32(aucBufHeaderData);

            uint unVersion;
            uint unMinVersion;
            uint unMinHWVer;
            uint unHWVersion;

            if (aucBufHeaderData[7] == 0)
            {
                unMinHWVer = 0xFFFFFFFF;
                unVersion = BitConverter.ToUInt32(aucBufHeaderData, 4);
            }
            else
            {
                unMinHWVer = Convert.ToUInt32(aucBufHeaderData[7] << 16 & 0x00FF0000);
                unMinHWVer += Convert.ToUInt32(aucBufHeaderData[6] & 0x000000FF);
                unVersion = Convert.ToUInt32(aucBufHeaderData[5] << 16 & 0x00FF0000);
                unVersion += Convert.ToUInt32(aucBufHeaderData[4] & 0x000000FF);
            }
            if (aucBufHeaderData[11] == 0)
            {
                unHWVersion = 0xFFFFFFFF;
                unMinVersion = BitConverter.ToUInt32(aucBufHeaderData, 8);
            }
            else
            {
                unHWVersion = Convert.ToUInt32(aucBufHeaderData[11] << 16 & 0x00FF0000);
                unHWVersion += Convert.ToUInt32(aucBufHeaderData[10] & 0x000000FF);
                unMinVersion = Convert.ToUInt32(aucBufHeaderData[9] << 16 & 0x00FF0000);
                unMinVersion += Convert.ToUInt32(aucBufHeaderData[8] & 0x000000FF);
            }

            FCOCFirmwareStream FileArm32Stream = new(unContent, unVersion, unMinVersion, unMinHWVer, unHWVersion, null);

            return FileArm32Stream;
        }

        /// <summary>
        /// Each LT and BG header is decoded without the zero test. Bytes 7,6 give the version, 5,4
        /// the minimum hardware, 11,10 the minimum version and 9,8 the hardware version, each as
        /// high &lt;&lt; 16 | low, so bytes 6,7 = 05 02 give 0x00020005. Only the LT header's first
        /// 4 bytes are passed on.
        /// </summary>
        private static FCOCFirmwareStream FillLtbgblFirmwareStream(byte[][] aucBufHeaderData)
        {
            uint[] aunContent = new uint[2];
            uint[] aunVersion = new uint[2];
            uint[] aunMinVersion = new uint[2];
            uint[] aunMinHWVer = new uint[2];
            uint[] aunHWVer = new uint[2];

            for (int i = 0; i < 2; i++)
            {
                aunContent[i] = BitConverter.ToUInt32(aucBufHeaderData[i], 0);

                aunVersion[i] = Convert.ToUInt32(aucBufHeaderData[i][7] << 16 & 0x00FF0000);
                aunVersion[i] += Convert.ToUInt32(aucBufHeaderData[i][6] & 0x000000FF);
                aunMinHWVer[i] = Convert.ToUInt32(aucBufHeaderData[i][5] << 16 & 0x00FF0000);
                aunMinHWVer[i] += Convert.ToUInt32(aucBufHeaderData[i][4] & 0x000000FF);

                aunMinVersion[i] = Convert.ToUInt32(aucBufHeaderData[i][11] << 16 & 0x00FF0000);
                aunMinVersion[i] += Convert.ToUInt32(aucBufHeaderData[i][10] & 0x000000FF);
                aunHWVer[i] = Convert.ToUInt32(aucBufHeaderData[i][9] << 16 & 0x00FF0000);
                aunHWVer[i] += Convert.ToUInt32(aucBufHeaderData[i][8] & 0x000000FF);
            }

            FCOCFirmwareStream FileLtbgblStream = new(aunContent[0], aunMinHWVer, aunHWVer, aunVersion, aunMinVersion, null);

            return FileLtbgblStream;
        }

        /// <summary>
        /// Static probe that reports a file's header values without touching instance state, though
        /// it moves the stream position. Returns null for a null stream, an unknown type or a
        /// header that fails its checks.
        /// </summary>
        public static FCOCFirmwareStream? GetFileInfo(Stream oBinFile)
        {
            if (oBinFile == null)
            {
                return null;
            }

            if (ms_aszSignatures[0] == null || ms_aszSignatures[0].Length == 0)
            {
                InitSignatures();
            }

            var (anSignaturesAdd, aucProcessor) = FindSignatures(oBinFile);
            EBinFileType eBinType = GetBinType(anSignaturesAdd, aucProcessor);
            FCOCFirmwareStream? oFileStream;
            byte[] aucBufHeaderData;
            switch (eBinType)
            {
                case EBinFileType.nBIN_ARM32:
                    aucBufHeaderData = GetBufHeaderDataOfArm32(oBinFile, anSignaturesAdd[(int)ESignatures.nSIGN_TORSANEX32]);
                    if (aucBufHeaderData.Length == 0)
                    {
                        return null;
                    }

                    oFileStream = FillArm32FirmwareStream(aucBufHeaderData);
                    break;
                case EBinFileType.nBIN_PIC:
                    aucBufHeaderData = new byte[12];
                    oBinFile.Seek(anSignaturesAdd[(int)ESignatures.nSIGN_TORSANEX] + ms_aszSignatures[(int)ESignatures.nSIGN_TORSANEX].Length, SeekOrigin.Begin);
                    oBinFile.Read(aucBufHeaderData, 0, 12);

                    oFileStream = FillPicFirmwareStream(aucBufHeaderData);
                    break;
                case EBinFileType.nBIN_LTBGBL:
                    byte[][] aucBufHeaderDataLtBg = GetBufHeaderDataOfLtbgbl(oBinFile, anSignaturesAdd);
                    if (aucBufHeaderDataLtBg[0].Length == 0)
                    {
                        return null;
                    }

                    oFileStream = FillLtbgblFirmwareStream(aucBufHeaderDataLtBg);
                    break;
                case EBinFileType.nBIN_ARM_MIMXRT:
                    aucBufHeaderData = GetBufHeaderDataOfArmMimxrt(oBinFile, anSignaturesAdd[(int)ESignatures.nSIGN_5COBG]);
                    if (aucBufHeaderData.Length == 0)
                    {
                        return null;
                    }

                    oFileStream = FillArm32FirmwareStream(aucBufHeaderData);
                    break;
                default:
                    System.Console.Error.WriteLine("Bin file type not valid.\tTFormMain::openBinFile");
                    return null;
            }

            return oFileStream;
        }

        /// <summary>
        /// Identifies and decodes a file, storing its signatures, type and header values. Returns
        /// false while upgrading, for a null stream, or when any check fails; in the last case
        /// m_eBinType is left UNKNOWN.
        /// </summary>
        public bool LoadFile(Stream oBinFile)
        {
            if (m_isUpgrading)
            {
                FwUpgraderRaiseEvent(FCOEMessageType.Comment, "Upgrading is in progress and a new file can't be loaded until the progess is finished.");
                return false;
            }

            lock (m_oUpgradingLock)
            {
                if (oBinFile == null)
                {
                    FwUpgraderRaiseEvent(FCOEMessageType.Error, "File is not valid.");
                    return false;
                }

                if (m_oBinFile != null && oBinFile != m_oBinFile)
                {
                    m_oBinFile.Close();
                }

                var (anSignaturesAdd, aucProcessor) = FindSignatures(oBinFile);
                m_anSignaturesAdd = anSignaturesAdd;
                m_aucProcessor = aucProcessor;
                m_eBinType = GetBinType(m_anSignaturesAdd, m_aucProcessor);

                byte[] aucBufHeaderData = new byte[12];
                byte[][] aucBufHeaderDataLtBg = new byte[2][];

                FCOCFirmwareStream oFileStream;
                switch (m_eBinType)
                {
                    case EBinFileType.nBIN_ARM32:
                        aucBufHeaderData = GetBufHeaderDataOfArm32(oBinFile, m_anSignaturesAdd[(int)ESignatures.nSIGN_TORSANEX32]);
                        if (aucBufHeaderData.Length == 0)
                        {
                            FwUpgraderRaiseEvent(FCOEMessageType.Error, "Bad header size or bad file size in header 32bits bin file.");
                            m_eBinType = EBinFileType.nBIN_UNKNOWN;
                            return false;
                        }

                        oFileStream = FillArm32FirmwareStream(aucBufHeaderData);
                        FwUpgraderRaiseEvent(FCOEMessageType.Comment, "Arm 32 bits bin file loaded");

                        break;
                    case EBinFileType.nBIN_PIC:
                        aucBufHeaderData = new byte[12];
                        oBinFile.Seek(m_anSignaturesAdd[(int)ESignatures.nSIGN_TORSANEX] + ms_aszSignatures[(int)ESignatures.nSIGN_TORSANEX].Length, SeekOrigin.Begin);
                        oBinFile.Read(aucBufHeaderData, 0, 12);

                        oFileStream = FillPicFirmwareStream(aucBufHeaderData);
                        FwUpgraderRaiseEvent(FCOEMessageType.Comment, "Pic 8 bits bin file loaded");

                        break;
                    case EBinFileType.nBIN_LTBGBL:
                        aucBufHeaderDataLtBg = GetBufHeaderDataOfLtbgbl(oBinFile, m_anSignaturesAdd);
                        if (aucBufHeaderDataLtBg[0].Length == 0)
                        {
                            FwUpgraderRaiseEvent(FCOEMessageType.Error, "Bad header size in bin LtBgBl file.");
                            m_eBinType = EBinFileType.nBIN_UNKNOWN;
                            return false;
                        }

                        oFileStream = FillLtbgblFirmwareStream(aucBufHeaderDataLtBg);
                        FwUpgraderRaiseEvent(FCOEMessageType.Comment, "LTBGBL bin file loaded");

                        break;
                    case EBinFileType.nBIN_ARM_MIMXRT:
                        aucBufHeaderData = GetBufHeaderDataOfArmMimxrt(oBinFile, m_anSignaturesAdd[(int)ESignatures.nSIGN_5COBG]);
                        if (aucBufHeaderData.Length == 0)
                        {
                            FwUpgraderRaiseEvent(FCOEMessageType.Error, "Bad header size or bad file size in header MIMXRT bin file.");
                            m_eBinType = EBinFileType.nBIN_UNKNOWN;
                            return false;
                        }

                        oFileStream = FillArm32FirmwareStream(aucBufHeaderData);
                        FwUpgraderRaiseEvent(FCOEMessageType.Comment, "MIMXRT bin file loaded");
                        break;
                    default:
                        FwUpgraderRaiseEvent(FCOEMessageType.Error, "Valid signature not found in the bin file");
                        m_eBinType = EBinFileType.nBIN_UNKNOWN;
                        return false;
                }

                // Both LTBGBL entries get the same type value, while versions and limits differ
                // per image.
                if (m_eBinType == EBinFileType.nBIN_LTBGBL)
                {
                    for (int i = 0; i < 2; i++)
                    {
                        m_anFileTypeLTBG[i] = oFileStream.TypeModel.VersionInt;
                        m_anFileHardVersionLTBG[i] = oFileStream.HardwareVersions[i].VersionInt;
                        m_anFileVersionLTBG[i] = oFileStream.FirmwareVersions[i].VersionInt;
                        m_anMinLastHardVersionLTBG[i] = oFileStream.HardwareMinVersions[i].VersionInt;
                        m_anMinLastVersionLTBG[i] = oFileStream.FirmwareMinVersions[i].VersionInt;
                    }
                }
                else
                {
                    m_lFileTypeModel = oFileStream.TypeModel.VersionInt;
                    m_nFileHardVersion = oFileStream.HardwareVersionLittle.VersionInt;
                    m_lFileVersion = oFileStream.FirmwareVersionLittle.VersionInt;
                    m_nMinLastHardVersion = oFileStream.HardwareMinVersionLittle.VersionInt;
                    m_lFileMinVersion = oFileStream.FirmwareMinVersionLittle.VersionInt;
                }

                // Upgrade later replaces this with the padded image length.
                m_unFileLength = (uint)oBinFile.Length;

                m_oBinFile = oBinFile;
            }

            return true;
        }

        /// <summary>
        /// Drops the reference and the length without closing the stream and without taking the
        /// lock. A following Upgrade then fails at its file check.
        /// </summary>
        public void ClearBinFile()
        {
            m_oBinFile = null;
            m_unFileLength = 0;
        }

        /// <summary>
        /// Runs the whole state machine inside Task.Run and returns true only from the success
        /// state. The token cancels the task if it has not started yet; otherwise the loop polls it
        /// once per pass, as it does m_isCanceled.
        /// </summary>
        public async Task<bool> Upgrade(CancellationToken oCt)
        {
            String szRegisterError;
            bool isIPDevice = false;
            // For BLE links, autoread is resumed while a delegate waits for an answer and
            // suspended again afterwards.
            bool isBleDevice = false;
            DateTime oOldTime;

            try
            {
                return await Task.Run(() =>
                {
                    // Checked before the lock, so a call made while the loop runs returns false at
                    // once instead of waiting.
                    if (m_isUpgrading)
                    {
                        FwUpgraderRaiseEvent(FCOEMessageType.Comment, "Upgrading already in progress. Skip...");
                        return false;
                    }

                    FwUpgraderRaiseEvent(FCOEMessageType.Comment, "Starting upgrading");

                    lock (m_oUpgradingLock)
                    {
                        if (m_oDevice == null)
                        {
                            FwUpgraderRaiseEvent(FCOEMessageType.Error, "Error : CalsaLix is not valid.");
                            return false;
                        }

                        if (m_oMainDevice == null)
                        {
                            FwUpgraderRaiseEvent(FCOEMessageType.Error, "Error : Main FCOCDevice is not valid.");
                            return false;
                        }

                        // Only a RAP device whose port is a BLE port counts as BLE.
                        if (m_oDevice is FCOCRAPDevice oRAPDevice)
                        {
                            if (oRAPDevice.GetCommunicationPort() is FCOCPortBLE)
                            {
                                isBleDevice = true;
                            }
                        }

                        if (m_oBinFile == null)
                        {
                            FwUpgraderRaiseEvent(FCOEMessageType.Error, "Error : Bin file does not exist or is invalid");
                            return false;
                        }

                        m_isRestarting = false;

                        szRegisterError = string.Empty;

                        // A register found at the wrong address aborts before anything is
                        // attached. DeleteFirmwareUpgRegister then removes the registers added
                        // before the mismatch.
                        szRegisterError = CreateFirmwareUpgRegister(isIPDevice);
                        if (szRegisterError != string.Empty)
                        {
                            FwUpgraderRaiseEvent(FCOEMessageType.Error, szRegisterError);
                            DeleteFirmwareUpgRegister();
                            return false;
                        }

                        m_unReadPacketSimultaneous = CalculateMaxRdPacketSim(m_oDevice);
                        m_isReadingFlash = false;

                        m_nUpgrateTimeOut = TIMEOUT;

                        // Resets the pointer mirror and the packet counter left by any earlier
                        // run.
                        m_aucFlashPointer = new byte[6];

                        m_unPacketNumber = 0;

                        // Set while the lock is held. From here on, the device setters and
                        // LoadFile refuse changes.
                        m_isUpgrading = true;

                        // Answers reach the handlers from here on. Both handlers are detached
                        // again in the failure, success and exception paths.
                        m_oMainDevice.ComDevEvtOccured += OnComDevEvtOccured;
                        m_oDevice.DataDevEvtOccured += OndataDevEvtOccured;

                        m_eState = EGeneralState.nSTART;

                        m_nMaxWriteInterval = 0;
                        m_unMaxWritePacket = 0;
                        m_nMinWriteInterval = TIMEOUT;
                        m_unMoyWriteInterval = 0;

                        oOldTime = m_oProgressDate = m_oRebootDate = DateTime.Now;

                        while (m_isUpgrading)
                        {

                            DateTime oCurrentTick = DateTime.Now;
                            // The time elapsed since the last counted pass is taken off the
                            // budget, so a 6 ms pass turns 2500 into 2494. Passes under 1 ms leave
                            // oOldTime unchanged, so their time is counted in a later pass instead
                            // of being lost.
                            int nSpanLoopTime = (int)(oCurrentTick - oOldTime).TotalMilliseconds;

                            if (nSpanLoopTime >= 1)
                            {
                                m_nUpgrateTimeOut -= nSpanLoopTime;
                                oOldTime = oCurrentTick;
                            }

                            int nSleepTime = THREADSLEEPTIME;

                            // Timeout and cancellation only switch the state, so the cleanup in
                            // nUPGRADEFAILED runs in this same pass.
                            if (m_nUpgrateTimeOut < 0)
                            {
                                m_eState = EGeneralState.nUPGRADEFAILED;
                                FwUpgraderRaiseEvent(FCOEMessageType.Error, "Upgrade Timeout");
                            }

                            if (m_isCanceled || oCt.IsCancellationRequested)
                            {
                                m_eState = EGeneralState.nUPGRADEFAILED;
                                FwUpgraderRaiseEvent(FCOEMessageType.Comment, "Upgrading canceled.");
                            }

                            switch (m_eState)
                            {
                                // Saves and overrides the autoread and loop-time settings, then
                                // asks for version and type. Their answers set the refresh flags
                                // that nCHECKTYPEMODEL waits for.
                                case EGeneralState.nSTART:
                                    m_dProgress = 0;
                                    FwUpgraderRaiseEvent(FCOEMessageType.Progress, "Start Upgrade...", m_dProgress);

                                    m_isSavedSuspended = m_oDevice.GetAutoreadSupended();
                                    m_oDevice.SetAutoreadSupended(true);

                                    m_lSavedCalsaLixSleepTime = m_oMainDevice.GetThreadSleepTime();
                                    m_oMainDevice.SetThreadLoopTime(1);

                                    m_isVersionRefresh = false;
                                    m_isTypeRefresh = false;
                                    m_oDevice.GetValue("Version_FWU", false);
                                    m_oDevice.GetValue("Type_FWU", false);

                                    m_isFlashPointerRefresh = false;

                                    if (!isIPDevice)
                                    {
                                        m_oDevice.GetValue("FlashPointer_FWU", false);
                                    }

                                    m_eState = EGeneralState.nCHECKTYPEMODEL;
                                    m_nUpgrateTimeOut = TIMEOUT;
                                    break;
                                case EGeneralState.nCHECKTYPEMODEL:
                                    // Stays in this state until both answers have arrived or the
                                    // budget runs out.
                                    if (!m_isVersionRefresh || !m_isTypeRefresh)
                                    {
                                        break;
                                    }

                                    if (isIPDevice && m_oBinFile == null)
                                    {
                                        m_eState = EGeneralState.nUPLOADWEBFILE;
                                        m_nUpgrateTimeOut = TIMEOUT;
                                        break;
                                    }

                                    m_isOkToDowngrade = false;
                                    // The check may block on a user dialog. Setting the budget to
                                    // the time already spent plus TIMEOUT cancels the subtraction
                                    // of that time on the next pass: a 10 s dialog gives 12500,
                                    // and about 2500 remain after the next pass.
                                    if (!TestVersionAndType(isBleDevice))
                                    {
                                        m_nUpgrateTimeOut = (int)(DateTime.Now - oCurrentTick).TotalMilliseconds + TIMEOUT;
                                        m_eState = EGeneralState.nUPGRADEFAILED;
                                    }
                                    else
                                    {
                                        // The budget starts from the time spent alone, and each
                                        // branch below adds the budget it needs.
                                        m_nUpgrateTimeOut = (int)(DateTime.Now - oCurrentTick).TotalMilliseconds;
                                        // A device in big mode is sent a fixed pointer value and
                                        // the trigger. The following states then expect it to
                                        // restart in little mode.
                                        if (m_eActualDeviceMode == EDeviceMode.nMODE_BIG)
                                        {
                                            FwUpgraderRaiseEvent(FCOEMessageType.Comment, "Put device in firmware upgrade mode.");
                                            byte[] TmpBuf = new byte[6] {22,0,0,0,0x55,0xAA};
                                            m_oDevice.SetValue("FlashPointer_FWU", TmpBuf);
                                            m_oDevice.Call("ForceDataFlash_FWU");
                                            // The restart that follows is expected, so
                                            // communication losses are ignored.
                                            m_isRestarting = true;
                                            m_isVersionRefresh = false;

                                            m_oProgressDate = oCurrentTick;
                                            m_oRebootDate = oCurrentTick;
                                            m_eState = EGeneralState.nWAITINGREBOOTLITTLE;
                                            m_nUpgrateTimeOut += REBOOTLITTLETIME;
                                        }
                                        else
                                        {
                                            // The image buffer is built only once the device is
                                            // known to be outside big mode.
                                            if (!StartLoadBinFile(isIPDevice))
                                            {
                                                m_eState = EGeneralState.nUPGRADEFAILED;
                                                break;
                                            }

                                            if (m_eActualDeviceMode == EDeviceMode.nMODE_LITTLE)
                                            {
                                                m_eState = EGeneralState.nASKUPDATELITTLEMODE;
                                                m_nUpgrateTimeOut += TIMEOUT;
                                            }
                                            else
                                            {
                                                // Writing starts with a zeroed pointer and a pointer
                                                // read. That answer, seen in nWRITEFLASH, makes
                                                // CheckAndWriteNextPacket send packet 0, and each
                                                // later pointer answer sends the next packet.
                                                FwUpgraderRaiseEvent(FCOEMessageType.Comment, "File Version/type are correct. Starting writing flash...");
                                                m_unPacketNumber = 0;
                                                m_isFlashPointerRefresh = false;
                                                m_oDevice.SetValue("FlashPointer_FWU", new byte[6]);
                                                m_oDevice.GetValue("FlashPointer_FWU", true);
                                                m_eState = EGeneralState.nWRITEFLASH;
                                                m_nUpgrateTimeOut += TIMEOUT;
                                            }
                                        }

                                    }
                                    break;
                                // Ends when the budget is nearly spent or when a version answer
                                // arrives, whichever comes first. Meanwhile progress is reported
                                // every 500 ms and the version is polled every 3 s.
                                case EGeneralState.nWAITINGREBOOTLITTLE:
                                    if (m_nUpgrateTimeOut <= THREADSLEEPTIME)
                                    {
                                        m_isRestarting = false;
                                        m_eState = EGeneralState.nCHECKLITTLEMODE;
                                        FwUpgraderRaiseEvent(FCOEMessageType.Progress, string.Empty);
                                        FwUpgraderRaiseEvent(FCOEMessageType.Comment, "Check if actual firmware version is little.");
                                        m_isVersionRefresh = false;
                                        m_oDevice.AskGetInterfaceInfo(false);
                                        m_oDevice.GetValue("Version_FWU", false);
                                        m_nUpgrateTimeOut = TIMEOUT;
                                        break;
                                    }

                                    if ((oCurrentTick - m_oProgressDate).TotalMilliseconds > 500)
                                    {
                                        m_oProgressDate = oCurrentTick;
                                        // With 60004 ms left of the 120000 budget, progress is 0.5
                                        // and the count shows 60 of 120 seconds.
                                        m_dProgress = (REBOOTLITTLETIME + THREADSLEEPTIME - m_nUpgrateTimeOut) / (double)REBOOTLITTLETIME;
                                        int nTimeCount = (REBOOTLITTLETIME + THREADSLEEPTIME - m_nUpgrateTimeOut) / 1000;
                                        const int nTimeout = REBOOTLITTLETIME / 1000;
                                        FwUpgraderRaiseEvent(FCOEMessageType.WaitingReboot, String.Format("Waiting Reboot: {0} / {1} secondes", nTimeCount, nTimeout), m_dProgress, nTimeCount, nTimeout);
                                    }

                                    if (m_isVersionRefresh)
                                    {
                                        m_isRestarting = false;
                                        m_eState = EGeneralState.nCHECKLITTLEMODE;
                                        FwUpgraderRaiseEvent(FCOEMessageType.Progress, string.Empty);
                                        FwUpgraderRaiseEvent(FCOEMessageType.Comment, "Check if actual firmware version is little.");
                                        m_isVersionRefresh = false;
                                        m_oDevice.AskGetInterfaceInfo(false);
                                        m_oDevice.GetValue("Version_FWU", false);
                                        m_nUpgrateTimeOut = TIMEOUT;
                                        break;
                                    }
                                    // The version is requested again every 3 s. The flag is
                                    // cleared first so that only a new answer ends the wait.
                                    if ((oCurrentTick - m_oRebootDate).TotalMilliseconds > 3000)
                                    {
                                        m_oRebootDate = oCurrentTick;
                                        m_isVersionRefresh = false;
                                        m_oDevice.GetValue("Version_FWU", false);
                                    }

                                    break;
                                // After the reboot, the device must answer, still match the file,
                                // and now report little mode.
                                case EGeneralState.nCHECKLITTLEMODE:
                                    if (!m_isVersionRefresh)
                                    {
                                        break;
                                    }

                                    if (!TestVersionAndType(isBleDevice) || m_eActualDeviceMode == EDeviceMode.nMODE_BIG)
                                    {
                                        m_nUpgrateTimeOut = (int)(DateTime.Now - oCurrentTick).TotalMilliseconds + TIMEOUT;
                                        FwUpgraderRaiseEvent(FCOEMessageType.Error, "Failed to put device in firmware upgrade mode.");
                                        m_eState = EGeneralState.nUPGRADEFAILED;
                                        break;
                                    }

                                    m_nUpgrateTimeOut = (int)(DateTime.Now - oCurrentTick).TotalMilliseconds + TIMEOUT;
                                    // Builds the first-image buffer for the register path.
                                    if (!StartLoadBinFile(false))
                                    {
                                        m_eState = EGeneralState.nUPGRADEFAILED;
                                        break;
                                    }

                                    FwUpgraderRaiseEvent(FCOEMessageType.Comment, "Reboot in little mode succeeded.");
                                    m_eState = EGeneralState.nASKUPDATELITTLEMODE;

                                    break;
                                // Decides whether to rewrite the first image. When the file's
                                // first-image version equals the running little version, ignoring
                                // bit 0x80, the delegate is asked. Without a delegate, or when the
                                // versions differ, the image is uploaded.
                                case EGeneralState.nASKUPDATELITTLEMODE:
                                    bool isOkToUpload = true;
                                    int nBigVersion = (int)(m_anFileVersionLTBG[0] & 0xFFFFFF7F); // Masque BootMode
                                    int nLittleVersion = (int)(m_nDeviceFWVersion & 0xFFFFFF7F); // Masque BootMode
                                    m_nUpgrateTimeOut = TIMEOUT;
                                    if (nBigVersion == nLittleVersion && m_oAskUpdateLittleCode != null)
                                    {
                                        if (isBleDevice)
                                        {
                                            m_oDevice.SetAutoreadSupended(false);
                                        }
                                        isOkToUpload = m_oAskUpdateLittleCode();
                                        if (isBleDevice)
                                        {
                                            m_oDevice.SetAutoreadSupended(true);
                                        }
                                        // Re-bases the budget after the dialog, in the same way as
                                        // after TestVersionAndType.
                                        m_nUpgrateTimeOut = (int)(DateTime.Now - oCurrentTick).TotalMilliseconds + TIMEOUT;
                                    }
                                    if (isOkToUpload)
                                    {
                                        FwUpgraderRaiseEvent(FCOEMessageType.Comment, "Starting upload bin file 1...");
                                        // The batch size is recomputed here because it depends on
                                        // the device's current interface info.
                                        m_unReadPacketSimultaneous = CalculateMaxRdPacketSim(m_oDevice);
                                        m_unPacketNumber = 0;
                                        m_isFlashPointerRefresh = false;
                                        m_oDevice.SetValue("FlashPointer_FWU", new byte[6]);
                                        m_oDevice.GetValue("FlashPointer_FWU", true);
                                        m_eState = EGeneralState.nWRITEFLASH;
                                    }
                                    else
                                    {
                                        // Refusing skips the first image and sends the BG image at
                                        // once.
                                        FwUpgraderRaiseEvent(FCOEMessageType.Comment, "Starting upload bin file 2...");
                                        StartLoadBigBinFile();
                                        m_unReadPacketSimultaneous = CalculateMaxRdPacketSim(m_oDevice);
                                        m_unPacketNumber = 0;
                                        m_isFlashPointerRefresh = false;
                                        m_oDevice.SetValue("FlashPointer_FWU", new byte[6]);
                                        m_oDevice.GetValue("FlashPointer_FWU", true);
                                        m_eState = EGeneralState.nWRITEFLASHBIG;
                                    }
                                    break;
                                // Writing and reading advance from the FlashPointer answers in
                                // OndataDevEvtOccured. The loop only counts the budget down, and
                                // each packet sent or read re-arms it.
                                case EGeneralState.nWRITEFLASH:
                                    break;
                                case EGeneralState.nREADFLASH:
                                    break;
                                // Waits for the device to flash the verified image and restart, as
                                // nWAITINGREBOOTLITTLE does, then reads version and type again.
                                case EGeneralState.nWAITINGFLASHDEVICE:
                                    if (m_nUpgrateTimeOut <= THREADSLEEPTIME)
                                    {
                                        m_isRestarting = false;
                                        m_eState = EGeneralState.nCHECKNEWFWVERSIONANSWER;
                                        FwUpgraderRaiseEvent(FCOEMessageType.Progress, string.Empty);
                                        FwUpgraderRaiseEvent(FCOEMessageType.Comment, "Read new firmware version.");
                                        m_isVersionRefresh = false;
                                        m_isTypeRefresh = false;
                                        m_oDevice.AskGetInterfaceInfo(false);
                                        m_oDevice.GetValue("Version_FWU", false);
                                        m_oDevice.GetValue("Type_FWU", false);
                                        m_nUpgrateTimeOut = TIMEOUT;
                                        break;
                                    }

                                    if ((oCurrentTick - m_oProgressDate).TotalMilliseconds > 500)
                                    {
                                        m_oProgressDate = oCurrentTick;
                                        // This ratio falls as the budget runs down while the count
                                        // rises: with 30004 ms left, progress is 0.25 and the
                                        // count shows 90 of 120 seconds.
                                        m_dProgress = (m_nUpgrateTimeOut - THREADSLEEPTIME) / (double)FLASHINGTIME;
                                        int nTimeCount = (FLASHINGTIME + THREADSLEEPTIME - m_nUpgrateTimeOut) / 1000;
                                        const int nTimeout = FLASHINGTIME / 1000;
                                        FwUpgraderRaiseEvent(FCOEMessageType.WaitingReboot, String.Format("Waiting Flashing: {0} / {1} secondes", nTimeCount, nTimeout), m_dProgress, nTimeCount, nTimeout);

                                    }

                                    if (m_isVersionRefresh)
                                    {
                                        m_isRestarting = false;
                                        m_eState = EGeneralState.nCHECKNEWFWVERSIONANSWER;
                                        FwUpgraderRaiseEvent(FCOEMessageType.Progress, string.Empty);
                                        FwUpgraderRaiseEvent(FCOEMessageType.Comment, "Read new firmware version.");
                                        m_isVersionRefresh = false;
                                        m_isTypeRefresh = false;
                                        m_oDevice.AskGetInterfaceInfo(false);
                                        m_oDevice.GetValue("Version_FWU", false);
                                        m_oDevice.GetValue("Type_FWU", false);
                                        m_nUpgrateTimeOut = TIMEOUT;
                                        break;
                                    }
                                    // When the main device is the upgraded device itself and its
                                    // type is exactly FCOCRAPDevice, no poll is sent while its
                                    // port is not open. An instance of a subclass does not match
                                    // this exact type test.
                                    if ((oCurrentTick - m_oRebootDate).TotalMilliseconds > 3000)
                                    {
                                        bool isReadyToRetry = true;
                                        m_oRebootDate = oCurrentTick;
                                        m_isVersionRefresh = false;
                                        if(m_oMainDevice == m_oDevice && m_oDevice.GetType() == typeof(FCOCRAPDevice))
                                        {
                                            FCOIPort oIPPort = ((FCOCRAPDevice)m_oDevice).GetCommunicationPort();
                                            if(oIPPort != null && oIPPort.State != FCOEPortState.Open)
                                            {
                                                // Can't retrieve FW version on this device during reboot
                                                isReadyToRetry = false;
                                            } 

                                        }
                                        if (isReadyToRetry)
                                        {
                                            m_oDevice.GetValue("Version_FWU", false);
                                        }

                                    }


                                    break;
                                // Once both answers are in, TestVersionAfterUpdate also rereads
                                // the mode bit, so a device back in little mode continues with its
                                // BG image.
                                case EGeneralState.nCHECKNEWFWVERSIONANSWER:
                                    if (m_isVersionRefresh && m_isTypeRefresh)
                                    {
                                        if (!TestVersionAfterUpdate())
                                        {
                                            m_eState = EGeneralState.nUPGRADEFAILED;
                                            break;
                                        }
                                        if (m_eActualDeviceMode == EDeviceMode.nMODE_LITTLE)
                                        {
                                            FwUpgraderRaiseEvent(FCOEMessageType.Comment, "Uploading bin file 2...");
                                            StartLoadBigBinFile();
                                            m_unReadPacketSimultaneous = CalculateMaxRdPacketSim(m_oDevice);
                                            m_unPacketNumber = 0;
                                            m_isFlashPointerRefresh = false;
                                            m_oDevice.SetValue("FlashPointer_FWU", new byte[6]);
                                            m_oDevice.GetValue("FlashPointer_FWU", true);
                                            m_nUpgrateTimeOut = TIMEOUT;
                                            m_eState = EGeneralState.nWRITEFLASHBIG;
                                        }
                                        else
                                        {
                                            m_eState = EGeneralState.nUPGRADESUCCEEDED;
                                        }
                                    }
                                    break;
                                case EGeneralState.nWRITEFLASHBIG:
                                    break;
                                case EGeneralState.nREADFLASHBIG:
                                    break;
                                // Same wait as for the first image, with its own budget but
                                // without the interface refresh and the port test.
                                case EGeneralState.nWAITINGFLASHBIGDEVICE:
                                    if (m_nUpgrateTimeOut <= THREADSLEEPTIME)
                                    {
                                        m_isRestarting = false;
                                        m_eState = EGeneralState.nCHECKNEWFWVERSIONBIGANSWER;
                                        FwUpgraderRaiseEvent(FCOEMessageType.Progress, string.Empty);
                                        FwUpgraderRaiseEvent(FCOEMessageType.Comment, "Read new firmware 2 version.");
                                        m_isVersionRefresh = false;
                                        m_isTypeRefresh = false;
                                        m_oDevice.GetValue("Version_FWU", false);
                                        m_oDevice.GetValue("Type_FWU", false);
                                        m_nUpgrateTimeOut = TIMEOUT;
                                        break;
                                    }

                                    if ((oCurrentTick - m_oProgressDate).TotalMilliseconds > 500)
                                    {
                                        m_oProgressDate = oCurrentTick;
                                        m_dProgress = (m_nUpgrateTimeOut - THREADSLEEPTIME) / (double)FLASHINGTIMEBIG;
                                        int nTimeCount = (FLASHINGTIMEBIG + THREADSLEEPTIME - m_nUpgrateTimeOut) / 1000;
                                        const int nTimeout = FLASHINGTIMEBIG / 1000;
                                        FwUpgraderRaiseEvent(FCOEMessageType.WaitingReboot, String.Format("Waiting Flashing: {0} / {1} secondes", nTimeCount, nTimeout), m_dProgress, nTimeCount, nTimeout);
                                    }

                                    if (m_isVersionRefresh)
                                    {
                                        m_isRestarting = false;
                                        m_eState = EGeneralState.nCHECKNEWFWVERSIONBIGANSWER;
                                        FwUpgraderRaiseEvent(FCOEMessageType.Progress, string.Empty);
                                        FwUpgraderRaiseEvent(FCOEMessageType.Comment, "Read new firmware 2 version.");
                                        m_isVersionRefresh = false;
                                        m_isTypeRefresh = false;
                                        m_oDevice.GetValue("Version_FWU", false);
                                        m_oDevice.GetValue("Type_FWU", false);
                                        m_nUpgrateTimeOut = TIMEOUT;
                                        break;
                                    }

                                    if ((oCurrentTick - m_oRebootDate).TotalMilliseconds > 3000)
                                    {
                                        m_oRebootDate = oCurrentTick;
                                        m_isVersionRefresh = false;
                                        m_oDevice.GetValue("Version_FWU", false);
                                    }

                                    break;
                                // After the BG image, only the version check remains.
                                case EGeneralState.nCHECKNEWFWVERSIONBIGANSWER:
                                    if (m_isVersionRefresh && m_isTypeRefresh)
                                    {
                                        if (!TestVersionAfterUpdate())
                                        {
                                            m_eState = EGeneralState.nUPGRADEFAILED;
                                            break;
                                        }
                                        m_eState = EGeneralState.nUPGRADESUCCEEDED;
                                    }
                                    break;
                                // Restores the saved device settings, detaches both handlers and
                                // removes the temporary registers before the task returns false.
                                case EGeneralState.nUPGRADEFAILED:
                                    {
                                        m_isUpgrading = false;

                                        FwUpgraderRaiseEvent(FCOEMessageType.Error, "Upgrade failed");
                                        FwUpgraderRaiseEvent(FCOEMessageType.Progress, "Upgrade failed");

                                        m_oMainDevice.SetThreadLoopTime(m_lSavedCalsaLixSleepTime);
                                        m_oDevice.SetAutoreadSupended(m_isSavedSuspended);

                                        m_oMainDevice.ComDevEvtOccured -= OnComDevEvtOccured;
                                        m_oDevice.DataDevEvtOccured -= OndataDevEvtOccured;

                                        m_isCanceled = false;
                                        if (isIPDevice)
                                        {
                                            // The interface communication is resumed only on the
                                            // IP path.
                                            m_oDevice.SetInterfaceComSupendedState(false);
                                        }
                                        DeleteFirmwareUpgRegister();
                                    }
                                    return false;
                                // Same cleanup as the failure path, but it reports progress 1.0
                                // and returns true.
                                case EGeneralState.nUPGRADESUCCEEDED:
                                    {
                                        FwUpgraderRaiseEvent(FCOEMessageType.Comment, "Upgrade succeeded !!!");
                                        FwUpgraderRaiseEvent(FCOEMessageType.Progress, "Upgrade succeeded", 1.0);

                                        m_oMainDevice.SetThreadLoopTime(m_lSavedCalsaLixSleepTime);
                                        m_oDevice.SetAutoreadSupended(m_isSavedSuspended);

                                        m_oMainDevice.ComDevEvtOccured -= OnComDevEvtOccured;
                                        m_oDevice.DataDevEvtOccured -= OndataDevEvtOccured;

                                        m_isUpgrading = false;

                                        m_isCanceled = false;
                                        DeleteFirmwareUpgRegister();
                                    }
                                    return true;
                                // States with no case here, such as nUPLOADWEBFILE, clear
                                // m_isUpgrading, so the loop stops after this pass and reaches the
                                // return below.
                                default:
                                    m_eState = EGeneralState.nUPGRADEFAILED;
                                    m_isUpgrading = false;

                                    m_isCanceled = false;
                                    break;
                            }

                            // Each pass sleeps THREADSLEEPTIME milliseconds, and answers are
                            // handled by the event handlers in between.
                            if (nSleepTime > 0)
                            {
                                Thread.Sleep(nSleepTime);
                            }
                            else
                            {
                                Thread.SpinWait(10000);
                            }
                        }

                        // Reached when the loop ends without any state returning.
                        FwUpgraderRaiseEvent(FCOEMessageType.Error, "ERROR : FCOCFwUpgrader Unexpected return.");
                        DeleteFirmwareUpgRegister();
                        return false;
                    }
                }, oCt);
            }
            catch (OperationCanceledException)
            {
                // The token was cancelled before the worker started: nothing was saved, attached
                // or created, and an upgrade already running is left alone.
                FwUpgraderRaiseEvent(FCOEMessageType.Comment, "Upgrading canceled.");
                return false;
            }
            catch (Exception e)
            {
                System.Console.Error.WriteLine("Error during upgrade : " + e.Message);

                FwUpgraderRaiseEvent(FCOEMessageType.Error, "Upgrade failed");
                FwUpgraderRaiseEvent(FCOEMessageType.Progress, "Upgrade failed");

                m_oMainDevice.SetThreadLoopTime(m_lSavedCalsaLixSleepTime);
                m_oDevice.SetAutoreadSupended(m_isSavedSuspended);

                m_oMainDevice.ComDevEvtOccured -= OnComDevEvtOccured;
                m_oDevice.DataDevEvtOccured -= OndataDevEvtOccured;

                m_isUpgrading = false;
                m_isCanceled = false;
                DeleteFirmwareUpgRegister();
                return false;
            }
        }

        /// <summary>
        /// Only sets a flag, and the running loop fails on its next pass. With no upgrade running,
        /// the flag stays set and the next Upgrade fails on its first pass.
        /// </summary>
        public void Cancel() { m_isCanceled = true; }

        /// <summary>
        /// Invokes the handlers synchronously on the calling thread. Percent and time counts are 0
        /// unless given.
        /// </summary>
        private void FwUpgraderRaiseEvent(FCOEMessageType eType, string szMessage, double dPercent = 0, int nTimeCount = 0, int nTimeout = 0)
        {
            FwUpgraderEvent?.Invoke(this, new FCOCFwUpgraderEventArgs(eType, szMessage, dPercent, nTimeCount, nTimeout));
        }

        /// <summary>
        /// Returns an empty string on success, or the message for the first register found at a
        /// wrong address. Missing registers are added at their fixed addresses. The data, pointer
        /// and trigger registers serve the register path, and Reset is added only when isIPDevice
        /// is set.
        /// </summary>
        private string CreateFirmwareUpgRegister(bool isIPDevice)
        {
            if (!m_oDevice.GetRegisterAddress("Version_FWU", out int unRegAddress))
            { // Register is not existing
                // The version is read as an INT, which OndataDevEvtOccured casts to long.
                m_oDevice.AddRegister("Version_FWU", REG_VERSION, 4, FCOERegisterAccessType.R, FCOERegisterDataType.INT, false);
            }
            else if (unRegAddress != REG_VERSION)
            {
                return "A wrong address is used for the <Version> register";
            }
            if (!m_oDevice.GetRegisterAddress("Type_FWU", out unRegAddress))
            { // Register is not existing
                // The type is read as an array, and its first 4 bytes form the type model.
                m_oDevice.AddRegister("Type_FWU", REG_TYPE, 4, FCOERegisterAccessType.R, FCOERegisterDataType.ARRAY, false);
            }
            else if (unRegAddress != REG_TYPE)
            {
                return "A wrong address is used for the <Type> register";
            }
            if (!isIPDevice)
            {
                if (!m_oDevice.GetRegisterAddress("FlashData0_FWU", out unRegAddress))
                { // Register is not existing
                    m_oDevice.AddRegister("FlashData0_FWU", REG_FLASHDATA0, 16, FCOERegisterAccessType.RW, FCOERegisterDataType.ARRAY, false);
                }
                else if (unRegAddress != REG_FLASHDATA0)
                {
                    return "A wrong address is used for the <FlashData0> register";
                }
                if (!m_oDevice.GetRegisterAddress("FlashData1_FWU", out unRegAddress))
                { // Register is not existing
                    m_oDevice.AddRegister("FlashData1_FWU", REG_FLASHDATA1, 16, FCOERegisterAccessType.RW, FCOERegisterDataType.ARRAY, false);
                }
                else if (unRegAddress != REG_FLASHDATA1)
                {
                    return "A wrong address is used for the <FlashData1> register";
                }
                if (!m_oDevice.GetRegisterAddress("FlashData2_FWU", out unRegAddress))
                { // Register is not existing
                    m_oDevice.AddRegister("FlashData2_FWU", REG_FLASHDATA2, 16, FCOERegisterAccessType.RW, FCOERegisterDataType.ARRAY, false);
                }
                else if (unRegAddress != REG_FLASHDATA2)
                {
                    return "A wrong address is used for the <FlashData2> register";
                }
                if (!m_oDevice.GetRegisterAddress("FlashData3_FWU", out unRegAddress))
                { // Register is not existing
                    m_oDevice.AddRegister("FlashData3_FWU", REG_FLASHDATA3, 16, FCOERegisterAccessType.RW, FCOERegisterDataType.ARRAY, false);
                }
                else if (unRegAddress != REG_FLASHDATA3)
                {
                    return "A wrong address is used for the <FlashData3> register";
                }
                if (!m_oDevice.GetRegisterAddress("FlashPointer_FWU", out unRegAddress))
                { // Register is not existing
                    m_oDevice.AddRegister("FlashPointer_FWU", REG_FLASHPOINTER, 6, FCOERegisterAccessType.RW, FCOERegisterDataType.ARRAY, false);
                }
                else if (unRegAddress != REG_FLASHPOINTER)
                {
                    return "A wrong address is used for the <FlashPointer> register";
                }
                if (!m_oDevice.GetRegisterAddress("ForceDataFlash_FWU", out unRegAddress))
                { // Register is not existing
                    // A function register with size 0, used through Call rather than SetValue.
                    m_oDevice.AddRegister("ForceDataFlash_FWU", REG_FORCEDATAFLASH, 0, FCOERegisterAccessType.FCT, FCOERegisterDataType.INT, false);
                }
                else if (unRegAddress != REG_FORCEDATAFLASH)
                {
                    return "A wrong address is used for the <ForceDataFlash> register";
                }
            }
            else
            {
                if (!m_oDevice.GetRegisterAddress("Reset_FWU", out unRegAddress))
                { // Register is not existing
                    m_oDevice.AddRegister("Reset_FWU", REG_RESET, 0, FCOERegisterAccessType.FCT, FCOERegisterDataType.INT, false);
                }
                else if (unRegAddress != REG_RESET)
                {
                    return "A wrong address is used for the <Reset> register";
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Removes every register name of the upgrade that the device holds, including any that
        /// existed before CreateFirmwareUpgRegister ran.
        /// </summary>
        private void DeleteFirmwareUpgRegister()
        {
            if (m_oDevice.GetRegisterAddress("Version_FWU", out int unRegAddress))
            {
                m_oDevice.RemoveRegister("Version_FWU");
            }
            if (m_oDevice.GetRegisterAddress("Type_FWU", out unRegAddress))
            {
                m_oDevice.RemoveRegister("Type_FWU");
            }
            if (m_oDevice.GetRegisterAddress("FlashData0_FWU", out unRegAddress))
            {
                m_oDevice.RemoveRegister("FlashData0_FWU");
            }
            if (m_oDevice.GetRegisterAddress("FlashData1_FWU", out unRegAddress))
            {
                m_oDevice.RemoveRegister("FlashData1_FWU");
            }
            if (m_oDevice.GetRegisterAddress("FlashData2_FWU", out unRegAddress))
            {
                m_oDevice.RemoveRegister("FlashData2_FWU");
            }
            if (m_oDevice.GetRegisterAddress("FlashData3_FWU", out unRegAddress))
            {
                m_oDevice.RemoveRegister("FlashData3_FWU");
            }
            if (m_oDevice.GetRegisterAddress("FlashPointer_FWU", out unRegAddress))
            {
                m_oDevice.RemoveRegister("FlashPointer_FWU");
            }
            if (m_oDevice.GetRegisterAddress("ForceDataFlash_FWU", out unRegAddress))
            {
                m_oDevice.RemoveRegister("ForceDataFlash_FWU");
            }
            if (m_oDevice.GetRegisterAddress("Reset_FWU", out unRegAddress))
            {
                m_oDevice.RemoveRegister("Reset_FWU");
            }
        }

        /// <summary>
        /// Compares the file with the device in a fixed order: type, minimum hardware, maximum
        /// hardware, then the firmware version rules for the current mode. The first failure raises
        /// an event and returns false. A limit of -1 means unknown and skips that hardware test.
        /// </summary>
        private bool TestVersionAndType(bool isBleDevice)
        {
            int nMinHW;
            int nMinDevVer;
            int nFileType;
            int nHWVer;
            int nNormalFileVer = 0;
            int nBIGFileVer = 0;
            int nBIGMinFileVer = 0;
            int nLITTLEVer = 0;
            int nBGFileVer = 0;
            int nBIGFileMinVer = 0;

            if (m_oBinFile == null)
            {
                return false;
            }

            switch (m_eBinType)
            {
                case EBinFileType.nBIN_PIC:
                case EBinFileType.nBIN_ARM32:
                case EBinFileType.nBIN_ARM_MIMXRT:
                    // Single-image files always use STD mode and the single header's limits.
                    m_eActualDeviceMode = EDeviceMode.nMODE_STD;
                    nMinHW = m_nMinLastHardVersion;
                    nMinDevVer = (int)m_lFileMinVersion;
                    nFileType = (int)m_lFileTypeModel;
                    nHWVer = m_nFileHardVersion;
                    nNormalFileVer = (int)m_lFileVersion;
                    break;
                case EBinFileType.nBIN_LTBGBL:
                    int nActual;
                    // Bit 0x80 of the device version selects little mode and the LT limits (index
                    // 0). Otherwise the device is in big mode and the BG limits (index 1) apply.
                    if ((m_nDeviceFWVersion & 0x80) != 0)
                    {
                        m_eActualDeviceMode = EDeviceMode.nMODE_LITTLE;
                        nActual = 0;
                    }
                    else
                    {
                        m_eActualDeviceMode = EDeviceMode.nMODE_BIG;
                        nActual = 1;
                    }
                    nMinHW = m_anMinLastHardVersionLTBG[nActual];
                    nMinDevVer = m_anMinLastVersionLTBG[nActual];
                    nFileType = m_anFileTypeLTBG[nActual];
                    nHWVer = m_anFileHardVersionLTBG[nActual];
                    nBIGFileVer = (int)(m_anFileVersionLTBG[0] & 0xFFFFFF7F); /* FV of Big and BL are the same... */
                    nBIGMinFileVer = (int)(m_anMinLastVersionLTBG[0] & 0xFFFFFF7F);
                    nLITTLEVer = (int)(m_nDeviceFWVersion & 0xFFFFFF7F); // Masque Big/little
                    nBGFileVer = m_anFileVersionLTBG[1];
                    nBIGFileMinVer = m_anMinLastVersionLTBG[1];
                    break;
                default:
                    FwUpgraderRaiseEvent(FCOEMessageType.Error, "Unknown file format !");
                    return false;
            }

            // The file type must equal the type model the device reported.
            if (nFileType != m_lDeviceTypeModel)
            {
                FwUpgraderRaiseEvent(FCOEMessageType.Error, "Type mismatch. This firmware file is not for this device !");
                return false;
            }

            // Device hardware below the file's minimum refuses the file: a minimum of 0x00020000
            // (2.0) refuses hardware 0x00010005 (1.5).
            if (m_nDeviceHWVersion != -1 && nMinHW != -1)
            {
                if (nMinHW > m_nDeviceHWVersion)
                {
                    FwUpgraderRaiseEvent(FCOEMessageType.Error, "Older hardware version not valid. Actual hadware of the device must be at least " + (nMinHW >> 16) + "." + (nMinHW & 0xFFFF) + " to be upgraded with this file !");
                    return false;
                }
            }

            // Device hardware above the file's maximum also refuses the file.
            if (nHWVer != -1)
            {
                if (m_nDeviceHWVersion != -1)
                {
                    if (m_nDeviceHWVersion > nHWVer)
                    {
                        FwUpgraderRaiseEvent(FCOEMessageType.Error, "This firmware is not compatible with your hardware version.\r\nThe hardware version must be less or equal than " + (nHWVer >> 16) + "." + (nHWVer & 0xFFFF) + " to be upgraded with this file !");
                        return false;
                    }
                }
            }

            // STD rules: a device older than the file's minimum fails. A device newer than the
            // file is a downgrade, allowed only within the same major (the upper 16 bits) and only
            // after the delegate agrees. For example, device 0x00030005 (3.5) with file 3.2 asks
            // the delegate, while with file 2.9 it fails.
            if (m_eActualDeviceMode == EDeviceMode.nMODE_STD)
            {
                if (nMinDevVer > m_nDeviceFWVersion)
                {
                    FwUpgraderRaiseEvent(FCOEMessageType.Error, "Older version not valid. Actual firmware of the device must be at least " + ((nMinDevVer >> 16) + "." + (nMinDevVer & 0xFFFF)) + " to be upgraded with this file !");
                    return false;
                }

                if (m_nDeviceFWVersion > nNormalFileVer)
                {
                    if ((m_nDeviceFWVersion & 0xFFFF0000) != (nNormalFileVer & 0xFFFF0000))
                    {
                        FwUpgraderRaiseEvent(FCOEMessageType.Error, "You cannot downgrade to this version !");
                        return false;
                    }

                    // Without a delegate, a same-major downgrade goes ahead unasked. A granted
                    // downgrade is remembered for the rest of the upgrade.
                    if (!m_isOkToDowngrade && m_oAskToDowngrade != null)
                    {
                        if (isBleDevice)
                        {
                            m_oDevice.SetAutoreadSupended(false);
                        }
                        m_isOkToDowngrade = m_oAskToDowngrade();
                        if (isBleDevice)
                        {
                            m_oDevice.SetAutoreadSupended(true);
                        }
                        if (!m_isOkToDowngrade)
                        {
                            FwUpgraderRaiseEvent(FCOEMessageType.Comment, "Refused to downgrade.");
                            return false;
                        }
                    }
                }
            }
            else if (m_eActualDeviceMode == EDeviceMode.nMODE_BIG || m_eActualDeviceMode == EDeviceMode.nMODE_LITTLE)
            {

                // In both LTBGBL modes, the file's masked first-image version must equal the BG
                // image's minimum version.
                if (nBIGFileVer != nBIGFileMinVer)
                {
                    FwUpgraderRaiseEvent(FCOEMessageType.Error, "File Little code version does not match Big code minimum version");
                    return false;
                }

                // In big mode, the masked running version must reach the file's first-image
                // minimum. A device newer than the BG image is treated as a downgrade, with the
                // same major test and question.
                if (m_eActualDeviceMode == EDeviceMode.nMODE_BIG)
                {
                    if (nBIGMinFileVer > nLITTLEVer)
                    {
                        FwUpgraderRaiseEvent(FCOEMessageType.Error, "Older version not valid. Actual firmware of the device must be at least " + (nBIGMinFileVer >> 16) + "." + (nBIGMinFileVer & 0xFFFF) + " to be upgraded with this file !");
                        return false;
                    }

                    if (nLITTLEVer > nBGFileVer)
                    {
                        if ((nLITTLEVer & 0xFFFF0000) != (nBGFileVer & 0xFFFF0000))
                        {
                            FwUpgraderRaiseEvent(FCOEMessageType.Error, "You cannot downgrade to this version !");
                            return false;
                        }
                        if (!m_isOkToDowngrade && m_oAskToDowngrade != null)
                        {
                            if (isBleDevice)
                            {
                                m_oDevice.SetAutoreadSupended(false);
                            }
                            m_isOkToDowngrade = m_oAskToDowngrade();
                            if (isBleDevice)
                            {
                                m_oDevice.SetAutoreadSupended(true);
                            }
                            if (!m_isOkToDowngrade)
                            {
                                FwUpgraderRaiseEvent(FCOEMessageType.Comment, "Refused to downgrade.");
                                return false;
                            }
                        }
                    }

                }
                else
                {
                    // In little mode the same minimum applies, but the downgrade test compares
                    // against the first-image version.
                    if (m_eActualDeviceMode == EDeviceMode.nMODE_LITTLE)
                    {
                        if (nBIGMinFileVer > nLITTLEVer)
                        {
                            FwUpgraderRaiseEvent(FCOEMessageType.Error, "Older version not valid. Actual firmware of the device must be at least " + (nBIGMinFileVer >> 16) + "." + (nBIGMinFileVer & 0xFFFF) + " to be upgraded with this file !");
                            return false;
                        }
                    }

                    if (nLITTLEVer > nBIGFileVer)
                    {
                        if ((nLITTLEVer & 0xFFFF0000) != (nBIGFileVer & 0xFFFF0000))
                        {
                            FwUpgraderRaiseEvent(FCOEMessageType.Error, "You cannot downgrade to this version !");
                            return false;
                        }
                        if (!m_isOkToDowngrade && m_oAskToDowngrade != null)
                        {
                            if (isBleDevice)
                            {
                                m_oDevice.SetAutoreadSupended(false);
                            }
                            m_isOkToDowngrade = m_oAskToDowngrade();
                            if (isBleDevice)
                            {
                                m_oDevice.SetAutoreadSupended(true);
                            }
                            if (!m_isOkToDowngrade)
                            {
                                FwUpgraderRaiseEvent(FCOEMessageType.Comment, "Refused to downgrade.");
                                return false;
                            }
                        }
                    }
                }

                return true;

            }
            else
            { // m_eActualDeviceMode invalid
                FwUpgraderRaiseEvent(FCOEMessageType.Comment, "Invalid Device Mode.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// XORs the buffer in place with the 8-byte key, starting at key index unOffsetKey modulo
        /// 8. Passing the data's file offset therefore lines the key up with that offset: 0x3014
        /// &amp; 7 = 4, so the first byte uses key byte 4. Applying it twice restores the data, and
        /// the return value is always 0.
        /// </summary>
        private static uint TorsaNexDecode(byte[] aucBuf, uint unSize, uint unOffsetKey)
        {
            byte[] aucCodingBuf = new byte[8] {Convert.ToByte(CODINGNUMBER1 & 0xFF),
                                               Convert.ToByte((CODINGNUMBER1 >> 8) & 0xFF),
                                               Convert.ToByte((CODINGNUMBER1 >> 16) & 0xFF),
                                               Convert.ToByte((CODINGNUMBER1 >> 24) & 0xFF),
                                               Convert.ToByte(CODINGNUMBER2 & 0xFF),
                                               Convert.ToByte((CODINGNUMBER2 >> 8) & 0xFF),
                                               Convert.ToByte((CODINGNUMBER2 >> 16) & 0xFF),
                                               Convert.ToByte((CODINGNUMBER2 >> 24) & 0xFF)
            };

            for (uint i = 0; i < unSize; i++)
            {
                // sizeof(uint) * 2 - 1 is 7, which wraps the key index within the 8 key bytes.
                aucBuf[i] ^= aucCodingBuf[(int)(unOffsetKey++ & (sizeof(uint) * 2 - 1))];
            }

            return 0;
        }

        /// <summary>
        /// Sums the buffer as little-endian 32-bit words from nOffset up to nBinFileSize into a
        /// 64-bit total. Words cut by nOffset or by the end are also added, with the bytes outside
        /// the range forced to 0xFF. The read at (nBinFileSize / 4) * 4 needs 4 bytes there, which
        /// the 64-byte padding of the BG buffer provides.
        /// </summary>
        private static UInt64 ComputeFileChecksum(byte[] aucSelectedBinFileData, int nBinFileSize, int nOffset)
        {
            UInt64 ulCheckSum = 0;

            uint uiResult = BitConverter.ToUInt32(aucSelectedBinFileData, (nOffset / 4) * 4);

            // With nOffset 6, the word at 4 is added with bytes 4 and 5 forced to 0xFF, and the
            // loop below starts at 8.
            switch (nOffset % 4)
            {
                case 3:
                    ulCheckSum += (UInt64)(uiResult | 0x00FFFFFF);
                    break;
                case 2:
                    ulCheckSum += (UInt64)(uiResult | 0x0000FFFF);
                    break;
                case 1:
                    ulCheckSum += (UInt64)(uiResult | 0x000000FF);
                    break;
            }

            for (int i = (int)(((nOffset + 3) / 4) * 4); i < nBinFileSize; i += 4)
            {
                uiResult = BitConverter.ToUInt32(aucSelectedBinFileData, i);
                ulCheckSum += (UInt64)uiResult;
            }

            uiResult = BitConverter.ToUInt32(aucSelectedBinFileData, (nBinFileSize / 4) * 4);

            // With nBinFileSize 10, this adds the word at 8 with bytes 10 and 11 forced to 0xFF.
            switch (nBinFileSize % 4)
            {
                case 3:
                    ulCheckSum += (UInt64)(uiResult | 0xFF000000);
                    break;
                case 2:
                    ulCheckSum += (UInt64)(uiResult | 0xFFFF0000);
                    break;
                case 1:
                    ulCheckSum += (UInt64)(uiResult | 0xFFFFFF00);
                    break;
            }

            return ulCheckSum;
        }

        /// <summary>
        /// Builds m_aucBinBuf from the loaded file for the current type and sets m_unFileLength to
        /// its padded size, 64 + floor(n / 64) * 64 for n payload bytes. So 1000 bytes give 1024,
        /// 1024 bytes give 1088, and the padding stays zero. Returns false without a file or when
        /// an LTBGBL layout check fails.
        /// </summary>
        private bool StartLoadBinFile(bool isIpDevice)
        {
            if (m_oBinFile == null)
            {
                System.Console.Error.WriteLine("Bin file NULL.");
                return false;
            }

            if (m_aucBinBuf != null)
            {
                m_aucBinBuf = null;
                m_unFileLength = 0;
            }

            int nPos = 0;
            switch (m_eBinType)
            {
                case EBinFileType.nBIN_PIC:
                    // The PIC payload starts 16 bytes before the TorsaNex signature.
                    int nSeek = m_anSignaturesAdd[(int)ESignatures.nSIGN_TORSANEX];
                    if (isIpDevice)
                    {
                        // The IP variant adds 15 prefix bytes to the 2-byte start marker before
                        // padding.
                        m_unFileLength = (uint)(64 + ((m_oBinFile.Length - (nSeek - 16) + 15 + 2) / 64) * 64);
                    }
                    else
                    {
                        m_unFileLength = (uint)(64 + ((m_oBinFile.Length - (nSeek - 16) + 2) / 64) * 64);
                    }

                    m_aucBinBuf = new byte[m_unFileLength];

                    // The fixed 15-byte prefix carries, at indices 11 and 12, the buffer length
                    // minus 15, high byte first.
                    if (isIpDevice)
                    {
                        m_aucBinBuf[nPos++] = 0x2F;
                        m_aucBinBuf[nPos++] = 0x68;
                        m_aucBinBuf[nPos++] = 0x65;
                        m_aucBinBuf[nPos++] = 0x78;
                        m_aucBinBuf[nPos++] = 0x2E;
                        m_aucBinBuf[nPos++] = 0x68;
                        m_aucBinBuf[nPos++] = 0x65;
                        m_aucBinBuf[nPos++] = 0x78;
                        m_aucBinBuf[nPos++] = 0x20;
                        m_aucBinBuf[nPos++] = 0x00;
                        m_aucBinBuf[nPos++] = 0x0F;
                        m_aucBinBuf[nPos++] = (byte)((m_unFileLength - 15) >> 8 & 0xFF);
                        m_aucBinBuf[nPos++] = (byte)((m_unFileLength - 15) & 0xFF);
                        m_aucBinBuf[nPos++] = 0x24;
                        m_aucBinBuf[nPos++] = 0x24;
                    }

                    // Every PIC buffer starts with 0x55 0xAA before the file bytes.
                    m_aucBinBuf[nPos++] = 0x55;
                    m_aucBinBuf[nPos++] = 0xAA;
                    m_oBinFile.Seek(nSeek - 16, SeekOrigin.Begin);
                    m_oBinFile.Read(m_aucBinBuf, nPos, (int)m_oBinFile.Length - (nSeek - 16));
                    break;
                case EBinFileType.nBIN_ARM32:
                    // The ARM32 payload starts at the header-size field 4 bytes before the
                    // signature and runs to the end of the file.
                    int nSeek2 = m_anSignaturesAdd[(int)ESignatures.nSIGN_TORSANEX32];
                    m_unFileLength = (uint)(64 + ((m_oBinFile.Length - (nSeek2 - 4)) / 64) * 64);
                    m_aucBinBuf = new byte[m_unFileLength];
                    m_oBinFile.Seek(nSeek2 - 4, SeekOrigin.Begin);
                    m_oBinFile.Read(m_aucBinBuf, nPos, (int)m_oBinFile.Length - (nSeek2 - 4));
                    break;
                case EBinFileType.nBIN_ARM_MIMXRT:
                    // MIMXRT sends the whole file.
                    m_unFileLength = (uint)(64 + ((m_oBinFile.Length) / 64) * 64);
                    m_aucBinBuf = new byte[m_unFileLength];
                    m_oBinFile.Seek(0, SeekOrigin.Begin);
                    m_oBinFile.Read(m_aucBinBuf, nPos, (int)m_oBinFile.Length);
                    break;
                // LTBGBL: the first image (8-byte header, LT code, BL page) is built in
                // m_aucFATBufSDLTBL, and the BG image with its size and checksum in m_aucFATBufBG.
                // The first becomes m_aucBinBuf now, the BG image later.
                case EBinFileType.nBIN_LTBGBL:

                    if (m_aucFATBufSDLTBL != null)
                    {
                        m_aucFATBufSDLTBL = null;
                        m_nFATBufLengthSDLTBL = 0;
                    }
                    if (m_aucFATBufBG != null)
                    {
                        m_aucFATBufBG = null;
                        m_nFATBufLengthBG = 0;
                    }

                    byte[][] cBuf = new byte[3][];
                    byte[] ucSignProc = new byte[3];

                    // Reads each LT, BG and BL signature with the 3 bytes after it. The processor
                    // byte right after the signature must be identical in all three, and the
                    // 2-byte structure ID after it must be identical for LT and BG.
                    int nSignLength = ms_aszSignatures[(int)ESignatures.nSIGN_5COLT].Length;
                    for (int i = (int)ESignatures.nSIGN_5COLT; i <= (int)ESignatures.nSIGN_5COBL; i++)
                    {
                        cBuf[i] = new byte[nSignLength + 3];
                        m_oBinFile.Seek(m_anSignaturesAdd[i], SeekOrigin.Begin);
                        m_oBinFile.Read(cBuf[i], 0, nSignLength + 3);                      // Reads a signature block of code.
                        ucSignProc[i] = cBuf[i][nSignLength];
                    }

                    // All three processor bytes must agree, or the layout is refused.
                    if (ucSignProc[0] == ucSignProc[1] && ucSignProc[0] == ucSignProc[2])
                    {
                        m_ucProcessorUsed = ucSignProc[0];
                    }
                    else
                    {
                        FwUpgraderRaiseEvent(FCOEMessageType.Error, "ERROR : Processor used error in bin file : value for LT, BG and BL not equal.");
                        return false;
                    }

                    ushort[] unSignatureID = new ushort[2];

                    // The structure ID is little-endian in the two bytes after the processor byte.
                    for (int i = (int)ESignatures.nSIGN_5COLT; i <= (int)ESignatures.nSIGN_5COBG; i++)
                    {
                        unSignatureID[i] = (ushort)(cBuf[i][nSignLength + 1] + ((ushort)(cBuf[i][nSignLength + 2] << 8) & 0xFF00));
                    }

                    if (unSignatureID[0] == unSignatureID[1])
                    {
                        m_usStructureID = unSignatureID[0];
                    }
                    else
                    {
                        FwUpgraderRaiseEvent(FCOEMessageType.Error, "ERROR : Structure ID error in bin file, value for LT and BG not equal.");
                        return false;
                    }

                    m_usBootloaderVersion = (ushort)(cBuf[(int)ESignatures.nSIGN_5COBL][nSignLength + 1] + (cBuf[(int)ESignatures.nSIGN_5COBL][nSignLength + 2] << 8) & 0xFF00);

                    // Only processor bytes 0x01 and 0x05 are accepted. Both give a 0x1000 page and
                    // soft-device start, and they differ in the highest address searched for the
                    // BG end.
                    switch (m_ucProcessorUsed)
                    {
                        case 0x01:          // LPC1788
                            m_nPageSize = 0x1000;
                            m_isSoftDevicePresent = true;
                            m_nSoftDeviceStartAddress = 0x1000;

                            m_nBigCodeMaxAddress = 0x7C000; // In word
                            break;
                        case 0x05:          // LPC 4088
                            m_nPageSize = 0x1000;
                            m_isSoftDevicePresent = true;
                            m_nSoftDeviceStartAddress = 0x1000;

                            m_nBigCodeMaxAddress = 0xFC000; // In word
                            break;
                        case 0x20:          // LPC1788   (Proc 2.)
                            FwUpgraderRaiseEvent(FCOEMessageType.Error, "ERROR : Processor LPC1788 not managed yet.");
                            return false;
                        case 0x21:          // LPC4078   (Proc 2.)
                            FwUpgraderRaiseEvent(FCOEMessageType.Error, "ERROR : Processor LPC4078 not managed yet.");
                            return false;
                        case 0x22:          // LPC4088   (Proc 2.)
                            FwUpgraderRaiseEvent(FCOEMessageType.Error, "ERROR : Processor LPC4088 not managed yet.");
                            return false;
                        default:
                            FwUpgraderRaiseEvent(FCOEMessageType.Error, "ERROR : Unknown processor used in bin file.");
                            return false;
                    }

                    // The first image holds the file bytes from the soft-device start up to 4
                    // bytes before the BG signature, then the page containing the BL signature,
                    // all behind an 8-byte header. With BG at 0x20004, the image size is 0x1F000,
                    // and 8 + 0x1F000 + 0x1000 = 0x20008 bytes are padded to 0x20040.
                    if (m_isSoftDevicePresent)
                    {
                        int nBinFileImageSize = m_anSignaturesAdd[(int)ESignatures.nSIGN_5COBG] - 4 - m_nSoftDeviceStartAddress;
                        if (m_anSignaturesAdd[(int)ESignatures.nSIGN_5COBL] != -1)
                        {
                            m_nFATBufLengthSDLTBL = 8 + nBinFileImageSize + m_nPageSize;
                        }
                        else
                        {
                            m_nFATBufLengthSDLTBL = 8 + nBinFileImageSize;
                        }

                        m_nFATBufLengthSDLTBL = 64 + (int)(m_nFATBufLengthSDLTBL / 64) * 64;
                        m_aucFATBufSDLTBL = new byte[m_nFATBufLengthSDLTBL];
                        m_oBinFile.Seek(m_nSoftDeviceStartAddress, SeekOrigin.Begin);
                        m_oBinFile.Read(m_aucFATBufSDLTBL, 8, nBinFileImageSize);

                        if (m_anSignaturesAdd[(int)ESignatures.nSIGN_5COBL] != -1)
                        {
                            // The BL page starts at the BL offset rounded down to the page size,
                            // so BL at 0x7F010 reads the page at 0x7F000.
                            m_oBinFile.Seek(m_anSignaturesAdd[(int)ESignatures.nSIGN_5COBL] & ~(m_nPageSize - 1), SeekOrigin.Begin);
                            m_oBinFile.Read(m_aucFATBufSDLTBL, (8 + nBinFileImageSize), m_nPageSize);
                        }
                    }
                    else
                    {
                        int nBinFileImageSize = m_anSignaturesAdd[(int)ESignatures.nSIGN_5COBG] - 4 - (m_anSignaturesAdd[(int)ESignatures.nSIGN_5COLT] - 4);
                        if (m_anSignaturesAdd[(int)ESignatures.nSIGN_5COBL] != -1)
                        {
                            m_nFATBufLengthSDLTBL = 8 + nBinFileImageSize + m_nPageSize;
                        }
                        else
                        {
                            m_nFATBufLengthSDLTBL = 8 + nBinFileImageSize;
                        }

                        m_nFATBufLengthSDLTBL = 64 + (int)(m_nFATBufLengthSDLTBL / 64) * 64;
                        m_aucFATBufSDLTBL = new byte[m_nFATBufLengthSDLTBL];
                        m_oBinFile.Seek(m_anSignaturesAdd[(int)ESignatures.nSIGN_5COLT] - 4, SeekOrigin.Begin);
                        m_oBinFile.Read(m_aucFATBufSDLTBL, 8, nBinFileImageSize);

                        if (m_anSignaturesAdd[(int)ESignatures.nSIGN_5COBL] != -1)
                        {
                            m_oBinFile.Seek(m_anSignaturesAdd[(int)ESignatures.nSIGN_5COBL] & ~(m_nPageSize - 1), SeekOrigin.Begin);
                            m_oBinFile.Read(m_aucFATBufSDLTBL, (8 + nBinFileImageSize), m_nPageSize);
                        }
                    }

                    byte[] aucBufProc = new byte[4];

                    // Four bytes at a fixed offset are decoded with the key aligned to that
                    // offset, then split in decimal: a decoded 5012345 gives 5 (millions) and 12
                    // (thousands).
                    m_oBinFile.Seek(0x3014, SeekOrigin.Begin);
                    m_oBinFile.Read(aucBufProc, 0, 4);

                    TorsaNexDecode(aucBufProc, 4, 0x3014);

                    uint unSignatureProcVal = BitConverter.ToUInt32(aucBufProc, 0);

                    byte ucSignProcAdd2 = (byte)(unSignatureProcVal / 1000000);
                    byte ucSignatureProcUsed2 = (byte)((unSignatureProcVal - ucSignProcAdd2 * 1000000) / 1000);

                    // The header is five fixed marker characters, then the processor byte, the
                    // thousands part and the millions part.
                    m_aucFATBufSDLTBL[0] = (byte)'5';
                    m_aucFATBufSDLTBL[1] = (byte)'C';
                    m_aucFATBufSDLTBL[2] = (byte)'o';
                    m_aucFATBufSDLTBL[3] = (byte)'S';
                    m_aucFATBufSDLTBL[4] = (byte)'D';
                    m_aucFATBufSDLTBL[5] = m_ucProcessorUsed;
                    m_aucFATBufSDLTBL[6] = ucSignatureProcUsed2;
                    m_aucFATBufSDLTBL[7] = ucSignProcAdd2;

                    byte[] aucBufSDAdd = new byte[ENDPATTERNLENGTH];

                    int nSDEndAdd, nBigCRCComputeSize;
                    nSDEndAdd = -1;
                    // Searches from the BG signature up to m_nBigCodeMaxAddress, in 16-byte steps,
                    // for the 16-byte 0xFF run. The end address is the match plus the run plus 8
                    // bytes: with BG at 0x20004, a match at 0x40004 gives an end of 0x4001C and a
                    // size of 0x20018.
                    for (int i = m_anSignaturesAdd[(int)ESignatures.nSIGN_5COBG]; i <= m_nBigCodeMaxAddress; i += ENDPATTERNLENGTH)
                    {
                        m_oBinFile.Seek(i, SeekOrigin.Begin);
                        m_oBinFile.Read(aucBufSDAdd, 0, ENDPATTERNLENGTH);
                        if (aucBufSDAdd.SequenceEqual(m_aucPatternBGEnd))
                        {
                            nSDEndAdd = i + ENDPATTERNLENGTH + 8;
                            break;
                        }
                    }

                    if (nSDEndAdd == -1)
                    {
                        FwUpgraderRaiseEvent(FCOEMessageType.Error, "ERROR : Big code end address not found in bin file.");
                        return false;
                    }

                    nBigCRCComputeSize = nSDEndAdd - m_anSignaturesAdd[(int)ESignatures.nSIGN_5COBG];

                    m_nFATBufLengthBG = 64 + (int)(nBigCRCComputeSize / 64) * 64;
                    m_aucFATBufBG = new byte[m_nFATBufLengthBG];

                    // The BG buffer starts at the header-size field 4 bytes before the signature,
                    // so its bytes 0..3 hold that size and set where the checksum begins.
                    m_oBinFile.Seek(m_anSignaturesAdd[(int)ESignatures.nSIGN_5COBG] - 4, SeekOrigin.Begin);
                    m_oBinFile.Read(m_aucFATBufBG, 0, nBigCRCComputeSize);
                    // The size is written little-endian into bytes 24..27, so 0x20018 gives 18 00
                    // 02 00.
                    m_aucFATBufBG[27] = (byte)(nBigCRCComputeSize >> 24 & 0xFF);
                    m_aucFATBufBG[26] = (byte)(nBigCRCComputeSize >> 16 & 0xFF);
                    m_aucFATBufBG[25] = (byte)(nBigCRCComputeSize >> 8 & 0xFF);
                    m_aucFATBufBG[24] = (byte)(nBigCRCComputeSize >> 0 & 0xFF);
                    // LoadFile checked this header size to be 36, so the checksum starts at byte
                    // 36 and leaves out the size and checksum fields patched into bytes 24 to 35.
                    int nOffset = m_aucFATBufBG[0];
                    nOffset += m_aucFATBufBG[1] << 8;
                    nOffset += m_aucFATBufBG[2] << 16;
                    nOffset += m_aucFATBufBG[3] << 24;

                    UInt64 ulCheckSum = FCOCFwUpgrader.ComputeFileChecksum(m_aucFATBufBG, nBigCRCComputeSize, nOffset);
                    // The 64-bit checksum goes into bytes 28 to 35 in host byte order.
                    byte[] ucCheckSum = BitConverter.GetBytes(ulCheckSum);

                    for (int i = 0; i < 8; i++)
                    {
                        m_aucFATBufBG[28 + i] = ucCheckSum[i];
                    }

                    // The first image is sent first, and the BG buffer waits for
                    // StartLoadBigBinFile.
                    m_unFileLength = (uint)m_nFATBufLengthSDLTBL;
                    m_aucBinBuf = m_aucFATBufSDLTBL;
                    break;
            }

            return true;
        }

        /// <summary>
        /// Switches the upload to the BG image prepared by StartLoadBinFile, which must run first
        /// because it builds that buffer.
        /// </summary>
        private void StartLoadBigBinFile()
        {
            m_unFileLength = (uint)m_nFATBufLengthBG;
            m_aucBinBuf = m_aucFATBufBG;
        }

        /// <summary>
        /// Writes one 64-byte packet. The pointer carries the packet offset with command 2 in its
        /// low nibble, followed by the four 16-byte data registers and the trigger. A pointer read
        /// is requested last, and its answer makes CheckAndWriteNextPacket check the status and
        /// send the following packet. Packet 5 gives offset 320 and pointer bytes 42 01 00 00 55
        /// AA.
        /// </summary>
        private void SendNextPackets()
        {
            m_oStartWriteTime = DateTime.Now;

            byte[] aucBufPointer = new byte[6];

            // The offset is a multiple of 64, so adding 2 only sets the low bits of byte 0.
            aucBufPointer[0] = (byte)(64 * m_unPacketNumber + 2);
            aucBufPointer[1] = (byte)((64 * m_unPacketNumber >> 8) & 0xFF);
            aucBufPointer[2] = (byte)((64 * m_unPacketNumber >> 16) & 0xFF);
            aucBufPointer[3] = (byte)((64 * m_unPacketNumber >> 24) & 0xFF);
            aucBufPointer[4] = 0x55;
            aucBufPointer[5] = 0xAA;

            m_oDevice.SetValue("FlashPointer_FWU", aucBufPointer);

            // The buffer length is a multiple of 64, and packets are sent only while their offset
            // is below it, so the four 16-byte copies stay in range.
            Array.Copy(m_aucBinBuf, (64 * m_unPacketNumber), m_aucFlashData0, 0, 16);
            Array.Copy(m_aucBinBuf, (64 * m_unPacketNumber + 16), m_aucFlashData1, 0, 16);
            Array.Copy(m_aucBinBuf, (64 * m_unPacketNumber + 2 * 16), m_aucFlashData2, 0, 16);
            Array.Copy(m_aucBinBuf, (64 * m_unPacketNumber + 3 * 16), m_aucFlashData3, 0, 16);

            m_oDevice.SetValue("FlashData0_FWU", m_aucFlashData0);
            m_oDevice.SetValue("FlashData1_FWU", m_aucFlashData1);
            m_oDevice.SetValue("FlashData2_FWU", m_aucFlashData2);
            m_oDevice.SetValue("FlashData3_FWU", m_aucFlashData3);
            m_oDevice.Call("ForceDataFlash_FWU");

            m_isFlashPointerRefresh = false;
            m_oDevice.GetValue("FlashPointer_FWU", false);

            // Counted before the answer arrives, so the next pointer answer sees the number of the
            // packet to send next.
            ++m_unPacketNumber;
            m_nUpgrateTimeOut = TIMEOUT;
        }

        /// <summary>
        /// Requests read-back of a whole batch at once. For each packet it sends the pointer with
        /// command 1 in its low nibble and the trigger, then reads the four data registers and the
        /// pointer. The batch ends when the counter reaches m_unPacketNumberToReach. Packet 2 gives
        /// pointer bytes 81 00 00 00 55 AA.
        /// </summary>
        private void ReadNextPackets(uint unNbPackets)
        {
            m_oStartWriteTime = DateTime.Now;

            for (int i = 0; i < unNbPackets; i++)
            {
                byte[] aucBufPointer = new byte[6];

                aucBufPointer[0] = (byte)(64 * (m_unPacketNumber + i) + 1);
                aucBufPointer[1] = (byte)((64 * (m_unPacketNumber + i) >> 8) & 0xFF);
                aucBufPointer[2] = (byte)((64 * (m_unPacketNumber + i) >> 16) & 0xFF);
                aucBufPointer[3] = (byte)((64 * (m_unPacketNumber + i) >> 24) & 0xFF);
                aucBufPointer[4] = 0x55;
                aucBufPointer[5] = 0xAA;
                m_oDevice.SetValue("FlashPointer_FWU", aucBufPointer);
                m_oDevice.Call("ForceDataFlash_FWU");
                // Cleared so the read-back check waits until fresh data for this request has
                // arrived.
                m_isFlashData0Refresh = false;
                m_isFlashData1Refresh = false;
                m_isFlashData2Refresh = false;
                m_isFlashData3Refresh = false;
                m_oDevice.GetValue("FlashData0_FWU", true);
                m_oDevice.GetValue("FlashData1_FWU", true);
                m_oDevice.GetValue("FlashData2_FWU", true);
                m_oDevice.GetValue("FlashData3_FWU", true);

                m_isFlashPointerRefresh = false;
                m_oDevice.GetValue("FlashPointer_FWU", true);
                m_nUpgrateTimeOut = TIMEOUT;
            }

            m_isReadingFlash = true;
            m_unPacketNumberToReach = m_unPacketNumber + unNbPackets;
        }

        /// <summary>
        /// Tells the device to flash the image just verified, using a pointer that holds an offset
        /// past the image with a command in its low bits. For single-image files it is the buffer
        /// length plus 6: 1024 gives 06 04 00 00 55 AA. LTBGBL offsets start from the first-image
        /// length rounded up once more, plus 38 for the first image or 6 for the BG image, so
        /// 0x20040 gives A6 00 02 00 for the first.
        /// </summary>
        private void StartDeviceFlashing(uint unBinFileNumber)
        {
            byte[] aucBufPointer = new byte[6];

            int nPointerOffset;
            if (m_eBinType != EBinFileType.nBIN_LTBGBL)
            {
                nPointerOffset = (int)m_unFileLength;

                aucBufPointer[0] = (byte)(nPointerOffset + 0x06);
            }
            else
            {
                nPointerOffset = 64 + (int)(m_nFATBufLengthSDLTBL / 64) * 64;

                aucBufPointer[0] = unBinFileNumber switch
                {
                    1 => (byte)(nPointerOffset + 38),
                    2 => (byte)(nPointerOffset + 6),
                    _ => 0,
                };
            }

            aucBufPointer[1] = (byte)(nPointerOffset >> 8);
            aucBufPointer[2] = (byte)(nPointerOffset >> 16);
            aucBufPointer[3] = (byte)(nPointerOffset >> 24);
            aucBufPointer[4] = 0x55;
            aucBufPointer[5] = 0xAA;

            m_oDevice.SetValue("FlashPointer_FWU", aucBufPointer);
            m_oDevice.Call("ForceDataFlash_FWU");

            // The restart that follows is expected. Communication loss is therefore ignored, and a
            // fresh version answer is awaited.
            m_isVersionRefresh = false;
            m_isRestarting = true;
        }

        /// <summary>
        /// After a flash, the device version must equal the file version exactly. For LTBGBL files,
        /// bit 0x80 is masked on both sides and also reselects the mode and image index, so a
        /// device still in little mode is compared with the first image.
        /// </summary>
        private bool TestVersionAfterUpdate()
        {
            int nFileVer;
            int nUpgVer;

            switch (m_eBinType)
            {
                case EBinFileType.nBIN_PIC:
                case EBinFileType.nBIN_ARM32:
                case EBinFileType.nBIN_ARM_MIMXRT:
                    nUpgVer = m_nDeviceFWVersion;
                    nFileVer = (int)m_lFileVersion;
                    break;
                case EBinFileType.nBIN_LTBGBL:

                    int nActual;
                    if ((m_nDeviceFWVersion & 0x80) != 0)
                    {
                        m_eActualDeviceMode = EDeviceMode.nMODE_LITTLE;
                        nActual = 0;
                    }
                    else
                    {
                        m_eActualDeviceMode = EDeviceMode.nMODE_BIG;
                        nActual = 1;
                    }
                    nFileVer = (int)(m_anFileVersionLTBG[nActual] & 0xFFFFFF7F);
                    nUpgVer = (int)(m_nDeviceFWVersion & 0xFFFFFF7F); // Masque Big/little
                    break;
                case EBinFileType.nBIN_UNKNOWN:
                default:
                    FwUpgraderRaiseEvent(FCOEMessageType.Error, "ERROR : Unknown file format !");
                    return false;
            }

            if (nUpgVer != nFileVer)
            {
                FwUpgraderRaiseEvent(FCOEMessageType.Error, "ERROR : Device version not equal to the file version.");
                return false;
            }

            FwUpgraderRaiseEvent(FCOEMessageType.Comment, "New device version is equal to the file version.");

            return true;
        }

        /// <summary>
        /// Checks one read-back packet against m_aucBinBuf. The offset is bytes 0 to 3 with byte
        /// 0's low nibble masked off, and that nibble is the status. Returns -2 on error status, -1
        /// while busy, -3 when the offset is not the expected packet, -4 at the first differing
        /// byte, and 1 after advancing the packet counter. Pointer bytes 41 01 00 00 give status 1
        /// and offset 320, which is packet 5.
        /// </summary>
        private int CheckReadFlash()
        {
            uint unPointerOffset = (uint)(m_aucFlashPointer[0] & 0xF0);
            unPointerOffset += (uint)(m_aucFlashPointer[1] << 8);
            unPointerOffset += (uint)(m_aucFlashPointer[2] << 16);
            unPointerOffset += (uint)(m_aucFlashPointer[3] << 24);

            int nErr = -1;

            if ((m_aucFlashPointer[0] & 0x0F) == 0x0F)
            {
                FwUpgraderRaiseEvent(FCOEMessageType.Error, "Error while reading flash. Abort operation...");
                return -2;
            }
            else if ((m_aucFlashPointer[0] & 0x0F) == 0x0E)
            {
                FwUpgraderRaiseEvent(FCOEMessageType.Comment, "Reading is running. Skip write command...");
                return -1;
            }
            else
            {
                if (unPointerOffset != m_unPacketNumber * 64)
                {
                    nErr = (int)m_unPacketNumber * 64;
                    FwUpgraderRaiseEvent(FCOEMessageType.Error, "FlashPointer has not the good Value " + unPointerOffset + " instead of " + nErr);
                    return -3;
                }

                // The four blocks are compared in order, stopping at the first difference, whose
                // buffer offset is reported.
                for (int i = 0; i < 16; i++)
                {
                    if (m_aucBinBuf[unPointerOffset] != m_aucFlashData0[i])
                    {
                        nErr = (int)unPointerOffset;
                        break;
                    }
                    unPointerOffset++;
                }

                if (nErr == -1)
                {
                    for (int i = 0; i < 16; i++)
                    {
                        if (m_aucBinBuf[unPointerOffset] != m_aucFlashData1[i])
                        {
                            nErr = (int)unPointerOffset;
                            break;
                        }
                        unPointerOffset++;
                    }
                }

                if (nErr == -1)
                {
                    for (int i = 0; i < 16; i++)
                    {
                        if (m_aucBinBuf[unPointerOffset] != m_aucFlashData2[i])
                        {
                            nErr = (int)unPointerOffset;
                            break;
                        }
                        unPointerOffset++;
                    }

                }

                if (nErr == -1)
                {
                    for (int i = 0; i < 16; i++)
                    {
                        if (m_aucBinBuf[unPointerOffset] != m_aucFlashData3[i])
                        {
                            nErr = (int)unPointerOffset;
                            break;
                        }
                        unPointerOffset++;
                    }
                }

                if (nErr != -1)
                {
                    FwUpgraderRaiseEvent(FCOEMessageType.Error, "Mismatch between BinFile and the ReadBack Flash at byte " + nErr);
                    return -4;
                }

                m_unPacketNumber++;
            }

            return 1;
        }

        /// <summary>
        /// Runs on each FlashPointer answer while writing. Status 0x0F fails the upgrade and 0x0E
        /// polls the pointer again. Otherwise the next packet is sent, or read-back begins after
        /// the last one. Writing fills progress from 0 to 0.5, reported every 256 bytes, so packet
        /// 8 of a 1024-byte image gives 0.25.
        /// </summary>
        private void CheckAndWriteNextPacket()
        {
            if ((m_aucFlashPointer[0] & 0x0F) == 0x0F)
            {
                FwUpgraderRaiseEvent(FCOEMessageType.Error, "Error while writing flash. Abort operation...");
                m_eState = EGeneralState.nUPGRADEFAILED;
            }
            else if ((m_aucFlashPointer[0] & 0x0F) == 0x0E)
            {
                m_isFlashPointerRefresh = false;
                m_oDevice.GetValue("FlashPointer_FWU", false);
                FwUpgraderRaiseEvent(FCOEMessageType.Comment, "Writting is running. Skip write command...");
            }
            else
            {
                if (((m_unPacketNumber * 64) % 256) == 0 && m_unPacketNumber != 0)
                {
                    m_dProgress = m_unPacketNumber * 64.0 / m_unFileLength / 2;
                    FwUpgraderRaiseEvent(FCOEMessageType.Write, String.Format("Writing flash: {0} / {1} bytes", m_unPacketNumber * 64, m_unFileLength), m_dProgress);
                }

                // Time since the packet was sent feeds the minimum, maximum and summed intervals.
                int nTmpMaxWriteInterval = (int)(DateTime.Now - m_oStartWriteTime).TotalMilliseconds;
                m_unMoyWriteInterval += (uint)nTmpMaxWriteInterval;

                // The first packet always resets the maximum.
                if (nTmpMaxWriteInterval > m_nMaxWriteInterval || m_unPacketNumber == 1)
                {
                    m_nMaxWriteInterval = nTmpMaxWriteInterval;
                    m_unMaxWritePacket = m_unPacketNumber;
                }

                if (nTmpMaxWriteInterval < m_nMinWriteInterval)
                {
                    m_nMinWriteInterval = nTmpMaxWriteInterval;
                }

                // The counter has passed the image, so the timing statistics are printed and
                // reset, and the counter restarts at 0 for read-back.
                if ((m_unPacketNumber * 64) >= m_unFileLength)
                {
                    string szText = String.Format("Max Write Time: {0}ms at packet number {1}.\nMin Write Time: {2}ms and moy time : {3}ms.",
                    m_nMaxWriteInterval, m_unMaxWritePacket, m_nMinWriteInterval, m_unMoyWriteInterval / m_unPacketNumber);
                    System.Console.WriteLine(szText);

                    m_nMaxWriteInterval = 0;
                    m_nMinWriteInterval = TIMEOUT;
                    m_unMoyWriteInterval = 0;

                    FwUpgraderRaiseEvent(FCOEMessageType.Write, String.Format("wrote {0} / {1} bytes", m_unPacketNumber * 64, m_unFileLength), m_dProgress);
                    m_unPacketNumber = 0;
                    // Read-back starts before the state changes. The state tested just below still
                    // tells the first image from the BG image.
                    // The first batch is capped to the packets there are, as the later ones are.
                    ReadNextPackets(Math.Min(m_unReadPacketSimultaneous, (m_unFileLength - 1) / 64 + 1));
                    if (m_eState == EGeneralState.nWRITEFLASHBIG)
                    {
                        FwUpgraderRaiseEvent(FCOEMessageType.Comment, "End of upload bin file 2, Starting verification download...");
                        m_eState = EGeneralState.nREADFLASHBIG;
                    }
                    else
                    {
                        FwUpgraderRaiseEvent(FCOEMessageType.Comment, "End of upload, Starting download...");
                        m_eState = EGeneralState.nREADFLASH;
                    }
                    m_nUpgrateTimeOut = TIMEOUT;
                }
                else
                {
                    SendNextPackets();
                }
            }
        }

        /// <summary>
        /// Runs on each FlashPointer answer during read-back, but acts only while a batch is being
        /// read and all four data registers have answered. Each check advances one packet, and the
        /// next batch is requested only when the counter reaches the batch end. After the last
        /// packet, the device is told to flash the image. Reading fills progress from 0.5 to 1.
        /// </summary>
        private void CheckAndReadNextPacket()
        {
            if (m_isReadingFlash && m_isFlashData0Refresh && m_isFlashData1Refresh && m_isFlashData2Refresh && m_isFlashData3Refresh)
            {
                int nFalseReturn = CheckReadFlash();

                // A busy status (-1) ends checking for this batch and polls the pointer, while
                // lower codes fail the upgrade.
                if (nFalseReturn < 0)
                {
                    m_isReadingFlash = false;
                    if (nFalseReturn < -1)
                    {
                        FwUpgraderRaiseEvent(FCOEMessageType.Error, "Error while reading flash. Abort operation...");
                        m_eState = EGeneralState.nUPGRADEFAILED;
                    }
                    else
                    {
                        m_isFlashPointerRefresh = false;
                        m_oDevice.GetValue("FlashPointer_FWU", false);
                        FwUpgraderRaiseEvent(FCOEMessageType.Comment, "Reading is running. Skip write command...");
                    }
                }
                else
                {
                    // Flags are cleared so the next check waits for fresh data.
                    m_isFlashData0Refresh = false;
                    m_isFlashData1Refresh = false;
                    m_isFlashData2Refresh = false;
                    m_isFlashData3Refresh = false;
                    m_isFlashPointerRefresh = false;

                    if (m_unPacketNumber != m_unPacketNumberToReach) 
                    {
                        // Wait for all packet to be performed
                        return;
                    }

                    // With 512 of 1024 bytes read, progress is 0.75.
                    if (((m_unPacketNumber * 64) % 256) == 0 && m_unPacketNumber != 0)
                    {
                        m_dProgress = m_unPacketNumber * 64.0 / m_unFileLength / 2 + 0.5;
                        FwUpgraderRaiseEvent(FCOEMessageType.Read, String.Format("Reading flash: {0} / {1} bytes", m_unPacketNumber * 64, m_unFileLength), m_dProgress);
                    }

                    int nTmpMaxWriteInterval;
                    nTmpMaxWriteInterval = (int)(DateTime.Now - m_oStartWriteTime).TotalMilliseconds;
                    m_unMoyWriteInterval += (uint)nTmpMaxWriteInterval;

                    if (nTmpMaxWriteInterval > m_nMaxWriteInterval)
                    {
                        m_nMaxWriteInterval = nTmpMaxWriteInterval;
                        m_unMaxWritePacket = m_unPacketNumber;
                    }

                    if (nTmpMaxWriteInterval < m_nMinWriteInterval)
                    {
                        m_nMinWriteInterval = nTmpMaxWriteInterval;
                    }

                    if ((m_unPacketNumber * 64) >= m_unFileLength)
                    {
                        string szText;

                        // The mean is per batch: the summed intervals times the batch size,
                        // divided by the packets read.
                        szText = String.Format("Max Read Time: {0}ms at packet number {1}.\nMin Read Time: {2}ms and moy time : {3}ms.",
                            m_nMaxWriteInterval, m_unMaxWritePacket, m_nMinWriteInterval, m_unMoyWriteInterval * m_unReadPacketSimultaneous / m_unPacketNumber);
                        System.Console.WriteLine(szText);

                        m_nMaxWriteInterval = 0;
                        m_nMinWriteInterval = TIMEOUT;
                        m_unMoyWriteInterval = 0;
                        uint nFileNumber;
                        // The read-back state tells which image was verified, and that image
                        // number selects the flash command.
                        if (m_eState == EGeneralState.nREADFLASHBIG)
                        {
                            nFileNumber = 2;
                        }
                        else
                        {
                            nFileNumber = 1;
                        }

                        FwUpgraderRaiseEvent(FCOEMessageType.Read, String.Format("Reading flash: {0} / {0} bytes. Upload verification successfull.", m_unFileLength), m_dProgress);
                        FwUpgraderRaiseEvent(FCOEMessageType.Comment, String.Format("Reading flash: Bin file {1} upload verification successfull.\nWaiting reboot...", m_unFileLength, nFileNumber));
                        StartDeviceFlashing(nFileNumber);
                        m_isReadingFlash = false;
                        m_oProgressDate = DateTime.Now;
                        m_oRebootDate = m_oProgressDate;
                        if (m_eState == EGeneralState.nREADFLASHBIG)
                        {
                            m_nUpgrateTimeOut = FLASHINGTIMEBIG;
                            m_eState = EGeneralState.nWAITINGFLASHBIGDEVICE;
                        }
                        else
                        {
                            m_nUpgrateTimeOut = FLASHINGTIME;
                            m_eState = EGeneralState.nWAITINGFLASHDEVICE;
                        }
                    }
                    else
                    {
                        // Remaining packets are ceil(length / 64) minus those already checked,
                        // capped at the batch size. A 1024-byte image has 16 packets, so with 12
                        // checked and batches of 8, the last batch is 4.
                        uint NbPacketsToRead = ((m_unFileLength - 1) / 64 + 1) - m_unPacketNumber;
                        if (NbPacketsToRead > m_unReadPacketSimultaneous)
                        { // Max Simultaneous Read packets is "m_unReadPacketSimultaneous"
                            NbPacketsToRead = m_unReadPacketSimultaneous;
                        }
                        ReadNextPackets(NbPacketsToRead);
                        m_nUpgrateTimeOut = TIMEOUT;
                    }
                }
            }
        }

        /// <summary>
        /// Stores each register answer and sets its refresh flag, ignoring answers with an invalid
        /// register access or no data. A FlashPointer answer also drives the current write or
        /// read-back step, so the packet chains run from this handler.
        /// </summary>
        private void OndataDevEvtOccured(object? oSource, FCOCDataDevEventArgs oDataDevEventArgs)
        {
            if (oDataDevEventArgs.DataState != FCOEDataState.InvalidRegAccess && oDataDevEventArgs.Data != null)
            {
                switch (oDataDevEventArgs.RegisterName)
                {
                    case "Version_FWU":
                        // A zero top byte means a plain version with an unknown hardware version
                        // (-1). Otherwise the four bytes, from the top, hold hardware major,
                        // hardware minor, firmware major and firmware minor: 0x01020304 gives
                        // firmware 0x00030004 (3.4) and hardware 0x00010002 (1.2).
                        if ((((long)oDataDevEventArgs.Data >> 24) & 0xFF) == 0)
                        {
                            m_nDeviceFWVersion = (int)(long)oDataDevEventArgs.Data;
                            m_nDeviceHWVersion = -1;
                        }
                        else
                        {
                            m_nDeviceFWVersion = (int)((long)oDataDevEventArgs.Data & 0xFF);
                            m_nDeviceFWVersion += (int)(((long)oDataDevEventArgs.Data << 8) & 0xFF0000);
                            m_nDeviceHWVersion = (int)(((long)oDataDevEventArgs.Data >> 16) & 0xFF);
                            m_nDeviceHWVersion += (int)(((long)oDataDevEventArgs.Data >> 8) & 0xFF0000);
                        }
                        m_isVersionRefresh = true;
                        break;
                    case "Type_FWU":
                        // Only the first 4 bytes of the answer, read little-endian, form the type
                        // model.
                        byte[] aucTmp = new byte[4];
                        Array.Copy((byte[])oDataDevEventArgs.Data, aucTmp, 4);
                        m_lDeviceTypeModel = BitConverter.ToInt32(aucTmp, 0);
                        m_isTypeRefresh = true;
                        break;
                    case "FlashPointer_FWU":
                        // Copies 6 bytes, so the answer must hold at least that many.
                        Array.Copy((byte[])oDataDevEventArgs.Data, m_aucFlashPointer, 6);
                        m_isFlashPointerRefresh = true;

                        // In the other states the pointer is only stored.
                        switch (m_eState)
                        {
                            case EGeneralState.nREADFLASH:
                            case EGeneralState.nREADFLASHBIG:
                                CheckAndReadNextPacket();
                                break;
                            case EGeneralState.nWRITEFLASH:
                            case EGeneralState.nWRITEFLASHBIG:
                                CheckAndWriteNextPacket();
                                break;
                        }
                        break;
                    case "FlashData0_FWU":
                        ((byte[])oDataDevEventArgs.Data).CopyTo(m_aucFlashData0, 0);
                        m_isFlashData0Refresh = true;
                        break;
                    case "FlashData1_FWU":
                        ((byte[])oDataDevEventArgs.Data).CopyTo(m_aucFlashData1, 0);
                        m_isFlashData1Refresh = true;
                        break;
                    case "FlashData2_FWU":
                        ((byte[])oDataDevEventArgs.Data).CopyTo(m_aucFlashData2, 0);
                        m_isFlashData2Refresh = true;
                        break;
                    case "FlashData3_FWU":
                        ((byte[])oDataDevEventArgs.Data).CopyTo(m_aucFlashData3, 0);
                        m_isFlashData3Refresh = true;
                        break;
                }
            }
        }

        /// <summary>
        /// During a restart, lost, disconnected and timeout events are only logged. Otherwise any
        /// of them sets the failure state, and the loop cleans up on its next pass. Other
        /// communication states are ignored.
        /// </summary>
        private void OnComDevEvtOccured(object? oSource, FCOCComDevEventArgs oComDevEventArgs)
        {
            bool isFailed = false;
            switch (oComDevEventArgs.ComState)
            {
                case FCOEComState.Lost:
                    if (!m_isRestarting)
                    {
                        System.Console.Error.WriteLine("Com event : Lost");
                        isFailed = true;
                    }
                    else
                    {
                        System.Console.WriteLine("Com event : Lost when restarting.");
                    }
                    break;
                case FCOEComState.Disconnected:
                    if (!m_isRestarting)
                    {
                        System.Console.Error.WriteLine("Com event : Disconnected");
                        isFailed = true;
                    }
                    else
                    {
                        System.Console.WriteLine("Com event : Disconnected when restarting.");
                    }
                    break;
                case FCOEComState.Timeout:
                    if (!m_isRestarting)
                    {
                        System.Console.WriteLine("Com event : Timeout");
                        isFailed = true;
                    }
                    else
                    {
                        System.Console.WriteLine("Com event : Timeout when restarting");
                    }
                    break;
            }

            if (isFailed)
            {
                m_eState = EGeneralState.nUPGRADEFAILED;
            }
        }

        /// <summary>
        /// Accepts an erase answer only when there is no checksum error, the header is 51 and the
        /// parameter text equals MemoryErased. Anything else raises an Error event and returns
        /// false.
        /// </summary>
        private bool CheckEraseAnswer(CIPMessage oMessage)
        {
            string szErr;
            if (oMessage.Error == 1)
            {
                szErr = "Received false checksum after erasing flash";
            }
            else if (oMessage.Header != 51)
            {
                szErr = "Received false header after erasing flash";
            }
            else
            {
                string szError = Encoding.ASCII.GetString(oMessage.Parameters, 0, oMessage.NbOfParameters - 2);
                if (szError != "MemoryErased")
                {
                    szErr = "Received false parameters after erasing flash: " + szError;
                }
                else
                {
                    FwUpgraderRaiseEvent(FCOEMessageType.Comment, "Erase Flash succeeded.");
                    return true;
                }
            }
            FwUpgraderRaiseEvent(FCOEMessageType.Error, szErr);
            return false;
        }

        /// <summary>
        /// Applies the same checks to a write answer, which must carry the BytesWritten text.
        /// Success raises no event.
        /// </summary>
        private bool CheckWriteFlashAnswer(CIPMessage oMessage)
        {
            string szErr;
            if (oMessage.Error == 1)
            {
                szErr = "Received false checksum after erasing flash";
            }
            else if (oMessage.Header != 51)
            {
                szErr = "Received false header after erasing flash";
            }
            else
            {
                string szError = Encoding.ASCII.GetString(oMessage.Parameters, 0, oMessage.NbOfParameters - 2);
                if (szError != "BytesWritten")
                {
                    szErr = "Received false parameters after erasing flash: " + szError;
                }
                else
                {
                    return true;
                }
            }
            FwUpgraderRaiseEvent(FCOEMessageType.Error, szErr);
            return false;
        }

        /// <summary>
        /// Returns the read-back batch size. For a RAP device with a known interface, the device
        /// buffer is first set to the interface's maximum packet size, and the batch is
        /// (MaxPacketSize - 8) / 80, rounded down, so 648 gives 8. Other devices, or an unknown
        /// interface (negative index), get 1.
        /// </summary>
        private static uint CalculateMaxRdPacketSim(FCOCDevice oDevice)
        {
            FCOCRAPDevice oIPDevice2 = oDevice as FCOCRAPDevice;
            if (oIPDevice2 != null)
            {
                int nCurrentInterfaceInfo = oDevice.GetThisInterfaceInfo();

                // Detect unknown at first
                if (nCurrentInterfaceInfo < 0)
                {
                    return 1;
                }
                FCOCInterfaceInfo oCurrentInterfaceInfo = oIPDevice2.InterfacesInfo[nCurrentInterfaceInfo];

                if (oCurrentInterfaceInfo != null)
                {
                    oIPDevice2.SetBufferSize(oCurrentInterfaceInfo.MaxPacketSize);
                }

                return (uint)(oIPDevice2.MaxPacketSize - 8) / 80;
            }

            return 1;
        }

        /// <summary>
        /// Chosen by GetBinType from the signatures found. UNKNOWN (-1) makes TestVersionAndType
        /// refuse the upgrade.
        /// </summary>
        private enum EBinFileType
        {
            nBIN_PIC = 0,
            nBIN_ARM32,
            nBIN_ARM_MIMXRT,
            nBIN_LTBGBL,
            nBIN_UNKNOWN = -1
        }

        /// <summary>
        /// STD for single-image files. LITTLE or BIG comes from bit 0x80 of the device version.
        /// </summary>
        private enum EDeviceMode
        {
            nMODE_STD = 0,
            nMODE_LITTLE,
            nMODE_BIG
        }

        /// <summary>
        /// Loop states for Upgrade. States with no case there stop the loop through its default
        /// branch.
        /// </summary>
        private enum EGeneralState
        {
            nSTART = 0,
            nCHECKTYPEMODEL,
            nWAITINGREBOOTLITTLE,
            nCHECKLITTLEMODE,
            nASKUPDATELITTLEMODE,
            nERASEFLASHANSWER,
            nWRITEIPFLASH,
            nREADIPFLASH,
            nRESETIPPROCESSOR,
            nWRITEFLASH,
            nREADFLASH,
            nWAITINGFLASHDEVICE,
            nCHECKNEWFWVERSIONANSWER,
            nWRITEFLASHBIG,
            nREADFLASHBIG,
            nWAITINGFLASHBIGDEVICE,
            nCHECKNEWFWVERSIONBIGANSWER,
            nUPLOADWEBFILE,
            nERASEFLASHANSWER2,
            nWRITEWEBFLASH,
            nUPGRADEFAILED,
            nUPGRADESUCCEEDED,
        }

        /// <summary>
        /// This order fixes the indexes of ms_aszSignatures and of the per-signature arrays. LT and
        /// BG, at 0 and 1, also index the LT/BG pairs.
        /// </summary>
        private enum ESignatures
        {
            nSIGN_5COLT = 0,
            nSIGN_5COBG,
            nSIGN_5COBL,
            nSIGN_TORSANEX32,
            nSIGN_TORSANEX
        }

    }
}
