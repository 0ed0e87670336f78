using System;
using System.Threading;
using System.Collections.Concurrent;
using CalsaLix.Enums;
using CalsaLix.EventArguments;
using CalsaLix.Interfaces;
using CalsaLix.Types;


#pragma warning disable CS8625

namespace CalsaLix.Devices
{
    /// <summary>
    /// The <see cref="FCOCDevice"/> class defines an TORTEDOR device. The TORTEDOR device owns main registers and communicates with an interface, as USB interface, through a comm port. 
    /// </summary>
    public abstract class FCOCDevice : FCOIDevice, IDisposable
    {
        #region TORTEDOR hidden protocol consts

        // These consts are used by the hidden "get interfaces info" command.
        private const byte GETINTERFACEINFOVERSION = 0;
        private const byte SUBMENUGETINTERFACEINFO = 2;
        private const byte GETINFO = 5;
        private const byte GETINFOFINISHED = 37;

        #endregion

        protected CancellationTokenSource m_oCommunicationCts = new CancellationTokenSource();
        /// <summary>
        /// Device Properties
        /// </summary>
        public bool IsLegacyGetInfoAllowed { get; set; } = false;

        /// <summary>
        /// Current communication state.
        /// </summary>
        public FCOEComState ComState => m_eComState;

        /// <summary>
        /// Interfaces info filled by AskGetInterfaceInfo.
        /// </summary>
        public FCOCInterfaceInfo[] InterfacesInfo => m_aoInterfacesInfo;

        //
        //  --------------------------- TORTEDOR device internal fields ------------------------------
        //

        private bool m_isDisposed = false;


        //
        //  --------------------------- TORTEDOR device protected fields ------------------------------
        //

        private protected FCOEComState m_eComState = FCOEComState.Disconnected;
        private protected bool m_isDebugLogEnabled = false;
        private protected bool m_isInterfaceComSupended = false; // Must be true when a DLL module is used between device and interface
        private protected bool m_isWaitingAnswer = false;
        private protected bool m_isAutoreadSuspended = false;
        private protected bool m_isNested = false;
        private protected long m_lThreadLoopTime; // in ms
        private protected int m_nFrameID = 0;
        private protected readonly ConcurrentDictionary<string, FCOCRegisterDevice> m_oRegistersList;
        private protected readonly ConcurrentQueue<FCOCQueueElement> m_oRequestQueue = new();
        private protected readonly ConcurrentQueue<FCOCQueueElement> m_oAnswersQueue = new();
        private protected readonly Thread m_oComThread;
        private protected int m_nBufferSize;
        private protected int m_nParentMaxBufferSize;
        private protected FCOCInterfaceInfo[] m_aoInterfacesInfo = new FCOCInterfaceInfo[16];

        //
        //  --------------------------- TORTEDOR device constructors ------------------------------
        //

        /// <param name="nNumberOfRegisters">The registers number.</param>
        /// <param name="nBufferSize">Must be bigger than 50.</param>
        /// <param name="lThreadSleep">Thread sleep time in milliseconds.</param>
        /// <param name="nParentMaxBufferSize">If this device is a subdevice, SetMaxBufferSize from the parent device</param>
        public FCOCDevice(int nNumberOfRegisters, int nBufferSize, long lThreadSleep = 1000, int nParentMaxBufferSize = -1)
        {
            // Sizes below 50 bytes are rejected here. SetBufferSize and SetMaxParentBufferSize do
            // not apply this check afterwards.
            if (nBufferSize < 50)
            {
                throw new ArgumentException("Buffer size must be at least 50 bytes !");
            }
            // The concurrency level of -1 lets the dictionary pick its default, and
            // nNumberOfRegisters is only the initial capacity.
            m_oRegistersList = new ConcurrentDictionary<string, FCOCRegisterDevice>(-1, nNumberOfRegisters);
            m_oComThread = new Thread(ThreadLoop);
            m_nBufferSize = nBufferSize;
            m_lThreadLoopTime = lThreadSleep;
            m_nParentMaxBufferSize = nParentMaxBufferSize;
        }

        //
        // ---------------------------- TORTEDOR device destructors -------------------------
        //

        /// <summary>
        /// Destructor. 
        /// </summary>
        ~FCOCDevice()
        {
            // This runs on the finalizer thread, which is why the dispose body swallows every
            // exception.
            DoDispose();
        }

        /// <summary>
        /// Implementation of IDisposable pattern.
        /// </summary>
        public void Dispose()
        {
            DoDispose();
            GC.SuppressFinalize(this);
        }





        //
        // ---------------------------------- Public methods --------------------------
        //

