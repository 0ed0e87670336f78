/*
 * Implements a master for a framed register protocol over a serial-style port: one top-level
 * device owns the port and a background thread, while nested and other devices share that thread.
 * Each cycle the thread asks GetNextPacket for a packet. GetNextPacket steps through a small state
 * machine: first this device's own register reads and writes, then one routed frame per nested
 * device, then one frame per other device. Each packet is sent with retries, and the reply in the
 * same buffer goes to HandleAnswer. HandleAnswer checks addresses, size, checksum and frame ID,
 * and then matches answer items against the queue of pending reads to notify callbacks.
 */
namespace CalsaLix.Devices
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    using CalsaLix.Enums;
    using CalsaLix.Interfaces;
    using CalsaLix.Tools;
    using CalsaLix.Types;
    /// <summary>
    /// A device built with isNested false owns the port and starts the communication thread in its
    /// constructor. Sub-devices and other devices are built with isNested true, have no port or
    /// thread of their own, and are only driven through the parent's GetNextPacket and
    /// HandleAnswer.
    /// </summary>
    public class FCOCRAPDevice : FCOCDevice, FCOIRAPDevice
    {
        /// <summary>
        /// Initial packet size, and the largest buffer size the constructor accepts.
        /// </summary>
        private const int INITMAXPACKETSIZE = 128;
        /// <summary>
        /// Routing timeout of a sub-device created without one.
        /// </summary>
        public const int DEFAULTROUTINGTIMEOUT = 255;
        /// <summary>
        /// Written as the second byte of every request and expected as the first byte of answers to
        /// a top-level device; validated to 1..255 in the constructor.
        /// </summary>
        private readonly int m_nLocalAddress;
        /// <summary>
        /// Written as the first byte of every request. The value 0 changes the frame layout in
        /// CreateRequest (no ack header) and turns off the sender check in HandleAnswer.
        /// </summary>
        private int m_nRemoteAddress;
        private readonly FCOIPort m_oComPort;
        /// <summary>
        /// Starts as the documents folder path itself; SetDebugLogEnabled replaces it with a file
        /// path.
        /// </summary>
        private string m_szLogFilename = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        /// <summary>
        /// Devices that share this device's local address but talk to other remote addresses; they
        /// are polled in the OTHER_DEVICES step and receive answers through the address match at
        /// the end of HandleAnswer.
        /// </summary>
        private readonly ConcurrentDictionary<string, FCOCRAPDevice> m_oOtherDevicesList = [];
        /// <summary>
        /// Round-robin index into a snapshot of m_oOtherDevicesList. The first access at -1 lands
        /// in the IndexOutOfRangeException handler in GetNextPacket, which sets it to 0.
        /// </summary>
        private int m_nLastOtherDevice = -1;
        /// <summary>
        /// Devices reached through an interface number of this device; their requests are wrapped
        /// in routing frames and their answers arrive in 0xD_ blocks.
        /// </summary>
        private readonly ConcurrentDictionary<string, FCOCRAPDevice> m_oNestedDevicesList = [];
        /// <summary>
        /// Round-robin index of the next nested device to route; reset to 0 after a full pass or
        /// when it falls outside the snapshot.
        /// </summary>
        private int m_nLastRoutedNestedDevice = 0;
        /// <summary>
        /// Interface number this device is reached through when nested (0..15); -1 is used for
        /// other devices, and a top-level device keeps 0.
        /// </summary>
        private readonly int m_nInterface = 0;
        /// <summary>
        /// Routing timeout sent in the routing header when this device is routed to; only the low 6
        /// bits go on the wire.
        /// </summary>
        private readonly int m_nTimeout = DEFAULTROUTINGTIMEOUT;
        /// <summary>
        /// Order of the polling cycle. GetNextPacket moves MAIN_DEVICE to NESTED_DEVICES to
        /// OTHER_DEVICES and back to MAIN_DEVICE; REMOTE has no case of its own and falls into the
        /// default branch.
        /// </summary>
        private enum EDeviceSteps
        {
            MAIN_DEVICE,
            NESTED_DEVICES,
            OTHER_DEVICES,
            REMOTE
        }
        /// <summary>
        /// Kept between calls, so each call to GetNextPacket returns one packet and resumes the
        /// cycle where the previous call stopped.
        /// </summary>
        private EDeviceSteps m_eDevicesStep = EDeviceSteps.MAIN_DEVICE;
        /// <summary>
        /// True while the last CreateRequest left queue entries unsent. The next CreateRequest then
        /// skips adding autoread registers, so the backlog is cleared first.
        /// </summary>
        private bool m_isStillWaitingRead = false;
        /// <summary>
        /// Frame ID of the last accepted answer. A later ack repeating this ID is treated as stale
        /// and HandleAnswer returns -1, so the thread reads again.
        /// </summary>
        private int m_nLastTreatedFrameID = -1;
        /// <summary>
        /// Number of extra sends after the first failed one: 0 gives one attempt, 2 gives three.
        /// </summary>
        public uint RetryCount { get; set; } = 0;
        /// <summary>
        /// Static, so every instance takes this same lock before appending to its log file and
        /// lines from different devices do not interleave.
        /// </summary>
        private static readonly object ms_oLogFileMutex = new();
        private int m_nMaxPacketSize = INITMAXPACKETSIZE;
        /// <summary>
        /// The packet size is clamped to both this device's buffer and the parent's buffer limit;
        /// a negative parent limit means there is none.
        /// </summary>
        public int MaxPacketSize
        {
            // Worked example: with a buffer of 100 and a parent limit of 64, setting 128 stores
            // 64; with a parent limit of -1 it stores 100.
            get => m_nMaxPacketSize;
            set
            {
                if (value > m_nBufferSize)
                    value = m_nBufferSize;
                if (m_nParentMaxBufferSize >= 0 && value > m_nParentMaxBufferSize)
                    value = m_nParentMaxBufferSize;
                m_nMaxPacketSize = value;
            }
        }

        /// <summary>
        /// Unlike the local address, 0 is accepted here and makes CreateRequest build frames
        /// without the ack header.
        /// </summary>
        public int RemoteAddress {
            get => m_nRemoteAddress;
            set
            {
                if (value < 0 || value > 255)
                    throw new ArgumentException("Remote address must be between 0 and 255 !");
                m_nRemoteAddress = value;
            }
        }
        /// <summary>
        /// Read by the parent when it writes the routing header, e.g. the default 255 goes out as
        /// 255 &amp; 0x3F = 63.
        /// </summary>
        public int SubDeviceTimeout => m_nTimeout;


        /// <summary>
        /// nBufferSize is checked against INITMAXPACKETSIZE, so the working buffer never starts
        /// above 128 bytes. The remote address is range-checked here directly, not through the
        /// property. nInterface and nTimeout are stored only for nested devices.
        /// </summary>
        public FCOCRAPDevice(int nNumberOfRegisters, int nBufferSize, FCOIPort oComPort, int nLocalAddress, int nRemoteAddress, int nInterface,
                                bool isNested = false, long lThreadSleep = 1000, int nParentMaxBufferSize = -1, int nTimeout = DEFAULTROUTINGTIMEOUT)
            : base (nNumberOfRegisters, nBufferSize, lThreadSleep, nParentMaxBufferSize)
        {
            // The initial packet size stays INITMAXPACKETSIZE, so this check keeps it no larger
            // than the buffer, which the MaxPacketSize setter also requires.
            if (nBufferSize > INITMAXPACKETSIZE) throw new ArgumentException("This FRAP protocol implementation need an initial packet size not greater than " + INITMAXPACKETSIZE.ToString() + " bytes!");
            if (nLocalAddress < 1 || nLocalAddress > 255)
                throw new ArgumentException("Local address must be between 1 and 255 !");
            if (nRemoteAddress < 0 || nRemoteAddress > 255)
                throw new ArgumentException("Remote address must be between 0 and 255 !");
            m_nLocalAddress = nLocalAddress;
            m_nRemoteAddress = nRemoteAddress;
            m_isNested = isNested;
            if (!isNested)
            {    // If this device is not nested inside another
                // Only a top-level device starts the communication thread, and it needs a port to
                // do so; a null port throws before the thread starts.
                m_oComPort = oComPort ?? throw new ArgumentNullException("oComPort", "Port must be set for main device !");
                m_oComThread.Start();
            }
            else
            {    // This is a nested device
                m_nInterface = nInterface;
                m_nTimeout = nTimeout;
                // -1 is accepted without range checking; AddOtherDevice passes it, since other
                // devices are not reached through an interface.
                if (nInterface == -1) { }
                else if (nInterface < 0 || nInterface > 15)
                    throw new ArgumentException("Interface num must be between 0 and 15 !");
            }
        }
        public override void AddRegister(string szRegisterName, int nRegisterAddress, int nRegisterSize, FCOERegisterAccessType eRegisterAccessType,
                                            FCOERegisterDataType eDataType, bool isAutoReadEnabled, object? oGeneralCallbackParameter = null, 
                                            string? szAutoReadPreWriteRegisterName = null)
        {
            // Frap doesn't support register sizes bigger than 31 bytes because it uses the two high-order bits for special purposes
            if (nRegisterSize > 31) throw new ArgumentException("Register size cannot be greater than 31 for FRAP protocol !");
            // The 31-byte limit matches HandleAnswer, which reads a returned register's size from
            // the low 5 bits of a 0x20..0x3F byte.
            base.AddRegister(szRegisterName, nRegisterAddress, nRegisterSize, eRegisterAccessType, eDataType, isAutoReadEnabled, 
                                oGeneralCallbackParameter, szAutoReadPreWriteRegisterName);
        }
        /// <summary>
        /// The sub-device gets local address 255 and no port. Because its isNested flag is true,
        /// HandleAnswer skips its local-address check and it starts no thread. It inherits this
        /// device's routing timeout. A duplicate name throws and the created device is dropped.
        /// </summary>
        public override FCOCDevice AddSubDevice(string szNestedDeviceName, int nSubAddress, int nNumberOfRegisters, int nInterface)
        {
            FCOCRAPDevice oSubDevice = new(nNumberOfRegisters, INITMAXPACKETSIZE, null!, 255, nSubAddress, nInterface, true, 
                                            nParentMaxBufferSize: -1, nTimeout: m_nTimeout);
            if (m_oNestedDevicesList.TryAdd(szNestedDeviceName, oSubDevice) == false) throw new ArgumentException("An nested device with Key = " + szNestedDeviceName + " already exists.");
            return oSubDevice;
        }
        /// <summary>
        /// Same as the override, except that the routing timeout is given explicitly instead of
        /// inherited.
        /// </summary>
        public FCOCDevice AddSubDevice(string szNestedDeviceName, int nSubAddress, int nNumberOfRegisters, int nInterface, int nTimeout)
        {
            FCOCRAPDevice oSubDevice = new(nNumberOfRegisters, INITMAXPACKETSIZE, null!, 255, nSubAddress, nInterface, true, 
                                            nParentMaxBufferSize: -1, nTimeout: nTimeout);
            return m_oNestedDevicesList.TryAdd(szNestedDeviceName, oSubDevice) == false ? throw new ArgumentException("An nested device with Key = " + szNestedDeviceName + " already exists.", nameof(szNestedDeviceName)) : oSubDevice;
        }
        /// <summary>
        /// Throws when the name is unknown. Removal only shifts the round-robin snapshot used by
        /// GetNextPacket, whose counter resets when it falls outside the list.
        /// </summary>
        public override void RemoveSubDevice(string szNestedDeviceName)
        {
            if (m_oNestedDevicesList.TryRemove(szNestedDeviceName, out _) == false) throw new ArgumentException("The nested device " + szNestedDeviceName + " does not exist", nameof(szNestedDeviceName));
        }
        public FCOCDevice AddOtherDevice(string szOtherDeviceName, int nAddress, int nNumberOfRegisters)
        {
            // Like a nested device, an other device has no port or thread of its own: this device's
            // thread drives it.
            FCOCRAPDevice oOtherDevice = new(nNumberOfRegisters, INITMAXPACKETSIZE, null!, m_nLocalAddress, nAddress, -1, true, 
                                    nParentMaxBufferSize: -1, nTimeout: DEFAULTROUTINGTIMEOUT);
            return m_oOtherDevicesList.TryAdd(szOtherDeviceName, oOtherDevice) == false ? throw new ArgumentException("An other device with Key = " + szOtherDeviceName + " already exists.", nameof(szOtherDeviceName)) : oOtherDevice;
        }
        public void RemoveOtherDevice(string szOtherDeviceName)
        {
            // Throws when the name is unknown; an index left beyond the new count is reset by
            // GetNextPacket on its next pass.
            if (m_oOtherDevicesList.TryRemove(szOtherDeviceName, out _) == false) throw new ArgumentException("The other device " + szOtherDeviceName + " does not exist");
        }
        public override FCOIPort GetCommunicationPort()
        {
            return m_oComPort;
        }
        /// <summary>
        /// Hides the base method, so it only runs when called through an FCOCRAPDevice reference.
        /// After the base stores the limit, the packet size is pulled down to the current buffer
        /// size.
        /// </summary>
        public new void SetMaxParentBufferSize(int nParentMaxBufferSize)
        {
            base.SetMaxParentBufferSize(nParentMaxBufferSize);
            if (m_nMaxPacketSize > m_nBufferSize) m_nMaxPacketSize = m_nBufferSize;
        }
        /// <summary>
        /// Also a hiding method. Worked example: with a parent limit of 64, a request for 100
        /// stores 64 and the packet size is then cut to at most 64; with a limit of -1 the base
        /// setter gets 100.
        /// </summary>
        public new void SetBufferSize(int nBufferSize)
        {
            // The buffer size is capped at the parent's limit (none when negative), and the packet
            // size is then pulled down to fit.
            if (m_nParentMaxBufferSize < 0 || nBufferSize <= m_nParentMaxBufferSize) base.SetBufferSize(nBufferSize);
            else m_nBufferSize = m_nParentMaxBufferSize;
            if (m_nMaxPacketSize > m_nBufferSize) m_nMaxPacketSize = m_nBufferSize;
        }
        /// <summary>
        /// Looks only in the nested list; a device added through AddOtherDevice is not found.
        /// Contains is done on the value collection by reference equality of the device objects.
        /// </summary>
        public bool IsSubDevicePresent(FCOCDevice oDevice)
        {
            return m_oNestedDevicesList.IsEmpty == false && oDevice is FCOCRAPDevice device && m_oNestedDevicesList.Values.Contains(device);
        }
        public override int GetInterface()
        {
            return m_nInterface;
        }
        public override void SetDebugLogEnabled(bool isEnabled)
        {
            // The default path is built from the user profile with a backslash separator and a
            // fixed file name.
            SetDebugLogEnabled(isEnabled, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + @"\Desktop\FCOCIPDeviceLog.txt");
        }
        public void SetDebugLogEnabled(bool isEnabled, string szLogFilename)
        {
            // The flag is set even when only the file name changes; every WriteComLog call and the
            // log line in NotifyComDevEvtOccured depend on it.
            m_isDebugLogEnabled = isEnabled;
            // A name without a directory separator is placed in the documents folder.
            if (!szLogFilename.Contains(Path.DirectorySeparatorChar)) szLogFilename = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), szLogFilename);
            m_szLogFilename = szLogFilename;
        }
        /// <summary>
        /// Appends one timestamped line. When a buffer and a non-empty range are given, the frame's
        /// data length, decoded from the size byte two places after nFirstIndex, is written,
        /// followed by a hex dump made by PrintMsg. The log file is opened, written and closed
        /// under the shared static lock on each call.
        /// </summary>
        protected void WriteComLog(string szDesc, byte[]? aucBuffer, int nFirstIndex, int nLastIndex, bool isAddExtraReturn)
        {
            DateTime oDateTime = DateTime.Now;
            string szCurrentLocalDateTime = oDateTime.ToString("G");
            lock (ms_oLogFileMutex)
            {
                using StreamWriter oLogFile = File.AppendText(m_szLogFilename);
                // The newline is written first, so each entry starts on its own line;
                // isAddExtraReturn adds a blank line after the entry.
                oLogFile.Write(Environment.NewLine + szCurrentLocalDateTime + " " + szDesc);
                // If there's useful data to print
                if (aucBuffer != null && nFirstIndex < nLastIndex)
                {
                    int[] aiDataSizeInfo = GetDataSize(aucBuffer, nFirstIndex + 2);
                    oLogFile.Write(string.Format(" (data length={0,3:G}", aiDataSizeInfo[0]) + "):");
                    string[] aszMsg = [" "];
                    PrintMsg(aucBuffer, nFirstIndex, nLastIndex, aszMsg);
                    oLogFile.Write(aszMsg[0]);
                }
                if (isAddExtraReturn)
                {
                    oLogFile.Write(Environment.NewLine);
                }
                oLogFile.Flush();
                oLogFile.Close();
            }
        }
        /// <summary>
        /// Returns [size, index just past the size bytes]. A first byte above 127 means the size
        /// continues in the next byte: 0x85 then 0x02 gives 5 + 2 * 128 = 261, and the returned
        /// index moves past both bytes.
        /// </summary>
        private static int[] GetDataSize(byte[] aucBuffer, int nDataSizeIndex)
        {
            // The size byte is masked to 0..255 before the extended-size test.
            int nDataSize = aucBuffer[nDataSizeIndex++] & 0xFF;
            if (nDataSize > 127) //0x7f
            { // if size is bigger than 127, we use extended size
                // A set high bit in the second size byte would mean a third size byte, which this
                // decoder does not read; it only reports it.
                if ((aucBuffer[nDataSizeIndex] & 0x80) == 0x80) Console.Error.WriteLine("FCOCRAPDevice error : Packet size > 16383");
                nDataSize = (nDataSize & 127) + ((aucBuffer[nDataSizeIndex++] & 0xFF) * 0x80);
            }
            int[] aiRetVal = [nDataSize, nDataSizeIndex];
            return aiRetVal;
        }
        /// <summary>
        /// Appends a space-separated hex dump of buffer[nFirstIndex..nLastIndex) to aszMsg[0] and
        /// returns the last index it consumed. The string array is used as a shared output slot
        /// across recursive calls. At the extended-size position it prints "--" when the frame is
        /// packed. A routing header (0xC_) or routed-answer header (0xD_) found there is printed
        /// with its fields, and the inner frame is printed recursively between square brackets.
        /// </summary>
        private static int PrintMsg(byte[] aucBuffer, int nFirstIndex, int nLastIndex, string[] aszMsg)
        {
            int[] aiDataSizeInfo = GetDataSize(aucBuffer, nFirstIndex + 2);
            int nBufferOffset = nFirstIndex;
            while (nBufferOffset < nLastIndex)
            {
                // Offset 3 is where the extended size byte sits in an unpacked frame and where the
                // first item or header sits in a packed frame. For a packed frame nothing is
                // consumed here, so the byte at this offset is then examined as a header.
                if (nBufferOffset == nFirstIndex + 3)
                {
                    if (aiDataSizeInfo[0] <= 127) // 0x7f
                    {
                        aszMsg[0] += "-- ";
                    }
                    else
                    {
                        aszMsg[0] += string.Format("{0,2:X2} ", aucBuffer[nBufferOffset]);
                        nBufferOffset++;
                    }
                    if ((aucBuffer[nBufferOffset] & 0xF0) == 0xC0)
                    {
                        // For a routing header the inner size follows the header byte and timeout
                        // byte, so the inner frame starts at the index GetDataSize returns after
                        // reading from offset +2.
                        int[] aiNewDataSizeInfo = GetDataSize(aucBuffer, nBufferOffset + 2);
                        string[] aszSubMsg = [""];
                        aszMsg[0] += string.Format("{0,2:X2} {1,2:X2} {2,2:X2} ", aucBuffer[nBufferOffset], aucBuffer[nBufferOffset + 1], aucBuffer[nBufferOffset + 2])
                                        + (aiNewDataSizeInfo[1] > nBufferOffset + 3 ? string.Format("{0,2:X2} ", aucBuffer[nBufferOffset + 3]) : "--") + "[";
                        // The recursion stops two bytes before the outer end, leaving the outer
                        // end marker and checksum to be printed by this loop after the returned
                        // index is incremented.
                        nBufferOffset = PrintMsg(aucBuffer, aiNewDataSizeInfo[1], nLastIndex - 2, aszMsg);
                        aszMsg[0] += aszSubMsg[0] + "]";
                    }
                    else
                    {
                        if ((aucBuffer[nBufferOffset] & 0xF0) == 0xD0)
                        {
                            // A routed answer has no timeout byte, so its inner size follows the
                            // header directly at offset +1.
                            int[] aiNewDataSizeInfo = GetDataSize(aucBuffer, nBufferOffset + 1);
                            string[] aszSubMsg = [""];
                            aszMsg[0] += string.Format("{0,2:X2}    {1,2:X2} ", aucBuffer[nBufferOffset], aucBuffer[nBufferOffset + 1])
                                            + (aiNewDataSizeInfo[1] > nBufferOffset + 2 ? string.Format("{0,2:X2}", aucBuffer[nBufferOffset + 2]) : "--") + "[";
                            nBufferOffset = PrintMsg(aucBuffer, aiNewDataSizeInfo[1], nLastIndex - 2, aszMsg);
                            aszMsg[0] += aszSubMsg[0] + "]";
                        }
                        else
                        {
                            aszMsg[0] += string.Format("{0,2:X2}", aucBuffer[nBufferOffset]) + " ";
                        }
                    }
                }
                else
                {
                    aszMsg[0] += string.Format("{0,2:X2}", aucBuffer[nBufferOffset]) + " ";
                }
                nBufferOffset++;
            }
            // Removes the single trailing separator. This assumes at least one character was
            // appended, which the non-empty range checked by WriteComLog gives.
            aszMsg[0] = aszMsg[0][..^1];
            // Returns the last index printed, not the next, because callers increment after a
            // recursive call.
            return nBufferOffset - 1;
        }
        /// <summary>
        /// Builds one request frame at nBufferOffset from this device's request queue: addresses,
        /// optional ack header, write and read items, end marker and checksum, with the size field
        /// packed to one byte when it fits. Items that do not fit stay queued, and NotFinished
        /// reports this. Read items are moved to the answers queue tagged with the frame ID, for
        /// HandleAnswer to match. When the queue is empty nothing is written and the returned
        /// offset equals the input.
        /// </summary>
        private CGetNextPacketResult CreateRequest(byte[] aucBuffer, int nBufferOffset, bool isPreviousReadStillWaiting, int nMaxTxBufSize,
                                                    int nMaxRxBufSize, int nInitialReturnBufSize)
        {
            int nInitialTxStartIndex = nBufferOffset;
            if (isPreviousReadStillWaiting == false)
            {    // If we don't have unfinished data from previous register sending, we add autoread registers
                AddAutoreadRegisterToQueue();
            }
            // The Rx figure subtracts the return size already used by enclosing routing frames,
            // which nested calls receive through nInitialReturnBufSize.
            if (m_isDebugLogEnabled) WriteComLog("Max size used: \tTx=" + (nMaxTxBufSize - nBufferOffset) + "\tRx=" + (nMaxRxBufSize - nInitialReturnBufSize), null, 0, 0, false);
            FCOCRegisterDevice oRegister;
            int nExpectedReturnBufSize = 0;

            if (m_oRequestQueue.IsEmpty == false)
            {
                // Layout before packing: [remote][local][size][extended size][E1][frame ID] for a
                // non-zero remote address, or the same without the last two bytes when it is 0.
                // The size bytes are filled in after the items are written.
                aucBuffer[nBufferOffset] = (byte)m_nRemoteAddress;
                aucBuffer[nBufferOffset + 1] = (byte)m_nLocalAddress;
                if (m_nRemoteAddress != 0)
                {    // Global ACK
                    aucBuffer[nBufferOffset + 4] = 0xE1;
                    // The ID is post-incremented, so m_nFrameID - 1 is the ID of the frame just
                    // built; read items and HandleAnswer both depend on this.
                    aucBuffer[nBufferOffset + 5] = (byte)m_nFrameID++;
                    nBufferOffset += 6;
                    // 8 bytes of answer overhead: two addresses, two size bytes, ack and frame ID,
                    // end marker and checksum.
                    nExpectedReturnBufSize += 8;
                }
                else
                {
                    nBufferOffset += 4;
                }
                while (m_oRequestQueue.IsEmpty == false)
                {
                    if (m_oRequestQueue.TryPeek(out FCOCQueueElement? oQueueElement) && oQueueElement != null && oQueueElement.m_oRegister != null)
                    {
                        oRegister = oQueueElement.m_oRegister;
                        if (oQueueElement.m_isReadRequest == false)
                        {
                            if (oQueueElement.m_oValue == null && oQueueElement.m_oRegister.AccessType != FCOERegisterAccessType.FCT)
                                throw new NullReferenceException("m_oValue of a register to write cannot be null");
                            else
                            {
                                // The item takes its size plus 2 header bytes, and 2 more bytes
                                // stay reserved for the end marker and checksum. When an item does
                                // not fit it stays at the head of the queue, so write order is
                                // kept for the next frame.
                                if (nBufferOffset + oRegister.Size + 2 < nMaxTxBufSize - 2)
                                {
                                    m_oRequestQueue.TryDequeue(out _);    // Remove from register to write queue
                                    nBufferOffset = FCOCRAPTools.FillBufferWithData(oRegister, oQueueElement.m_oValue!, aucBuffer, nBufferOffset);
                                }
                                else
                                {
                                    if (m_isDebugLogEnabled)
                                    {
                                        Console.WriteLine($"Missing space in FRAP request buffer. Regs write count remaining: {m_oRequestQueue.Count}");
                                        // The Fragmented event is raised only when debug logging
                                        // is enabled; the remaining items are sent in later frames
                                        // in either case.
                                        NotifyComDevEvtOccured(FCOEComState.Fragmented);
                                    }
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // Each read costs 2 request bytes (size and address) and its size plus
                            // 2 bytes in the answer, so both buffers bound how many reads fit in
                            // one frame.
                            if (nBufferOffset + 2 < nMaxTxBufSize - 2 && nExpectedReturnBufSize + oRegister.Size + 2 < nMaxRxBufSize)
                            {
                                m_oRequestQueue.TryDequeue(out _);
                                aucBuffer[nBufferOffset++] = (byte)oRegister.Size;
                                aucBuffer[nBufferOffset++] = (byte)oRegister.Address;
                                nExpectedReturnBufSize += 2 + oRegister.Size;
                            }
                            else break;
                            // The tag is the ID written in the header, which HandleAnswer compares
                            // with its waited frame ID. The entry is queued only after the item is
                            // written into the frame.
                            oQueueElement.m_nFrameID = m_nFrameID - 1;
                            m_oAnswersQueue.Enqueue(oQueueElement);
                        }
                    }
                    else
                    {
                        // Malformed queue entries are dropped so the loop can progress.
                        m_oRequestQueue.TryDequeue(out _);
                        Console.Error.WriteLine("CQueueElement in m_oRequestQueue is null or Register is null");
                    }
                }
                // EOM (End of Message)
                aucBuffer[nBufferOffset++] = 0xE3;
                // Counts every byte after the first size byte, including the extended slot, the
                // end marker and the checksum still to come. For example, a non-zero remote with
                // one 4-byte read gives an offset of 9 after the end marker, so the length is 9 -
                // 3 = 6; after packing the frame is [R][L][6][E1][ID][4][addr][E3][checksum], with
                // exactly 6 bytes after the size byte.
                int nLength = nBufferOffset - 3 - nInitialTxStartIndex;

                if (nLength < 0x80)
                {
                    // Packing: every byte after the extended slot moves down one, removing the
                    // slot. The length computed above already matches the packed frame because it
                    // counted the removed slot.
                    for (int i = nInitialTxStartIndex + 4; i < nBufferOffset; i++) aucBuffer[i - 1] = aucBuffer[i];
                    nBufferOffset--;
                    aucBuffer[nInitialTxStartIndex + 2] = (byte)(nLength & 0x7f);
                }
                else
                {
                    // Extended form: low 7 bits with the high bit set, then the next 7 bits. For
                    // example, 200 gives 0xC8 and 0x01.
                    aucBuffer[nInitialTxStartIndex + 2] = (byte)((byte)nLength | 0x80);
                    aucBuffer[nInitialTxStartIndex + 3] = (byte)((nLength >> 7) & 0x7f);
                }
                if (nLength > 16383) Console.Error.WriteLine("FCORAPDevice: Packet size is > 16383 !");
                // The answer will also be packed when it is short, saving its extended size byte.
                // For one 4-byte read, 8 + 6 = 14 becomes 13, the size of the packed reply.
                if (nExpectedReturnBufSize < 132) // 128 + 4
                    nExpectedReturnBufSize--;    // Frame is packed
                var nChecksum = 0;
                // The checksum is the low byte of the plain sum of every frame byte from the first
                // address up to and including the end marker.
                for (int i = nInitialTxStartIndex; i < nBufferOffset; i++) nChecksum += aucBuffer[i];
                aucBuffer[nBufferOffset++] = (byte)(nChecksum & 0xFF);
            }
            // NotFinished is true when items remain queued; the thread and GetNextPacket use it to
            // ask for another packet before the pause between cycles.
            return new CGetNextPacketResult(nBufferOffset, nExpectedReturnBufSize, m_oRequestQueue.IsEmpty == false, this);
        }

        /// <summary>
        /// Parses one answer frame starting at nBufferOffset. It returns a positive index when the
        /// frame was consumed (the end position on success, or start plus received length after a
        /// checksum or frame ID error). It returns -1 for a repeated ack of an already treated
        /// frame, so the caller reads again, and 0 when nothing usable was found, so the caller
        /// retries or times out. Nested devices are called recursively on routed blocks, and other
        /// devices get frames that come from their remote address.
        /// </summary>
        private int HandleAnswer(int nBytesReceived, byte[] aucBuffer, int nBufferOffset, object? oDestination)
        {
            // The frame ID this device last put in a request, as post-incremented in
            // CreateRequest.
            int nWaitedFrameID = m_nFrameID - 1;
            int nBufferOffsetDelta = 3;    // Start '0xFF' + '0xFF' + size, (not 4: start '0xFF' + '0xFF'+ size + extendedsize)
            // Byte 0 must be this device's local address and byte 1 the remote address. A remote
            // of 0 accepts any sender, and nested devices skip the local check because routed
            // inner frames carry the sub-device's own addressing.
            if (nBytesReceived >= 6 && nBufferOffset >= 0 && nBufferOffset + 6 <= aucBuffer.Length && ((m_nRemoteAddress == 0 || aucBuffer[nBufferOffset + 1] == m_nRemoteAddress) &&
                (m_isNested || aucBuffer[nBufferOffset] == m_nLocalAddress)))
            { // Disable Local &&Remote Addr checking for nested device
                int nInitialStartIndex = nBufferOffset;
                int nDataSize = aucBuffer[nInitialStartIndex + 2] & 0x7F;
                if ((aucBuffer[nInitialStartIndex + 2] & 0x80) != 0)
                {
                    // Same two-byte size form as the request: size byte 0x85 with extension 0x02
                    // gives 5 + 2 * 128 = 261, and the header grows to 4 bytes.
                    nDataSize += aucBuffer[nInitialStartIndex + 3] * 0x80;  // "Hi byte" of data size is here
                    nBufferOffsetDelta = 4;    // Start '0xFF' + '0xFF'+ size + extendedsize
                }
                if (nDataSize > 16383)
                {
                    Console.Error.WriteLine("Frap cannot handle packet bigger than 16383");
                    NotifyComDevEvtOccured(FCOEComState.FrameSizeError);
                    return 0;
                }
                // The size counts the bytes after the size field, checksum included, so the
                // checksum sits at start + size + header - 1 and the end marker one byte before
                // it.
                if (nBytesReceived >= nDataSize + 3 && nInitialStartIndex + nDataSize + nBufferOffsetDelta <= aucBuffer.Length)
                {    // + 3 because we need to have checksum byte
                    int nChecksum = 0;
                    for (int nIndex = nInitialStartIndex; nIndex < nInitialStartIndex + nDataSize + nBufferOffsetDelta - 1; nIndex++)
                        nChecksum += aucBuffer[nIndex] & 0xFF;    // Since the protocol cannot handle packets bigger than 16383, we don't need to add the high Byte of the data size.

                    // The comparison uses the low byte of the sum, matching how CreateRequest
                    // builds it.
                    if (aucBuffer[nInitialStartIndex + nDataSize + nBufferOffsetDelta - 1] == (byte)nChecksum)
                    {
                        nBufferOffset += nBufferOffsetDelta;
                        // Routed answers (0xD0..0xD7) are parsed by any device. Other blocks are
                        // parsed only when this device produced the request being answered.
                        if ((aucBuffer[nBufferOffset] & 0xF8) == 0xD0 || oDestination == this)
                        {
                            // Accepted are a routed or error block, any frame when the remote
                            // address is 0, or an ack 0xE2 whose frame ID matches the low byte of
                            // the waited ID.
                            if ((aucBuffer[nBufferOffset] & 0xD0) == 0xD0 || (aucBuffer[nBufferOffset] & 0xE4) == 0xE4 || m_nRemoteAddress == 0 || (aucBuffer[nBufferOffset] == 0xE2 && aucBuffer[nBufferOffset + 1] == (byte)nWaitedFrameID))
                            {
                                m_nLastTreatedFrameID = nWaitedFrameID;
                                // The ack and its frame ID are skipped; a routed answer has none,
                                // its block is parsed below.
                                if ((aucBuffer[nBufferOffset] & 0xF8) != 0xD0) nBufferOffset += 2;
                                int nIndex;
                                // The loop stops before the end marker and checksum. On a full
                                // pass the returned index is the end marker's position, which a
                                // parent uses to resume after the inner frame.
                                for (nIndex = nBufferOffset; nIndex < nDataSize + nInitialStartIndex + nBufferOffsetDelta - 2; nIndex++)    // Parse only useful data, skip end text (0xFF), checksum and FrameID
                                {
                                    switch ((aucBuffer[nIndex] & 0xFF))    // Byte size
                                    {
                                        // A register error block: 0xE0 followed by the register
                                        // address. Queued answers with other frame IDs are dropped
                                        // until one with the waited ID is found, and its callback
                                        // gets InvalidRegAccess. A write request gets the
                                        // register's general callback parameter instead of the
                                        // queued one.
                                        case 0xE0:
                                            while (true)
                                            {
                                                if (m_oAnswersQueue.TryDequeue(out FCOCQueueElement? oQueueElement))
                                                {
                                                    if (oQueueElement.m_nFrameID == nWaitedFrameID)
                                                    {
                                                        FCOCRegisterDevice oRegister = oQueueElement.m_oRegister;
                                                        if (oRegister.Address == (aucBuffer[nIndex + 1] & 0xFF))
                                                        {
                                                            object oNotifiedCallbackParameter = oQueueElement.m_oCallbackParameter;
                                                            if (oQueueElement.m_isReadRequest == false) oNotifiedCallbackParameter = oRegister.GeneralCallbackParameter!;
                                                            NotifyDataDevEvtOccured(GetKeyFromValue(oRegister, m_oRegistersList), null, FCOEDataState.InvalidRegAccess,
                                                                oNotifiedCallbackParameter);
                                                        }
                                                        else
                                                        {
                                                            Console.Error.WriteLine("Register address in answer is not the one expected !");
                                                            NotifyComDevEvtOccured(FCOEComState.UnknownError);
                                                        }
                                                    }
                                                    else continue;
                                                }
                                                else
                                                {
                                                    Console.Error.WriteLine("FCOCRAPDevice error: Unexpected data in answer packet !");
                                                    NotifyComDevEvtOccured(FCOEComState.UnknownError);
                                                }
                                                break;
                                            }
                                            // Skips the address byte of the error block; the
                                            // loop's own increment moves past the block.
                                            nIndex += 1;
                                            break;
                                        case 0xE1:
                                            break;
                                        case 0xE3:
                                            break;
                                        case 0xE4:
                                            NotifyComDevEvtOccured(FCOEComState.FrameDataError);
                                            break;
                                        default:
                                            // A data block: a byte 0x20..0x3F whose low 5 bits are
                                            // the register size, then the address, then the value
                                            // bytes. Queued entries that are not reads of the
                                            // waited frame are discarded until a match is found.
                                            if ((aucBuffer[nIndex] >= 0x20) && (aucBuffer[nIndex] < 0x40))
                                            {    // BYTE Count Case
                                                int nIndexTemp = nIndex;
                                                while (true)
                                                {
                                                    if (m_oAnswersQueue.TryDequeue(out FCOCQueueElement? oQueueElement))
                                                    {
                                                        if (oQueueElement.m_nFrameID == nWaitedFrameID && oQueueElement.m_isReadRequest)
                                                        {
                                                            FCOCRegisterDevice oRegister = oQueueElement.m_oRegister;
                                                            // The block is accepted only if address and size
                                                            // both match the head entry and the value lies
                                                            // inside the buffer. Any mismatch consumes that
                                                            // entry and is reported as a frame data error, so
                                                            // replies must come back in request order.
                                                            if (oRegister.Address == (aucBuffer[nIndex + 1] & 0xFF) && oRegister.Size == (aucBuffer[nIndex] & 0x1F)
                                                                && nIndex + 2 + oRegister.Size <= aucBuffer.Length)
                                                            {
                                                                (nIndexTemp, object value) = FCOCRAPTools.GetDataFromBuffer(oRegister, aucBuffer, nIndex + 2);
                                                                // GetDataFromBuffer's returned index is moved back
                                                                // one so that the loop's increment lands on the next
                                                                // block.
                                                                nIndexTemp--;
                                                                NotifyDataDevEvtOccured(GetKeyFromValue(oRegister, m_oRegistersList), value, FCOEDataState.ValidDataEvent, oQueueElement.m_oCallbackParameter);
                                                            }
                                                            else
                                                            {
                                                                Console.Error.WriteLine("Register address in answer is not the one expected !");
                                                                NotifyComDevEvtOccured(FCOEComState.FrameDataError);
                                                            }
                                                        }
                                                        else continue;
                                                    }
                                                    else
                                                    {
                                                        Console.Error.WriteLine("Register address in answer is not the one expected !");
                                                        NotifyComDevEvtOccured(FCOEComState.FrameDataError);
                                                    }
                                                    break;
                                                }
                                                // On a mismatch nIndexTemp still holds the block
                                                // start, so parsing continues byte by byte from just
                                                // after it.
                                                nIndex = nIndexTemp;
                                            }
                                            else
                                            {
                                                switch (aucBuffer[nIndex] & 0xF8)
                                                {    // We set to 0 the lower 3 bits which are reserved for Length
                                                    case 0xD0:
                                                        // The low 4 bits of the routed-answer header select
                                                        // the nested device; the inner size follows in the
                                                        // same one- or two-byte form as the outer one.
                                                        int nNestedInterface = aucBuffer[nIndex++] & 0x0F;
                                                        int nNestedDataSize = aucBuffer[nIndex] & 0x7F;
                                                        if ((aucBuffer[nIndex++] & 0x80) != 0)
                                                        {
                                                            nNestedDataSize += aucBuffer[nIndex++] * 0x80;    // "Hi byte" of data size is here
                                                        }
                                                        // This lock on the dictionary object is the same one
                                                        // GetNextPacket takes while routing, so answer
                                                        // dispatch and routing do not walk the nested list
                                                        // at the same time.
                                                        lock (m_oNestedDevicesList)
                                                        {
                                                            foreach (KeyValuePair<string, FCOCRAPDevice> oNestedDeviceKeyValuePair in m_oNestedDevicesList)
                                                            {
                                                                if (oNestedDeviceKeyValuePair.Value.GetInterface() == nNestedInterface)
                                                                {
                                                                    // The inner frame is handed to the nested device on
                                                                    // the same interface. It returns the index of the inner
                                                                    // end marker, and parsing resumes after the inner
                                                                    // checksum. A zero result aborts parsing of the whole answer.
                                                                    int nDataReceived = oNestedDeviceKeyValuePair.Value.HandleAnswer(nNestedDataSize, aucBuffer, nIndex, oDestination);
                                                                    // When no nested device has the interface, nIndex
                                                                    // stays after the size bytes and the loop goes on
                                                                    // parsing the inner bytes as this device's own
                                                                    // blocks.
                                                                    nIndex = nDataReceived + 1;
                                                                    if (nDataReceived > 0) break;
                                                                    return 0;
                                                                }
                                                            }
                                                        }
                                                        break;
                                                    default:
                                                        NotifyComDevEvtOccured(FCOEComState.UnknownError);
                                                        break;
                                                }
                                            }
                                            break;
                                    }
                                }
                                // Returned as the consumed position; a parent that called this on
                                // a routed block adds one to skip the inner checksum.
                                return nIndex;
                            }
                            else
                            {
                                // A nested can have previous frameID different than the last treated, while the other not
                                if (aucBuffer[nBufferOffset] == 0xE2 && aucBuffer[nBufferOffset + 1] == (byte)m_nLastTreatedFrameID)
                                    return -1;  // This is an EOF Ack of a previously received/treated message, ignore it
                                else
                                {
                                    // Offsets are recomputed from the frame start, since the value
                                    // used for the test above may have moved.
                                    nBufferOffset = nInitialStartIndex + nBufferOffsetDelta;
                                    // An ack carrying the ID just before the waited one answers
                                    // the previous request; returning 0 lets the caller retry the
                                    // current one.
                                    if (aucBuffer[nBufferOffset++] == 0xE2 && aucBuffer[nBufferOffset] == (byte)(nWaitedFrameID - 1))
                                    {
                                        Console.WriteLine("FCOCRAPDevice : Receive Answer of previous message.");
                                        return 0;
                                    }
                                    Console.Error.WriteLine("FCOCRAPDevice error: FRAP handleAnswer frame ID error !");
                                    NotifyComDevEvtOccured(FCOEComState.FrameIDError);
                                    // A non-zero return marks the bytes consumed, so the thread
                                    // does not resend for this error.
                                    return nInitialStartIndex + nBytesReceived;
                                }
                            }
                        }
                    }
                    else
                    {
                        Console.Error.WriteLine("FCOCRAPDevice error: FRAP handleAnswer checksum error !");
                        NotifyComDevEvtOccured(FCOEComState.ChecksumError);
                        return nInitialStartIndex + nBytesReceived;
                    }
                }
                else
                {
                    Console.Error.WriteLine("FCOCRAPDevice error: FRAP handleAnswer size error !");
                    // After a size error the method falls through to return 0, so the caller
                    // retries.
                    NotifyComDevEvtOccured(FCOEComState.FrameSizeError);
                }
            }
            else if (m_isNested == false && aucBuffer[nBufferOffset] == m_nLocalAddress)
            { // Handle Packet destined to another connected master
                lock (m_oOtherDevicesList)
                {
                    foreach (KeyValuePair<string, FCOCRAPDevice> oOtherDeviceKeyValuePair in m_oOtherDevicesList)
                    {
                        if (aucBuffer[nBufferOffset + 1] == oOtherDeviceKeyValuePair.Value.RemoteAddress && oDestination != null && oDestination.Equals(oOtherDeviceKeyValuePair.Value))
                            return oOtherDeviceKeyValuePair.Value.HandleAnswer(nBytesReceived, aucBuffer, nBufferOffset, oDestination);
                    }
                }
            }
            return 0;
        }
        private bool IsNextMain()
        {
            // ThreadLoop uses this to decide whether a cycle starts with the timed pause, so the
            // pause happens once per full polling cycle, not once per packet.
            return m_eDevicesStep == EDeviceSteps.MAIN_DEVICE;
        }
        /// <summary>
        /// Returns the next packet of the polling cycle written at nBufferOffset, advancing
        /// m_eDevicesStep as each stage is exhausted. isMainDevice is true only for the call from
        /// ThreadLoop; recursive calls for nested and other devices pass false. A returned
        /// NotFinished of true means the caller should call again before pausing. An empty result
        /// has BufferOffset equal to the input offset.
        /// </summary>
        private FCOCDevice.CGetNextPacketResult GetNextPacket(byte[] aucBuffer, int nBufferOffset, bool isMainDevice, int nMaxTxBufSize, int nMaxRxBufSize, int nReturnBufSize)
        {
            CGetNextPacketResult oGNPResult = new(nBufferOffset, 0, false, this);
            // The frame start is saved because nBufferOffset moves as routing headers are written,
            // while sizes and checksums are computed from the start.
            int nTmpBufferOffset = nBufferOffset;
            int nInitialReturnBufSize = nReturnBufSize;
            while (true)
            {
                switch (m_eDevicesStep)
                {
                    case EDeviceSteps.NESTED_DEVICES:
                        lock (m_oNestedDevicesList)
                        {
                            if (m_oNestedDevicesList.IsEmpty == false)
                            {
                                while (true)
                                {
                                    if (m_nLastRoutedNestedDevice < m_oNestedDevicesList.Count)
                                    {
                                        try
                                        {
                                            // The list is copied into an array on each pass and
                                            // indexed by the round-robin counter, since a
                                            // dictionary cannot be indexed by position.
                                            FCOCRAPDevice[] aoNestedDevices = new FCOCRAPDevice[m_oNestedDevicesList.Count];
                                            m_oNestedDevicesList.Values.CopyTo(aoNestedDevices, 0);
                                            FCOCRAPDevice oNestedDevice = aoNestedDevices[m_nLastRoutedNestedDevice];
                                            // Routing header of 8 bytes before the inner frame:
                                            // [remote][local][size][extended size][C0 |
                                            // interface][timeout][inner size][inner extended
                                            // size]. For example, interface 3 gives 0xC3.
                                            aucBuffer[nBufferOffset++] = (byte)m_nRemoteAddress;
                                            aucBuffer[nBufferOffset++] = (byte)m_nLocalAddress;
                                            nBufferOffset += 2;    // skip size
                                            aucBuffer[nBufferOffset++] = (byte)(0xC0 + ((oNestedDevice.GetInterface() & 0x0F)));
                                            aucBuffer[nBufferOffset++] = (byte)(oNestedDevice.SubDeviceTimeout & 0x3F);
                                            nBufferOffset += 2;   // skip size (can be extended)
                                            // This running figure reaches the nested device only
                                            // as its initial return size, which CreateRequest uses
                                            // for its debug log.
                                            nReturnBufSize += 7;

                                            int nIndexData = nBufferOffset;
                                            // The nested device's transmit limit is its own buffer
                                            // size less 2 bytes, leaving room for this frame's end
                                            // marker and checksum.
                                            int nNestedDeviceMaxTxBufSize = oNestedDevice.GetBufferSize() - 2;
                                            oGNPResult = oNestedDevice.GetNextPacket(aucBuffer, nBufferOffset, false, nNestedDeviceMaxTxBufSize, nNestedDeviceMaxTxBufSize, nReturnBufSize);
                                            int nDataSize = oGNPResult.BufferOffset - nIndexData;
                                            if (nDataSize == 0)
                                            {
                                                m_nLastRoutedNestedDevice++;
                                                // An empty inner packet rolls back the 8 header
                                                // bytes, and the loop tries the next nested device.
                                                nBufferOffset -= 8;
                                                oGNPResult.BufferOffset = nBufferOffset;
                                                continue;
                                            }
                                            else
                                            {
                                                // When the inner frame is under 128 bytes, its
                                                // extended size slot is removed. If the whole outer
                                                // frame is also under 128, the outer extended slot
                                                // is removed too, else it is written in two bytes.
                                                // nNewDataOffset counts how far the inner data must
                                                // move down, either 1 or 2.
                                                if (nDataSize < 0x80)
                                                {
                                                    int nNewDataOffset = 1;
                                                    aucBuffer[nIndexData - 2] = (byte)(nDataSize & 0x7F);
                                                    // Outer size with both extended slots removed: all
                                                    // bytes from the start to the inner end minus 3,
                                                    // which also counts the end marker and checksum
                                                    // still to be added. For example, a 9-byte inner
                                                    // frame at start 0 ends at 17, giving 14; after
                                                    // packing the frame is 17 bytes long and 14 follow
                                                    // the size byte.
                                                    nDataSize = (oGNPResult.BufferOffset - 3) - nTmpBufferOffset;
                                                    if (nDataSize < 0x80)
                                                    {
                                                        nNewDataOffset++;
                                                        aucBuffer[nTmpBufferOffset + 2] = (byte)(nDataSize & 0x7F);
                                                        // Moves the routing byte, timeout and inner size
                                                        // down one byte, into the removed outer extended
                                                        // slot.
                                                        for (int i = nTmpBufferOffset + 4; i < (nIndexData - 1); i++) aucBuffer[i - 1] = aucBuffer[i];
                                                    }
                                                    else
                                                    {
                                                        // The outer frame keeps the two-byte size form.
                                                        aucBuffer[nTmpBufferOffset + 2] = (byte)(nDataSize | 0x80);
                                                        aucBuffer[nTmpBufferOffset + 3] = (byte)((nDataSize >> 7) & 0x7F);
                                                    }
                                                    // The inner frame then moves down by 1 (only the
                                                    // inner slot removed) or by 2 (both removed).
                                                    for (int i = nIndexData; i < oGNPResult.BufferOffset; i++) aucBuffer[i - nNewDataOffset] = aucBuffer[i];
                                                    oGNPResult.BufferOffset -= nNewDataOffset;
                                                }
                                                else
                                                {
                                                    // An inner frame of 128 bytes or more keeps both
                                                    // extended slots, so the outer size is computed
                                                    // without any removal.
                                                    aucBuffer[nIndexData - 2] = (byte)(nDataSize | 0x80);
                                                    aucBuffer[nIndexData - 1] = (byte)((nDataSize >> 7) & 0x7F);
                                                    if (nDataSize > 16383) Console.Error.WriteLine("Size of Message to Route is bigger than 16383");
                                                    nDataSize = (oGNPResult.BufferOffset - 2) - nTmpBufferOffset;
                                                    aucBuffer[nTmpBufferOffset + 2] = (byte)(nDataSize | 0x80);
                                                    aucBuffer[nTmpBufferOffset + 3] = (byte)((nDataSize >> 7) & 0x7F);
                                                    if (nDataSize > 16383) 
                                                        Console.Error.WriteLine("Size of Message to send is bigger than 16383");
                                                    
                                                }
                                                aucBuffer[oGNPResult.BufferOffset++] = 0xE3;
                                                // Answer overhead of a routed reply: the outer
                                                // addresses, size bytes, routed-answer header and
                                                // inner size bytes, end marker and checksum.
                                                oGNPResult.ExpectedReturnBufSize += 9;
                                                var nChecksum = 0;
                                                for (int i = nTmpBufferOffset; i < oGNPResult.BufferOffset; i++) nChecksum += aucBuffer[i];
                                                aucBuffer[oGNPResult.BufferOffset++] = (byte)(nChecksum & 0xFF);
                                                // When the nested device has sent everything, the
                                                // counter moves on. NotFinished is forced to true
                                                // while more nested devices remain, so the thread
                                                // asks again before pausing.
                                                if (oGNPResult.NotFinished == false)
                                                {
                                                    m_nLastRoutedNestedDevice++;
                                                    if (m_nLastRoutedNestedDevice >= m_oNestedDevicesList.Count)
                                                    {
                                                        m_nLastRoutedNestedDevice = 0;
                                                        break; // Handle points inside others devices
                                                    }
                                                    else oGNPResult.NotFinished = true;
                                                }
                                                return oGNPResult; // Message is full of Read/Write for Other Device
                                            }
                                        }
                                        catch (IndexOutOfRangeException)
                                        {
                                            // A counter outside the snapshot, e.g. after a device
                                            // was removed, restarts the round at the first nested
                                            // device.
                                            m_nLastRoutedNestedDevice = 0;
                                        }
                                    }
                                    else
                                    {
                                        m_nLastRoutedNestedDevice = 0; break;
                                    }
                                }
                            }
                        }
                        // A nested or other device called by its parent finishes its cycle here.
                        // If nothing was routed, it loops back to MAIN_DEVICE and builds its own
                        // request in the same call; otherwise it returns the routed frame.
                        if (isMainDevice == false)
                        {
                            // Make it active for switchDevice
                            m_eDevicesStep = EDeviceSteps.MAIN_DEVICE;
                            if(oGNPResult.ExpectedReturnBufSize == 0) continue;
                            else return oGNPResult;
                        }
                        m_eDevicesStep = EDeviceSteps.OTHER_DEVICES;
                        // For the top-level device the offset starts at 0, so a non-zero offset
                        // means a routed frame was built and is sent before the other devices'
                        // turn.
                        if (oGNPResult.BufferOffset != 0) return oGNPResult; // Message with Only Read/Write message (With or Without Autoread)

                        goto case EDeviceSteps.OTHER_DEVICES;
                    case EDeviceSteps.OTHER_DEVICES:
                        lock (m_oOtherDevicesList)
                        {
                            if (m_oOtherDevicesList.IsEmpty == false)
                            {
                                while (true)
                                {
                                    if (m_nLastOtherDevice < m_oOtherDevicesList.Count)
                                    {
                                        try
                                        {
                                            int nInitialTmpBufferOffset = nBufferOffset;
                                            FCOCRAPDevice[] aoOtherDevices = new FCOCRAPDevice[m_oOtherDevicesList.Count];
                                            m_oOtherDevicesList.Values.CopyTo(aoOtherDevices, 0);
                                            FCOCRAPDevice oOtherDevice = aoOtherDevices[m_nLastOtherDevice];
                                            // Other devices write their own complete frames in
                                            // place with no routing wrapper, limited by their own
                                            // buffer size.
                                            oGNPResult = oOtherDevice.GetNextPacket(aucBuffer, nBufferOffset, false, oOtherDevice.GetBufferSize(), oOtherDevice.GetBufferSize(), nReturnBufSize);
                                            int nDataSize = oGNPResult.BufferOffset - nInitialTmpBufferOffset;
                                            if (nDataSize == 0)
                                            {
                                                m_nLastOtherDevice++;
                                                continue;
                                            }
                                            if (oGNPResult.NotFinished == false)
                                            {
                                                m_nLastOtherDevice++;
                                                // Same rule as for nested devices: NotFinished stays
                                                // true until every other device has had its turn,
                                                // and the counter then wraps to 0.
                                                if (m_nLastOtherDevice >= aoOtherDevices.Length)
                                                {
                                                    m_nLastOtherDevice = 0;
                                                    break; // Handle points inside remote device
                                                }
                                                else oGNPResult.NotFinished = true;
                                            }
                                            return oGNPResult;
                                        }
                                        catch (IndexOutOfRangeException)
                                        {
                                            m_nLastOtherDevice = 0;
                                        }
                                    }
                                    else
                                    {
                                        m_nLastOtherDevice = 0; break;
                                    }
                                }
                            }
                        }
                        // Back to MAIN_DEVICE. The top-level call returns whatever it has,
                        // possibly empty, so the thread can pause; a recursive call loops to build
                        // its own request.
                        m_eDevicesStep = EDeviceSteps.MAIN_DEVICE;
                        if (isMainDevice) return oGNPResult;
                        else continue;
                    case EDeviceSteps.MAIN_DEVICE:
                        // The request always starts at the saved frame start, not at an offset
                        // moved by routing headers.
                        oGNPResult = CreateRequest(aucBuffer, nTmpBufferOffset, m_isStillWaitingRead, nMaxTxBufSize, nMaxRxBufSize, nInitialReturnBufSize);
                        m_isStillWaitingRead = oGNPResult.NotFinished;
                        // A nested device with its own nested devices reports more to do even when
                        // its queue is empty, so its parent calls again and reaches the
                        // NESTED_DEVICES step.
                        if (m_isStillWaitingRead == false && isMainDevice == false && m_oNestedDevicesList.IsEmpty == false)
                            oGNPResult.NotFinished = true;    // Nested devices still have to be routed
                        // The step advances only after the queue is empty, so a large backlog is
                        // sent over several calls before any routing.
                        if (m_isStillWaitingRead == false) m_eDevicesStep = EDeviceSteps.NESTED_DEVICES;
                        return oGNPResult;
                    default:
                        m_eDevicesStep = EDeviceSteps.MAIN_DEVICE;
                        if (isMainDevice) return oGNPResult;
                        else continue;
                }
            }
        }
        /// <summary>
        /// Runs until m_oCommunicationCts is cancelled. Each pass either tracks the port state
        /// until it opens, or builds one packet, sends it with retries and hands the reply to
        /// HandleAnswer. It waits out the cycle time only at the start of a full polling cycle. The
        /// buffer is reallocated whenever the configured buffer size changes, and the reply
        /// overwrites the request in the same buffer.
        /// </summary>
        private protected override void ThreadLoop()
        {
            byte[] aucBuffer = [];
            bool isComConnected = false;
            while (!m_oCommunicationCts.IsCancellationRequested)
            {
                CancellationTokenSource? delayCancellationTokenSource = null;
                if (IsNextMain())
                {
                    // The pause is a linked token source that expires after the cycle time, so
                    // cancelling the communication token also ends the wait.
                    delayCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(m_oCommunicationCts.Token);
                    delayCancellationTokenSource.CancelAfter((int)m_lThreadLoopTime);
                }
                if (aucBuffer.Length != m_nBufferSize)
                {
                    Console.Out.WriteLine($"{GetType().Name} - {nameof(ThreadLoop)}:  " +
                                                $"Set new packet size to {m_nBufferSize}, Old size : {aucBuffer.Length}");
                    aucBuffer = new byte[m_nBufferSize];
                }
                if (isComConnected == false)
                {
                    if (m_oComPort == null)
                    {
                        Console.Error.WriteLine(GetType().Name + " - ThreadLoop: Com Port is null");
                        isComConnected = false;
                    }
                    else
                    {
                        switch (m_oComPort.State)
                        {
                            case FCOEPortState.Open:
                                Console.WriteLine($"{GetType().Name} - {nameof(ThreadLoop)}: " +
                                                        $"Com port state switch is connected! ");
                                NotifyComDevEvtOccured(FCOEComState.Connected);
                                // Frame IDs from before the reconnect cannot be matched, so any
                                // waiting read entries are dropped.
                                m_oAnswersQueue.Clear();  // If  a request was on going, we cancel answer because we have no way to trace the previous frame Id context
                                isComConnected = true;
                                break;
                            case FCOEPortState.Opening:
                                // Connecting is raised only once per transition, not on every pass
                                // while the port is opening.
                                if (ComState != FCOEComState.Connecting)
                                {
                                    Console.WriteLine($"{GetType().Name} - {nameof(ThreadLoop)}: " +
                                                            $"Com port state switch is connecting! ");
                                    NotifyComDevEvtOccured(FCOEComState.Connecting);
                                }
                                break;
                            default:
                                NotifyComDevEvtOccured(FCOEComState.Disconnected);
                                break;
                        }
                    }
                }
                else
                {
                    if (m_isInterfaceComSupended == false)
                    {
                        // Here, we are making link between multiple device
                        CGetNextPacketResult oGNPResult = GetNextPacket(aucBuffer, 0, true, m_nBufferSize, m_nBufferSize, 0);
                        int nBufferOffset = oGNPResult.BufferOffset;
                        int nResponseExpectedCount = oGNPResult.ExpectedReturnBufSize;
                        bool isStillWaitingRead = oGNPResult.NotFinished;
                        object? oNotifiedAnswerSource = oGNPResult.Source;
                        bool isResponseExpected = false;
                        if (nBufferOffset > 0)
                        {    // If we have data to send
                            uint unTryCount = RetryCount + 1;
                            // The answer is read into the same buffer, so a retry sends this copy
                            // of the request.
                            byte[] aucRequest = aucBuffer[..nBufferOffset];
                            // Each pass sends the saved request once; the input buffer is
                            // discarded first so old bytes are not taken as the answer.
                            while (unTryCount > 0 & isComConnected)
                            {
                                if (m_oComPort == null || m_oComPort.State != FCOEPortState.Open)
                                {
                                    NotifyComDevEvtOccured(FCOEComState.Lost);
                                    isComConnected = false;
                                    break;
                                }
                                try
                                {
                                    m_oComPort.DiscardInputBuffer();
                                    m_oComPort.PutData(aucRequest, 0, nBufferOffset);
                                    if (m_isDebugLogEnabled)
                                        WriteComLog("Snd FRAP packet to   0x" + string.Format("{0,2:X2}", aucRequest[0]), aucRequest, 0, nBufferOffset, false);
                                    // A packet with no expected answer, such as writes only to
                                    // remote address 0, sends once, and the loop ends after its
                                    // tries without reading.
                                    if (nResponseExpectedCount > 0) isResponseExpected = true;
                                }
                                catch (Exception ex)
                                {
                                    Console.Error.WriteLine($"{GetType().Name} - {nameof(ThreadLoop)} exception: " +
                                                                $"Cannot write to port: {ex.Message}");
                                    NotifyComDevEvtOccured(FCOEComState.Lost);
                                    isComConnected = false;
                                }
                                if (isResponseExpected)
                                {    // if we expect an answer from the slave(s)
                                    if (m_oComPort == null || m_oComPort.State != FCOEPortState.Open)
                                    {
                                        NotifyComDevEvtOccured(FCOEComState.Lost);
                                        isComConnected = false;
                                        break;
                                    }
                                    int nResponseBytesReceived = 0;
                                    try
                                    {
                                        int nTreatedBytes = -1;
                                        // A -1 result (stale ack) reads again within the same try.
                                        // GetData gets the expected byte count and a 1000 timeout
                                        // argument.
                                        while (nTreatedBytes < 0)
                                        {
                                            nResponseBytesReceived = m_oComPort.GetData(aucBuffer, 0, nResponseExpectedCount, 1000);
                                            nTreatedBytes = HandleAnswer(nResponseBytesReceived, aucBuffer, 0, oNotifiedAnswerSource);
                                        }
                                        // Any positive result ends the retries, including frames
                                        // HandleAnswer reported as checksum or frame ID errors.
                                        if (nTreatedBytes > 0)
                                        {
                                            if (m_isDebugLogEnabled)
                                                WriteComLog("Rec FRAP packet from 0x" + string.Format("{0,2:X2}", aucBuffer[1]), aucBuffer, 0, nResponseBytesReceived, true);
                                            break;
                                        }
                                        else
                                        {
                                            // A try with no usable answer is resent while tries
                                            // remain. After the last one a Timeout event names the
                                            // low byte of the frame ID.
                                            if (unTryCount > 1)
                                            {    // After the last try, we consider the manager doesn't have information to send and loop should stop
                                                Console.WriteLine("FCOCRAPDevice : Retry to Send");
                                                if (m_isDebugLogEnabled) WriteComLog("Retry to send !", aucRequest, 0, nBufferOffset, false);
                                            }
                                            else
                                            {
                                                Console.Error.WriteLine($"Timeout for ID={m_nFrameID - 1 & 0xFF:X2}");
                                                NotifyComDevEvtOccured(FCOEComState.Timeout);
                                            }
                                        }
                                    }
                                    catch (IOException ex)
                                    {
                                        Console.WriteLine($"{GetType().Name} - {nameof(ThreadLoop)} exception: " +
                                                                $"Cannot read from port ! " + ex.Message + ", from : " + ex.Source);
                                        NotifyComDevEvtOccured(FCOEComState.Lost); 
                                        isComConnected = false;
                                    }
                                    catch (Exception ex)
                                    {
                                        Console.Error.WriteLine($"{GetType().Name} - {nameof(ThreadLoop)} exception: " +
                                                                    $"Error while handling answer: {ex.Message} {ex.StackTrace}");
                                        isComConnected = false;
                                        NotifyComDevEvtOccured(FCOEComState.Lost);
                                        // The continue skips the try decrement, but the loop
                                        // condition then ends the retries because the connection
                                        // flag is false.
                                        continue;
                                    }
                                }
                                unTryCount--;
                            }
                        }
                        // More packets are pending in this cycle, so the next pass skips the pause
                        // and builds the next packet at once.
                        if (isStillWaitingRead && !IsNextMain()) continue;
                    }
                }
                try
                {
                    if (delayCancellationTokenSource != null)
                    {
                        // Connected is notified again only while the port is connected.
                        if (delayCancellationTokenSource.IsCancellationRequested || !isComConnected)
                        {
                        }
                        else
                        {
                            // Connected is raised again at the end of each full cycle while the
                            // port stays connected and the pause has not yet run out.
                            NotifyComDevEvtOccured(FCOEComState.Connected);
                        }
                        // Waits in 10-step delays until the cycle time expires or communication is
                        // cancelled; the cancellation exception from Wait is swallowed by the
                        // empty catch.
                        while (!delayCancellationTokenSource.IsCancellationRequested)
                        {
                            Task.Delay(10, delayCancellationTokenSource.Token).Wait();
                        }
                    }
                }
                catch { }
                delayCancellationTokenSource?.Dispose();
            }
            // Reached only after cancellation; the token source is disposed here and listeners get
            // a final Disconnected event.
            m_oCommunicationCts.Dispose();
            NotifyComDevEvtOccured(FCOEComState.Disconnected);
        }

        private protected override void NotifyComDevEvtOccured(FCOEComState eComState)
        {
            // Every state event is logged when debug logging is on. Fragmented gets no extra blank
            // line, so it stays next to the frame it interrupted.
            if (m_isDebugLogEnabled) WriteComLog("Com state event : " + eComState.ToString(), null, 0, 0, eComState != FCOEComState.Fragmented);
            base.NotifyComDevEvtOccured(eComState);
        }
    }
}