        /// <summary>
        /// Defines the maximum buffer size that should not be exceeded.
        /// </summary>
        /// <param name="nParentMaxBufferSize">The maximum buffer size.</param>
        public void SetMaxParentBufferSize(int nParentMaxBufferSize)
        {
            m_nParentMaxBufferSize = nParentMaxBufferSize;
            // The buffer is shrunk to fit the parent's limit but is never enlarged. A negative
            // limit would also shrink it below the minimum checked in the constructor.
            if (m_nBufferSize > m_nParentMaxBufferSize)
            {
                m_nBufferSize = m_nParentMaxBufferSize;
            }
        }
        /// <summary>
        /// Sets the buffer size.
        /// </summary>
        /// <param name="nBufferSize">The buffer size in bytes.</param>
        public void SetBufferSize(int nBufferSize) { m_nBufferSize = nBufferSize; }

        /// <summary>
        /// Gets the buffer size.
        /// </summary>
        /// <returns>The buffer size in bytes.</returns>
        public int GetBufferSize() { return m_nBufferSize; }


        /// <summary>
        /// Get the communication port that this device use.
        /// </summary>
        /// <returns></returns>
        public abstract FCOIPort GetCommunicationPort();

        /// <summary>
        /// Abstract method to remove a sub device.
        /// </summary>
        /// <param name="szSubDevName">Sub device name.</param>
        public abstract void RemoveSubDevice(string szSubDevName);

        /// <summary>
        /// Abstract method to add a sub device.
        /// </summary>
        /// <param name="szSubDevName">Sub device name.</param>
        /// <param name="nAddress">Sub device address.</param>
        /// <param name="nNumberOfRegisters">The registers number.</param>
        /// <param name="nInterface">The interface number.</param>
        /// <returns> The sub device object.</returns>
        public abstract FCOCDevice AddSubDevice(string szSubDevName, int nAddress,
                                                 int nNumberOfRegisters, int nInterface);

        /// <summary>
        /// Abstract method to get the interface used for communication.
        /// </summary>
        /// <returns> The interface index.</returns>
        public abstract int GetInterface();

        /// <summary>
        /// Event to notify consumer that a new data has been read from device.
        /// </summary>
        public event EventHandler<FCOCDataDevEventArgs>? DataDevEvtOccured;

        /// <summary>
        /// Event to notify consumer that the communicaiton state has changed.
        /// </summary>
        public event EventHandler<FCOCComDevEventArgs>? ComDevEvtOccured;

        /// <summary>
        /// Event to notify consumer that an autoread register has been added to queue.
        /// For information purpose.
        /// Warning : If the consumer is working on another context thread (e.g : main UI thread), 
        /// you may encounter thread synchronisation issues. 
        /// </summary>
        public event EventHandler<FCOCAutoreadRegAddedToQueueEventArgs>? AutoreadRegAddedToQueue;

        /// <summary>
        /// Event to notify consumer that the interface infos has been received.
        /// </summary>
        public event EventHandler<FCOCInterfaceInfoReceivedEventArgs>? InterfaceInfoReceived;

        /// <summary>
        /// Main method for the communication thread.
        /// This method must be overridden according to each specific device.
        /// </summary>
        private protected abstract void ThreadLoop();


        /// <summary>
        /// To suspend/wake up the autoread.
        /// </summary>
        /// <param name="isSuspended">True : autoread suspended</param>
        public void SetAutoreadSupended(bool isSuspended)
        {
            m_isAutoreadSuspended = isSuspended;
        }

        /// <summary>
        /// To know if autoread is suspended.
        /// </summary>
        /// <returns>True if autoread is suspended.</returns>
        public bool GetAutoreadSupended() { return m_isAutoreadSuspended; }

        /// <summary>
        /// To set the thread sleep time in milliseconds.
        /// </summary>
        /// <param name="lThreadLoopTime">Thread sleep time in milliseconds.</param>
        public virtual void SetThreadLoopTime(long lThreadLoopTime)
        {
            m_lThreadLoopTime = lThreadLoopTime;
        }

        /// <summary>
        /// Get the thread sleep time in milliseconds.
        /// </summary>
        /// <returns>Thread sleep time in milliseconds.</returns>
        public long GetThreadSleepTime() { return m_lThreadLoopTime; }

        /// <summary>
        /// To add a new register to the device.
        /// </summary>
        /// <param name="szRegisterName">Register name.</param>
        /// <param name="nRegisterAddress">Register address.</param>
        /// <param name="nRegisterSize">Register size.</param>
        /// <param name="eRegisterAccessType">Register access type.</param>
        /// <param name="eDataType">Register data type.</param>
        /// <param name="isAutoReadEnabled">Is the register used for autoread.</param>
        /// <param name="oGeneralCallbackParameter">General register callback.</param>
        /// <param name="szAutoReadPreWriteRegisterName">Autoread special use to add prewirte.</param>
        public virtual void AddRegister
            (string szRegisterName, int nRegisterAddress, int nRegisterSize, FCOERegisterAccessType
                eRegisterAccessType, FCOERegisterDataType eDataType,
                    bool isAutoReadEnabled, object? oGeneralCallbackParameter = null,
                    string? szAutoReadPreWriteRegisterName = null)
        {
            FCOCRegisterDevice? oAutoReadWriteRegObj = null;
            // The pre-write register must already exist, or GetRegisterObject throws an
            // ArgumentException, so it has to be added before the register that refers to it.
            if (szAutoReadPreWriteRegisterName != null)
            {
                oAutoReadWriteRegObj = GetRegisterObject(szAutoReadPreWriteRegisterName!);
            }
            FCOCRegisterDevice oNewRegister = new FCOCRegisterDevice
                (nRegisterAddress, nRegisterSize, eRegisterAccessType, eDataType,
                                 isAutoReadEnabled, oGeneralCallbackParameter, oAutoReadWriteRegObj);

            // Duplicate names are only reported, and the existing register is kept unchanged.
            if (!m_oRegistersList.TryAdd(szRegisterName, oNewRegister))
            {
                Console.Error.WriteLine("An register with Key = " + szRegisterName + " already exists.");
            }
        }

        /// <summary>
        /// To change autoread state for the requested register.
        /// </summary>
        /// <param name="szRegisterName">Register name</param>
        /// <param name="isAutoReadEnabled">New auotread state. True will add the register to autoread queue.</param>
        public bool SetRegisterAutoread(string szRegisterName, bool isAutoReadEnabled)
        {
            if (m_oRegistersList.TryGetValue(szRegisterName, out FCOCRegisterDevice? oRegister))
            {
                oRegister.IsAutoReadEnabled = isAutoReadEnabled;
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Provides the address of register provide in parameter.
        /// </summary>
        /// <param name="szRegisterName"> The requested register.</param>
        /// <param name="nRegisterAddress"> The register address.</param>
        /// <returns>True if the requested register is found.</returns>
        public bool GetRegisterAddress(string szRegisterName, out int nRegisterAddress)
        {
            if (m_oRegistersList.TryGetValue(szRegisterName, out FCOCRegisterDevice? oRegister))
            {
                nRegisterAddress = oRegister.Address;
                return true;
            }
            else
            {
                nRegisterAddress = 0;
                return false;
            }
        }

        /// <summary>
        /// Remove a register from register list.
        /// </summary>
        /// <param name="szRegisterName">Register name</param>
        public bool RemoveRegister(string szRegisterName)
        {
            bool isSuccessfullyRemoved = m_oRegistersList.TryRemove(szRegisterName, out _);

            return isSuccessfullyRemoved;
        }

        /// <summary>
        /// To call a function register. Used for system resets.
        /// </summary>
        /// <param name="szRegisterName">Register to call through its name.</param>
        public void Call(string szRegisterName)
        {
            FCOCRegisterDevice oRegister = GetRegisterObject(szRegisterName);
            if (oRegister.AccessType is FCOERegisterAccessType.FCT)
            {
                AddElementToRequestQueue(FCOCQueueElement.CallRequestFactory(oRegister));
            }
            else
            {
                throw new ArgumentException(String.Format("Register {0} is not a function.", szRegisterName));
            }
        }

        /// <summary>
        /// To add a write request in the requests queue.
        /// </summary>
        /// <param name="szRegisterName">Register to write through its name.</param>
        /// <param name="oValue">Value to write. The value must be user responsability.</param>
        /// <param name="isMandatory">If false, avoid writing in request queue if request contains already a write request.</param>
        public void SetValue(string szRegisterName, object oValue, bool isMandatory = true)
        {
            FCOCRegisterDevice oRegister = GetRegisterObject(szRegisterName);
            if (oRegister.AccessType is FCOERegisterAccessType.W or FCOERegisterAccessType.RW)
            {
                // Non-mandatory writes are dropped while a write to the same register is still
                // queued. In that case the register's last value to write is also left unchanged.
                if (IsQueueRequestContainsWrite(oRegister) && !isMandatory)
                {
                    return;
                }
                // The value is recorded on the register before it is queued. This is the value
                // that autoread pre-writes resend through LastDataWritten.
                oRegister.SetLastDataToWrite(oValue);
                AddElementToRequestQueue(FCOCQueueElement.WriteRequestFactory(oRegister, oValue));
            }
            else
            {
                throw new ArgumentException(string.Format("Register {0} is not writable.", szRegisterName));
            }
        }

        /// <summary>
        /// To add a read request in the requests queue.
        /// </summary>
        /// <param name="szRegisterName">Register to read through its name.</param>
        /// <param name="isMandatory">If false, avoid writing in request queue if request contains already a write request.</param>
        /// <param name="oCallbackParameter">Callback parameter provide by the consumer app when it calls the registered callback. For free use by consumer app.</param>
        /// 
        public void GetValue(string szRegisterName, bool isMandatory = false, object? oCallbackParameter = null)
        {
            FCOCRegisterDevice oRegister = GetRegisterObject(szRegisterName);
            if (oRegister.AccessType is FCOERegisterAccessType.R or FCOERegisterAccessType.RW)
            {
                // The non-short-circuit | evaluates both sides. A read is queued when none is
                // pending for this register or when isMandatory forces a duplicate.
                if (!IsRequestQueueContainsRead(oRegister) | isMandatory)
                {
                    AddElementToRequestQueue(FCOCQueueElement.ReadRequestFactory(oRegister, oCallbackParameter));
                    // m_isAlreadyPrint is one flag shared by all registers. The skip warning is
                    // therefore printed once until the next read is queued successfully.
                    m_isAlreadyPrint = false;
                }
                else if (!m_isAlreadyPrint)
                {
                    Console.WriteLine(String.Format("Warning : Register {0} already in read queue. Skipping.", szRegisterName));
                    m_isAlreadyPrint = true;
                }
            }
            else
            {
                throw new ArgumentException(String.Format("Register {0} is not readable.", szRegisterName));
            }
        }

        /// <summary>
        /// Provides the last data read from the requested register.
        /// </summary>
        /// <param name="szRegisterName">Register to get the last read data through its name.</param>
        /// <returns>The last read data from the requested register.</returns>
        public object GetLastValueRead(string szRegisterName)
        {
            FCOCRegisterDevice oRegister = GetRegisterObject(szRegisterName);
            if (oRegister.AccessType is not FCOERegisterAccessType.FCT)
            {
                return oRegister.LastDataRead;
            }
            else
                throw new ArgumentException(String.Format("Register {0} is a function.", szRegisterName));
        }

        /// <summary>
        /// Provides the last data written to the requested register.
        /// </summary>
        /// <param name="szRegisterName">Register to get the last written data through its name.</param>
        /// <returns>The last written data from the requested register.</returns>
        public object GetLastValueWritten(string szRegisterName)
        {
            FCOCRegisterDevice oRegister = GetRegisterObject(szRegisterName);
            if (oRegister.AccessType is not FCOERegisterAccessType.FCT)
            {
                return oRegister.LastDataWritten;
            }
            else
                throw new ArgumentException(String.Format("Register {0} is a function.", szRegisterName));
        }

        /// <summary>
        /// Sends to the TORTEDOR device a request to get the interfaces info.
        /// The <see cref="CalsaLix.EventArguments.FCOCInterfaceInfoReceivedEventArgs"> interfaces info are sent through the InterfaceInfoReceived event</see> when received.
        /// </summary>
        /// <param name="isCreateRegisters"> If true, the registers used for the communication will be created automatically. Then, they will be deleted once interface infos has been received.</param>
        /// <param name="oAsker">Can be used to get the object that ask, to get interface infos</param>
        /// <returns> If the feature worked.</returns>
        public bool AskGetInterfaceInfo(bool isCreateRegisters = false, object? oAsker = null)
        {
            // oAsker is handed back unchanged in InterfaceInfoReceived, so the caller can match
            // the answer to its own request.
            CGetIntInfoPara oGetIntInfoPara = new CGetIntInfoPara(oAsker);
            if (!GetRegisterAddress("FlashPointer", out _))
            {
                if (!isCreateRegisters)
                {
                    Console.Error.WriteLine("Could not reach the <FlashPointer> register in the register list of the device");
                    return false;
                }
                // The true passed here is taken as the general callback parameter, since there is
                // no named argument. The register still has autoread disabled.
                AddRegister("FlashPointer", 0x1C, 6, FCOERegisterAccessType.RW, FCOERegisterDataType.ARRAY, false, true);
                // AutoCreated lists the registers that had to be created. Completion removes only
                // those, so registers that existed before this call stay.
                oGetIntInfoPara.AutoCreated.Add("FlashPointer");

            }
            if (!GetRegisterAddress("ForceDataFlash", out _))
            {
                if (!isCreateRegisters)
                {
                    Console.Error.WriteLine("Could not reach the <ForceDataFlash> register in the register list of the device");
                    return false;
                }
                AddRegister("ForceDataFlash", 0x1D, 0, FCOERegisterAccessType.FCT, FCOERegisterDataType.ARRAY, false, true);
                oGetIntInfoPara.AutoCreated.Add("ForceDataFlash");
            }

            if (!GetRegisterAddress("FlashData0", out _))
            {
                if (!isCreateRegisters)
                {
                    Console.Error.WriteLine("Could not reach the <FlashData0> register in the register list of the device");
                    return false;
                }
                AddRegister("FlashData0", 0x18, 16, FCOERegisterAccessType.RW, FCOERegisterDataType.ARRAY, false, true);
                oGetIntInfoPara.AutoCreated.Add("FlashData0");
            }
            if (!GetRegisterAddress("FlashData1", out _))
            {
                if (!isCreateRegisters)
                {
                    Console.Error.WriteLine("Could not reach the <FlashData1> register in the register list of the device");
                    return false;
                }
                AddRegister("FlashData1", 0x19, 16, FCOERegisterAccessType.RW, FCOERegisterDataType.ARRAY, false, true);
                oGetIntInfoPara.AutoCreated.Add("FlashData1");
            }
            if (!GetRegisterAddress("FlashData2", out _))
            {
                if (!isCreateRegisters)
                {
                    Console.Error.WriteLine("Could not reach the <FlashData2> register in the register list of the device");
                    return false;
                }
                AddRegister("FlashData2", 0x1A, 16, FCOERegisterAccessType.RW, FCOERegisterDataType.ARRAY, false, true);
                oGetIntInfoPara.AutoCreated.Add("FlashData2");
            }
            if (!GetRegisterAddress("FlashData3", out _))
            {
                if (!isCreateRegisters)
                {
                    Console.Error.WriteLine("Could not reach the <FlashData3> register in the register list of the device");
                    return false;
                }
                AddRegister("FlashData3", 0x1B, 16, FCOERegisterAccessType.RW, FCOERegisterDataType.ARRAY, false, true);
                oGetIntInfoPara.AutoCreated.Add("FlashData3");
            }

            // Clears earlier results so that GetThisInterfaceInfo cannot return stale entries from
            // a previous answer.
            for (int i = 0; i < m_aoInterfacesInfo.Length; i++)
            {
                m_aoInterfacesInfo[i] = null;
            }

            // Removed first, so repeated asks before an answer keep a single subscription and the
            // handler runs once per answer; a successful completion removes it.
            DataDevEvtOccured -= OccuredDataEventOnThisDevice;
            DataDevEvtOccured += OccuredDataEventOnThisDevice;

            // The order of the queue matters. It writes the command into FlashPointer, calls
            // ForceDataFlash, reads the four data blocks, then reads FlashPointer back. That last
            // read carries the parameter that starts parsing, so the data blocks are already read
            // when it arrives.
            byte[] aucCommand = { GETINFO, SUBMENUGETINTERFACEINFO, 0, 0, 0, 0 };
            SetValue("FlashPointer", aucCommand);
            Call("ForceDataFlash");
            GetValue("FlashData0", true);
            GetValue("FlashData1", true);
            GetValue("FlashData2", true);
            GetValue("FlashData3", true);
            GetValue("FlashPointer", true, oGetIntInfoPara);


            return true;
        }

        /// <summary>
        /// Handler attached to DataDevEvtOccured only while an interface info request is pending.
        /// </summary>
        private void OccuredDataEventOnThisDevice(object? oSender, FCOCDataDevEventArgs oEventArgs)
        {
            if (oEventArgs.DataState == FCOEDataState.ValidDataEvent)
            {
                if (oEventArgs.RegisterName == "FlashPointer")
                {
                    // Completion is shown when FlashPointer reads back with GETINFOFINISHED as the
                    // command byte and the interface info submenu. When legacy mode is allowed, an
                    // unchanged GETINFO byte also counts. Only the final FlashPointer read carries
                    // a CGetIntInfoPara, and that is what ties this event to the request.
                    if (((oEventArgs.Data is byte[] oData) && (oData[0] == GETINFOFINISHED || (this.IsLegacyGetInfoAllowed && oData[0] == GETINFO)) && (oData[1] == SUBMENUGETINTERFACEINFO))
                        && (oEventArgs.CallbackParameter is CGetIntInfoPara oGetInfoPara))
                    {
                        ReceivedGetInterfacesInfo(oGetInfoPara);
                    }
                }
            }
        }

        /// <summary>
        /// Parses the interface info answer held in the FlashData registers, raises
        /// InterfaceInfoReceived, and removes the registers that AskGetInterfaceInfo created. It
        /// returns false, without raising the event, when a register is missing or the header is
        /// wrong.
        /// </summary>
        private bool ReceivedGetInterfacesInfo(CGetIntInfoPara oGetIntInfoPara)
        {
            // Unsubscribe first, so that later FlashPointer reads on this device do not trigger
            // another parse, even if this call returns early.
            DataDevEvtOccured -= OccuredDataEventOnThisDevice;
            if (!GetRegisterAddress("FlashData0", out _))
            {
                Console.Error.WriteLine("Could not reach the <FlashData0> register in the register list of the device");
                return false;
            }
            else if (!GetRegisterAddress("FlashData1", out _))
            {
                Console.Error.WriteLine("Could not reach the <FlashData1> register in the register list of the device");
                return false;
            }
            else if (!GetRegisterAddress("FlashData2", out _))
            {
                Console.Error.WriteLine("Could not reach the <FlashData2> register in the register list of the device");
                return false;
            }
            else if (!GetRegisterAddress("FlashData3", out _))
            {
                Console.Error.WriteLine("Could not reach the <FlashData3> register in the register list of the device");
                return false;
            }
            else
            {
                // The four 16-byte FlashData registers are joined in address order into one
                // 64-byte block. FlashData0 fills offsets 0..15, FlashData1 fills 16..31, and so
                // on.
                byte[] aucInterfaceInfoBuf = new byte[64];
                ((byte[])GetLastValueRead("FlashData0")).CopyTo(aucInterfaceInfoBuf, 0);
                ((byte[])GetLastValueRead("FlashData1")).CopyTo(aucInterfaceInfoBuf, 16);
                ((byte[])GetLastValueRead("FlashData2")).CopyTo(aucInterfaceInfoBuf, 32);
                ((byte[])GetLastValueRead("FlashData3")).CopyTo(aucInterfaceInfoBuf, 48);

                // The answer is read from the four FlashData registers. It is accepted only when
                // its version byte and submenu byte match the values sent, and a mismatch leaves
                // m_aoInterfacesInfo fully cleared.
                if ((aucInterfaceInfoBuf[0] != GETINTERFACEINFOVERSION) || (aucInterfaceInfoBuf[2] != SUBMENUGETINTERFACEINFO))
                {
                    Console.Error.WriteLine(String.Format("The get interfaces info answer is not correct. Version : {0} instead of {1}, Submenu: {2} instead of {3}.", aucInterfaceInfoBuf[0], GETINTERFACEINFOVERSION, aucInterfaceInfoBuf[2], SUBMENUGETINTERFACEINFO));
                    return false;
                }
                else
                {
                    byte bDataLength = aucInterfaceInfoBuf[1];
                    // bDataLength is the end index for the element loop over a 64-byte buffer, so
                    // any value above 64 is rejected before parsing starts.
                    if (bDataLength > 64)
                    {
                        Console.Error.WriteLine(String.Format("The get interfaces info answer length is not correct. {0} is bigger than 64.", bDataLength));
                        return false;
                    }
                    int nIndexInfo = 0;
                    // The header bytes 0..2 are version, length and submenu, so element parsing
                    // starts at index 3 and stops before the length byte value. The loop's own i++
                    // plus the i += bElementLength below step past the tag byte and its payload
                    // bytes.
                    for (int i = 3; i < bDataLength; i++)
                    {
                        // The low nibble of each tag byte gives how many payload bytes follow it.
                        // For example, a tag of 0x32 has length 2, so the tag and the next two
                        // bytes form one element and parsing resumes three bytes later.
                        byte bElementLength = (byte)(aucInterfaceInfoBuf[i] & 0x0F);
                        switch (bElementLength)
                        {
                            case 0:
                                // nIndexInfo is not checked against the 16 slots of
                                // m_aoInterfacesInfo. The array length and the 64-byte buffer
                                // together bound how many elements one answer can produce.
                                m_aoInterfacesInfo[nIndexInfo++] = new FCOCInterfaceInfo(aucInterfaceInfoBuf[i]);
                                break;

                            case 1:
                                m_aoInterfacesInfo[nIndexInfo++] = new FCOCInterfaceInfo(aucInterfaceInfoBuf[i], aucInterfaceInfoBuf[i + 1]);
                                break;

                            case 2:
                                m_aoInterfacesInfo[nIndexInfo++] = new FCOCInterfaceInfo(aucInterfaceInfoBuf[i], aucInterfaceInfoBuf[i + 1], aucInterfaceInfoBuf[i + 2]);
                                break;

                            case 3:
                                m_aoInterfacesInfo[nIndexInfo++] = new FCOCInterfaceInfo(aucInterfaceInfoBuf[i], aucInterfaceInfoBuf[i + 1], aucInterfaceInfoBuf[i + 2], aucInterfaceInfoBuf[i + 3]);
                                break;

                            default:
                                // Lengths of 4 or more take bytes i+1 and i+2 as they are and
                                // combine i+3 (low) and i+4 (high) into one little-endian ushort.
                                // For example, 0x34 then 0x12 gives 0x1234. The index still
                                // advances by the full low-nibble length.
                                ushort wVidPid = (ushort)(aucInterfaceInfoBuf[i + 3] + (aucInterfaceInfoBuf[i + 4] * 256));
                                m_aoInterfacesInfo[nIndexInfo++] = new FCOCInterfaceInfo(aucInterfaceInfoBuf[i], aucInterfaceInfoBuf[i + 1], aucInterfaceInfoBuf[i + 2], wVidPid);
                                break;
                        };
                        i += bElementLength;
                    }
                    InterfaceInfoReceived?.Invoke(this, new FCOCInterfaceInfoReceivedEventArgs(m_aoInterfacesInfo, oGetIntInfoPara.CallerCallBackPara));

                    foreach (string szRegisterName in oGetIntInfoPara.AutoCreated)
                    {
                        RemoveRegister(szRegisterName);
                    }

                }
            }

            return true;
        }

        /// <summary>
        /// Get this interface (of the interfaces) info in the internal TORTEDORInterfaceInfo array.
        /// This array must have been first filled with a AskGetInterfaceInfo.
        /// the return will be -1 if no legacy interface are set within the list
        /// </summary>
        /// <returns> Interface index in interfaces info. <see cref="FCOCInterfaceInfo"/></returns>
        public int GetThisInterfaceInfo()
        {
            // Returns the first slot flagged as the interface to communicate with. Empty slots
            // left by a short answer are skipped.
            for (int i = 0; i < m_aoInterfacesInfo.Length; i++)
            {
                FCOCInterfaceInfo m_aoInterfaceInfo = m_aoInterfacesInfo[i];
                if ((m_aoInterfaceInfo != null) && (m_aoInterfaceInfo.IsTheInterfaceToCommunicate == true))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// To set the auotread state.
        /// </summary>
        /// <param name="szRegisterName"> Register name.</param>
        /// <param name="isAutoReadEnabled">Autoread new state.</param>
        public void SetAutoreadState(string szRegisterName, bool isAutoReadEnabled)
        {
            FCOCRegisterDevice oRegister = GetRegisterObject(szRegisterName);
            oRegister.IsAutoReadEnabled = isAutoReadEnabled;
        }

        /// <summary>
        /// To set the debug log state.
        /// </summary>
        /// <param name="isEnabled">True to enable log.</param>
        public virtual void SetDebugLogEnabled(bool isEnabled)
        {
            m_isDebugLogEnabled = isEnabled;
        }

        /// <summary>
        /// To set the interface communication supended state.
        /// </summary>
        /// <param name="isInterfaceComSupended">True : interface communication suspended.</param>
        public void SetInterfaceComSupendedState(bool isInterfaceComSupended)
        {
            m_isInterfaceComSupended = isInterfaceComSupended;
        }

        /// <summary>
        /// Method to delete the device. 
        /// </summary>
        [Obsolete("Do not use this method anymore. Use Dispose method instead.This method will be remove in a future release.")]
        public virtual void Delete()
        {
            Dispose();
        }

        /// <summary>
        /// Gets the key of requested <see cref="CalsaLix.Types.FCOCRegisterDevice"/> from the dictionary.
        /// </summary>
        /// <param name="oObj"><see cref="CalsaLix.Types.FCOCRegisterDevice"/> to find</param>
        /// <param name="oRegisterList">Dictionary</param>
        /// <exception cref="ArgumentException"></exception>
        private protected static string GetKeyFromValue(FCOCRegisterDevice oObj, ConcurrentDictionary<string, FCOCRegisterDevice> oRegisterList)
        {
            // Performs a linear search by value. It throws when the register is not in the list,
            // so callers must pass a registered object.
            lock (oRegisterList)
            {
                foreach (var oKeyValuePair in oRegisterList)
                {
                    if (oKeyValuePair.Value != null && oKeyValuePair.Value.Equals(oObj))
                    {
                        return oKeyValuePair.Key;
                    }
                }
            }
            throw new ArgumentException("Key not found");
        }
        private protected void AddElementToRequestQueue(FCOCQueueElement oRequestEl)
        {
            m_oRequestQueue.Enqueue(oRequestEl);
        }

        private protected bool IsRequestQueueContainsRead(FCOCRegisterDevice oRegister)
        {
            bool isContainsRead = false;

            // ConcurrentQueue enumeration works on a snapshot, and this lock only excludes the
            // other checks that lock the queue. It does not stop Enqueue, so a concurrent add can
            // still create a duplicate.
            lock (m_oRequestQueue)
            {
                foreach (var oQueueElement in m_oRequestQueue)
                {
                    if (oQueueElement.m_oRegister == oRegister && oQueueElement.m_isReadRequest)
                    {
                        isContainsRead = true;
                        break;
                    }

                }
            }
            return isContainsRead;
        }

        private protected bool IsQueueRequestContainsWrite(FCOCRegisterDevice oRegister)
        {
            bool isContainsWrite = false;

            lock (m_oRequestQueue)
            {
                foreach (var oQueueElement in m_oRequestQueue)
                {
                    if (oQueueElement.m_oRegister == oRegister && !oQueueElement.m_isReadRequest)
                    {
                        isContainsWrite = true;
                        break;
                    }

                }
                return isContainsWrite;
            }

        }


        private protected void AddAutoreadRegisterToQueue()
        {
            if (m_isAutoreadSuspended)
            {
                return;
            }
            // Locking the dictionary only excludes other code that locks the same object. Ordinary
            // dictionary operations do not take this lock.
            lock (m_oRegistersList)
            {
                foreach (var oRegister in m_oRegistersList)
                {
                    FCOCRegisterDevice oRegObj = oRegister.Value;
                    if (oRegObj.IsAutoReadEnabled &&
                        (oRegObj.AccessType is FCOERegisterAccessType.R or FCOERegisterAccessType.RW) &&
                        !IsRequestQueueContainsRead(oRegObj))
                    {
                        // When a pre-write register is linked and has been written at least once,
                        // its last written value is queued just before the read. This places it
                        // ahead of the read in the request queue.
                        FCOCRegisterDevice? oRegBeforeAutorRead = oRegObj.AutoReadPreWrite;
                        if (oRegBeforeAutorRead != null &&
                            oRegBeforeAutorRead.LastDataWritten != null)
                        {
                            AddElementToRequestQueue(FCOCQueueElement.WriteRequestFactory(oRegBeforeAutorRead, oRegBeforeAutorRead.LastDataWritten));
                        }

                        object? oCallbackParameter = oRegObj.GeneralCallbackParameter;

                        AddElementToRequestQueue(FCOCQueueElement.ReadRequestFactory(oRegObj, oCallbackParameter));

                        NotifyAutoreadRegAddedToQueue(oRegister.Key, oRegObj.GeneralCallbackParameter);
                    }
                }
            }
        }

        private protected FCOCRegisterDevice GetRegisterObject(string szRegisterName)
        {
            if (m_oRegistersList.TryGetValue(szRegisterName, out FCOCRegisterDevice? oRegister))
            {
                return oRegister;
            }
            else throw new ArgumentException("Register " + szRegisterName + " not found.");
        }

        private protected virtual void NotifyComDevEvtOccured(FCOEComState eComState)
        {
            // The event fires only on an actual change of state, and the new state is stored
            // before handlers run.
            if (m_eComState != eComState)
            {
                m_eComState = eComState;
                ComDevEvtOccured?.Invoke(this, new FCOCComDevEventArgs(eComState));
            }

        }

        private protected virtual void NotifyDataDevEvtOccured(string szRegisterName, object? oData, FCOEDataState eState, object? oCallbackParameter)
        {
            DataDevEvtOccured?.Invoke(this, new FCOCDataDevEventArgs(szRegisterName, oData, eState, oCallbackParameter));
        }

        private protected virtual void NotifyAutoreadRegAddedToQueue(string szRegisterName, object? oCallBackParameter)
        {
            AutoreadRegAddedToQueue?.Invoke(this, new FCOCAutoreadRegAddedToQueueEventArgs(szRegisterName, oCallBackParameter));
        }

        private bool m_isAlreadyPrint = false;

        private protected virtual void DoDispose(CancellationTokenSource? oLastComTimeout = null)
        {
            // m_isDisposed is never set, so this body runs again on every call. It runs both from
            // Dispose and from the finalizer.
            if (!m_isDisposed)
            {
                try
                {
                    // When the communication thread is running, the queue is given up to 2000 ms
                    // by default to drain, checked every 100 ms. Whatever remains is then
                    // discarded.
                    if (m_oComThread.IsAlive)
                    {
                        // A caller-supplied token source is disposed here as well, so it must not
                        // be reused after this call.
                        oLastComTimeout ??= new(2000);
                        while (!m_oRequestQueue.IsEmpty && !oLastComTimeout.IsCancellationRequested)
                        {
                            oLastComTimeout.Token.WaitHandle.WaitOne(100);
                        }
                        oLastComTimeout.Dispose();
                    }
                    m_oRequestQueue.Clear();

                    // Cancelling this source is the signal for the communication thread to stop.
                    m_oCommunicationCts?.Cancel();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Progress record for splitting a transfer into packets. NotFinished marks that more
        /// packets follow BufferOffset.
        /// </summary>
        private protected class CGetNextPacketResult
        {
            public CGetNextPacketResult(int nBufferOffset = 0, int nExpectedReturnBufSize = 0, bool isNotFinished = false, FCOCDevice? oSource = null)
            {
                BufferOffset = nBufferOffset;
                ExpectedReturnBufSize = nExpectedReturnBufSize;
                NotFinished = isNotFinished;
                Source = oSource;
            }

            public int BufferOffset { get; set; }
            public int ExpectedReturnBufSize { get; set; }
            public bool NotFinished { get; set; }
            public object? Source { get; set; }
        }

        /// <summary>
        /// Callback parameter that marks the final FlashPointer read of an interface info request.
        /// It also records which registers were auto-created and must be removed afterwards.
        /// </summary>
        private class CGetIntInfoPara
        {
            public CGetIntInfoPara(object oCallerCallBackPara)
            {
                CallerCallBackPara = oCallerCallBackPara;
            }

            public object CallerCallBackPara { get; private set; }
            public List<string> AutoCreated { get; } = [];
        }

    }
}
