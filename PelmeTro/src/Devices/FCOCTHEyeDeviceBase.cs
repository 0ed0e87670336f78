using System.Diagnostics.CodeAnalysis;
using System.Text;
using CalsaLix.Devices;
using CalsaLix.EventArguments;
using CalsaLix.Interfaces;
using CalsaLix.Ports;
using CalsaLix.Enums;
using CalsaLix.Types;
using PelmeTro.Enums;
using PelmeTro.EventArguments;
using PelmeTro.Interfaces;
using PelmeTro.Resources;
using PelmeTro.Types;

namespace PelmeTro.Devices;

/// <summary>
/// Represents a common base class for THEye devices.
/// </summary>
public class FCOCTHEyeDeviceBase : FCOITHEyeDeviceBase, IDisposable, System.ComponentModel.INotifyPropertyChanged
{
    private bool m_isDisposed;
    private FCOCPortBLE? m_oPortBLE;
    private CancellationTokenSource? m_oUpdateRssiCts;
    private FCOIRAPDevice? m_oFRAPDevice;
    private FCOCTHEyeVersions? m_oVersions;
    private uint m_unComOptions;
    private int m_nUniversalKeyID;
    private FCOCUserConfiguration? m_oUserConfiguration;
    private FCOCUserConfiguration? m_oPermissions;
    private FCOCUserConfiguration? m_oDefaultUserConfiguration;
    private FCOCTHEyeLockStatus? m_oLockStatus;
    private string m_szName = string.Empty;
    private string m_szDeviceUUID = string.Empty;

    /// <summary>
    /// Handler of the communication events registered while connected.
    /// </summary>
    protected EventHandler<FCOCComDevEventArgs>? m_oComEvtHandler;

    /// <summary>
    /// Event associated to connection events.
    /// </summary>
    public event EventHandler<FCOCConnectionEventArgs>? ConnectionStatus;

    /// <summary>
    /// Part of the INotifyPropertyChanged implementation. Will notify when a property's value was changed in the object.
    /// </summary>
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The FRAP device used to communicate with the device.
    /// </summary>
    protected FCOIRAPDevice? FRAPDevice
    {
        get
        {
            return m_oFRAPDevice;
        }
        private set
        {
            m_oFRAPDevice = value;
            // The setter notifies on every assignment, even when the value is unchanged.
            NotifyPropertyChanged(nameof(FRAPDevice));
        }
    }

    /// <summary>
    /// True to suspend the default data handler, false otherwise.
    /// </summary>
    protected bool SuspendDefaultDataHandler { private get; set; }

    /// <summary>
    /// The wrapped BLE device.
    /// </summary>
    protected FCOIBleDevice BleDevice { get; private set; }

    /// <summary>
    /// The BLE manager.
    /// </summary>
    protected FCOIBleManager BleManager { get; private set; }

    /// <summary>
    /// The signal strength of the device.
    /// </summary>
    public int RSSI
    {
        get
        {
            return BleDevice.RSSI;
        }
    }

    /// <summary>
    /// The little endian identifier of the device.
    /// </summary>
    public string LittleEndianID
    {
        get
        {
            // This is the DeviceUUID hex text in the byte order read from the register. It stays
            // empty until a non-safe connection completes.
            return DeviceUUID;
        }
    }

    /// <summary>
    /// The human readable identifier of the device.
    /// </summary>
    public string HumanReadableID
    {
        get
        {
            if (string.IsNullOrEmpty(DeviceUUID))
            {
                return string.Empty;
            }

            string szUUID = DeviceUUID.ToUpper();
            // DeviceUUID holds the 6-byte register as 12 hex characters, and this reverses the
            // byte pairs into colon-separated form. For example, "A1B2C3D4E5F6" becomes
            // "F6:E5:D4:C3:B2:A1". The slicing expects at least 12 characters.
            return $"{szUUID[10..]}:{szUUID.Substring(8, 2)}:{szUUID.Substring(6, 2)}:{szUUID.Substring(4, 2)}:{szUUID.Substring(2, 2)}:{szUUID.Substring(0, 2)}";
        }
    }

    /// <summary>
    /// The versions of the device.
    /// </summary>
    public FCOCTHEyeVersions? Versions
    {
        get
        {
            return m_oVersions;
        }
        protected set
        {
            m_oVersions = value;
            NotifyPropertyChanged(nameof(Versions));
        }
    }

    /// <summary>
    /// The communication options of the device.
    /// </summary>
    public uint ComOptions
    {
        get
        {
            return m_unComOptions;
        }
        private set
        {
            m_unComOptions = value;
            NotifyPropertyChanged(nameof(ComOptions));
        }
    }

    /// <summary>
    /// The device UUID as an hexadecimal string.
    /// </summary>
    protected string DeviceUUID
    {
        get
        {
            return m_szDeviceUUID;
        }
        private set
        {
            m_szDeviceUUID = value;
            NotifyPropertyChanged(nameof(DeviceUUID));
        }
    }

    /// <summary>
    /// The universal key ID of the device.
    /// </summary>
    public int UniversalKeyID
    {
        get
        {
            return m_nUniversalKeyID;
        }
        protected set
        {
            m_nUniversalKeyID = value;
            NotifyPropertyChanged(nameof(UniversalKeyID));
        }
    }

    /// <summary>
    /// The device name.
    /// </summary>
    public string Name
    {
        get
        {
            return m_szName;
        }
        private set
        {
            m_szName = value;
            NotifyPropertyChanged(nameof(Name));
        }
    }

    /// <summary>
    /// The user configuration of the device.
    /// </summary>
    public virtual FCOCUserConfiguration? UserConfiguration
    {
        get
        {
            return m_oUserConfiguration;
        }
        private set
        {
            m_oUserConfiguration = value;
            NotifyPropertyChanged(nameof(UserConfiguration));
        }
    }

    /// <summary>
    /// The user permissions of the device.
    /// </summary>
    public virtual FCOCUserConfiguration? Permissions
    {
        get
        {
            return m_oPermissions;
        }
        private set
        {
            m_oPermissions = value;
            NotifyPropertyChanged(nameof(Permissions));
        }
    }

    /// <summary>
    /// The default user configuration of the device.
    /// </summary>
    public virtual FCOCUserConfiguration? DefaultUserConfiguration
    {
        get
        {
            return m_oDefaultUserConfiguration;
        }
        private set
        {
            m_oDefaultUserConfiguration = value;
            NotifyPropertyChanged(nameof(DefaultUserConfiguration));
        }
    }

    /// <summary>
    /// The lock status of the device.
    /// </summary>
    public FCOCTHEyeLockStatus? LockStatus
    {
        get
        {
            return m_oLockStatus;
        }
        protected set
        {
            m_oLockStatus = value;
            NotifyPropertyChanged(nameof(LockStatus));
        }
    }

    /// <summary>
    /// The lists of registers used by the device.
    /// </summary>
    protected List<Dictionary<string, FCOCTHEyeRegisterInfo>> RegistersUsedList { get; set; } = new List<Dictionary<string, FCOCTHEyeRegisterInfo>>();

    /// <summary>
    /// The current connection state.
    /// </summary>
    public FCOEConnectionEvents ConnectionState { get; private set; } = FCOEConnectionEvents.nClosed;

    /// <summary>
    /// The duration in ms of the FRAP communication loop.
    /// </summary>
    public long FRAPComLoopDuration { get; set; } = 500L;

    /// <summary>
    /// The BLE write timeout in ms.
    /// </summary>
    public int BLEWriteTimeout { get; set; } = 100;

    /// <summary>
    /// The ownership factory code.
    /// </summary>
    public string OwnershipFactoryCode { get; set; } = string.Empty;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="oBleManager">The FCO Ble Manager instance instantiated with the appropriate backend.</param>
    /// <param name="oBleDevice">The FCO Ble Device instance to wrap.</param>
    /// <exception cref="System.ArgumentNullException">One of the argument is null.</exception>
    public FCOCTHEyeDeviceBase(FCOIBleManager oBleManager, FCOIBleDevice oBleDevice)
    {
        ArgumentNullException.ThrowIfNull(oBleManager, "oBleManager must be non null.");
        ArgumentNullException.ThrowIfNull(oBleDevice, "oBleDevice must be non null.");

        BleManager = oBleManager;
        // This object takes ownership of oBleDevice, since DoDispose disposes it.
        BleDevice = oBleDevice;
    }

    /// <summary>
    /// Destructor.
    /// </summary>
    ~FCOCTHEyeDeviceBase()
    {
        DoDispose();
    }

    /// <summary>
    /// Dispose Managed FCOCTHEyeDeviceBase resources and finishes unmanaged resources clean-up.
    /// </summary>
    public virtual void Dispose()
    {
        DoDispose();
        // Finalization is suppressed only after the cleanup has run.
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Attempts to connect to the management service of the THEye device.
    /// </summary>
    /// <param name="unMaxConnectionRetries">The maximum number of attempts to establish the connection.</param>
    /// <param name="unTimeout">Timeout in ms of the connection attempt.</param>
    /// <param name="isSafe">True if the service is in safe mode, otherwise false.</param>
    /// <param name="oCt">A cancellation token that should be cancelled if one wants the task to cancel.</param>
    /// <returns>Returns True if successful, false otherwise.</returns>
    public async Task<bool> ConnectAsync(uint unMaxConnectionRetries = 1, uint unTimeout = 10000, bool isSafe = false, CancellationToken oCt = default)
    {
        NotifyConnectionStatus(new(FCOEConnectionEvents.nAttempting, this));

        bool isBleSuccess = false;
        int nIndex = 0;
        // Only a timed-out attempt is retried, and nRetrying is notified before the next attempt.
        // A failure reported before the per-attempt token fires is final and notifies nFailed, as
        // does the last attempt timing out. Cancelling oCt also cancels the linked token, so it
        // counts as a timed-out attempt. With unMaxConnectionRetries equal to 0, no attempt is
        // made, nFailed is notified and false is returned.
        while (nIndex < unMaxConnectionRetries && !isBleSuccess)
        {
            Console.WriteLine($"Connection attempt {nIndex + 1} to {BleDevice.Id} (RSSI: {BleDevice.RSSI} db).");

            CancellationTokenSource oPushCts = CancellationTokenSource.CreateLinkedTokenSource(oCt);
            // uint.MaxValue casts to -1, which CancelAfter treats as no timeout.
            oPushCts.CancelAfter((int)unTimeout);

            isBleSuccess = await BleManager.ConnectToDeviceAsync(BleDevice, oPushCts.Token);
            if (!isBleSuccess && !oPushCts.IsCancellationRequested)
            {
                Console.WriteLine($"Could not connect to {BleDevice.Id}.");
                NotifyConnectionStatus(new(FCOEConnectionEvents.nFailed, this));
                break;
            }
            oPushCts.Dispose();

            if (!isBleSuccess && nIndex + 1 < unMaxConnectionRetries)
            {
                NotifyConnectionStatus(new(FCOEConnectionEvents.nRetrying, this));
            }
            nIndex += 1;
        }

        if (isBleSuccess)
        {
            // BLEWriteTimeout is copied into the port only here, so later changes apply from the
            // next connection.
            m_oPortBLE = new FCOCPortBLE(BleDevice)
            {
                PutDataTimeout = BLEWriteTimeout
            };

            if (m_oPortBLE.State != FCOEPortState.Open)
            {
                Console.Error.WriteLine($"Unable to open BLE port to {BleDevice.Id} !");
                try
                {
                    await BleManager.DisconnectFromDeviceAsync(BleDevice);
                }
                catch (Exception) { }
                NotifyConnectionStatus(new(FCOEConnectionEvents.nFailed, this));
                return false;
            }

            // FRAPComLoopDuration is read only here, so changing it takes effect on the next
            // connection.
            FRAPDevice = new FCOCRAPDevice(96, 128, m_oPortBLE, 1, 85, 0, false, FRAPComLoopDuration, 35, 255)
            {
                IsLegacyGetInfoAllowed = true,
            };

            if (FRAPDevice is null)
            {
                Console.Error.WriteLine($"Unable to create FRAP device to {BleDevice.Id} !");
                try
                {
                    await BleManager.DisconnectFromDeviceAsync(BleDevice);
                }
                catch (Exception) { }
                NotifyConnectionStatus(new(FCOEConnectionEvents.nFailed, this));
                return false;
            }

            // Safe mode stops here. Only KeepOpen is registered, no data or communication handler
            // is attached, and identity properties keep their previous values. Reads started
            // through ReadFRAPRegister in this mode are never completed by OnDeviceDataEvent.
            if (isSafe)
            {
                FRAPDevice.AddRegister("KeepOpen", 0, 4, FCOERegisterAccessType.R, FCOERegisterDataType.UINT, true); //Avoid disconnect in safe mode.
                NotifyConnectionStatus(new(FCOEConnectionEvents.nSuccessful, this));
                return true;
            }

            try
            {
                // Any failure to remove KeepOpen is ignored, so its absence does not abort the
                // connection.
                FRAPDevice.RemoveRegister("KeepOpen");
            }
            catch { }

            // DisconnectAsync clears this list. Derived classes may append their own register sets
            // after this base set.
            RegistersUsedList.Add(ms_oBaseRegistersUsedList);

            // Auto-read stays suspended after connecting until EnableMainDataAutoUpdate(true) is
            // called.
            FRAPDevice.SetAutoreadSupended(true);

            foreach (var oKvRegister in ms_oBaseRegistersUsedList)
            {
                var oTheEyeRegisterInfo = oKvRegister.Value;
                FRAPDevice.AddRegister(oKvRegister.Key, oTheEyeRegisterInfo.Address, oTheEyeRegisterInfo.Size, oTheEyeRegisterInfo.AccessType, oTheEyeRegisterInfo.DataType, oTheEyeRegisterInfo.IsAutoReadEnabled);
            }
            // The data handler must be attached before the first ReadFRAPRegister, since it is
            // what completes each read.
            FRAPDevice.DataDevEvtOccured += OnDeviceDataEvent;

            // This source is linked to oCt, so caller cancellation or a communication error
            // cancels all startup reads. It outlives this method and is tied to the connection's
            // communication handler.
            CancellationTokenSource oComEvtHandlerCts = CancellationTokenSource.CreateLinkedTokenSource(oCt);
            try
            {
                // The delegate is kept in m_oComEvtHandler so DisconnectAsync can unsubscribe the
                // same instance.
                FRAPDevice.ComDevEvtOccured += m_oComEvtHandler = async (object? oSource, FCOCComDevEventArgs oEvtArg) =>
                {
                    HandleComEvent(oEvtArg.ComState, oComEvtHandlerCts);
                    // This tests the token rather than the event. Once oCt has been cancelled, the
                    // next communication event of any state also forces a disconnect.
                    if (oComEvtHandlerCts.Token.IsCancellationRequested)
                    {
                        Console.Error.WriteLine($"FRAP connection error for device {BleDevice.Id}. Force disconnection !");
                        await DisconnectAsync();
                        oComEvtHandlerCts?.Dispose();
                    }
                };

                NotifyConnectionStatus(new(FCOEConnectionEvents.nSuccessful, this));

                CancellationToken oComEvtCt = oComEvtHandlerCts.Token;

                // All reads are issued before any await, and each TaskCompletionSource completes
                // on its own, so the await order below does not have to match the request order.
                var oTypeTCS = ReadFRAPRegister<uint>("Type", oComEvtCt);
                var oVersionTCS = ReadFRAPRegister<uint>("Version", oComEvtCt);
                var oNameTCS = ReadFRAPRegister<string>("Name", oComEvtCt);
                var oDeviceUUIDTCS = ReadFRAPRegister<byte[]>("DeviceUUID", oComEvtCt);
                var oUniversalKeyIDTCS = ReadFRAPRegister<int>("UniversalKeyID", oComEvtCt);
                var oUserConfigurationTCS = ReadFRAPRegister<FCOCUserConfiguration>("UserConfig", oComEvtCt);
                var oPermissionsTCS = ReadFRAPRegister<FCOCUserConfiguration>("Permissions", oComEvtCt);
                var oDefaultUserConfigurationTCS = ReadFRAPRegister<FCOCUserConfiguration>("DefaultUserConfiguration", oComEvtCt);
                var oLockStatusTCS = ReadFRAPRegister<uint>("DeviceLockStatus", oComEvtCt);

                var unVersion = await oVersionTCS.Task;
                var unType = await oTypeTCS.Task;
                // The Version register's value is passed first and the Type register's value
                // second.
                Versions = new FCOCTHEyeVersions(unVersion, unType);

                Name = await oNameTCS.Task;

                // The 6-byte UUID becomes 12 uppercase hex characters, the form HumanReadableID
                // slices.
                DeviceUUID = Convert.ToHexString(await oDeviceUUIDTCS.Task);

                UniversalKeyID = await oUniversalKeyIDTCS.Task;

                UserConfiguration = await oUserConfigurationTCS.Task;
                Permissions = await oPermissionsTCS.Task;
                DefaultUserConfiguration = await oDefaultUserConfigurationTCS.Task;

                LockStatus = new FCOCTHEyeLockStatus(await oLockStatusTCS.Task);
                // The RSSI loop uses its own source, not linked to oCt, so only DisconnectAsync
                // stops it. It polls every 500 ms and ignores update failures. It keeps its own
                // source, so a loop still in its delay after a reconnect leaves the new one alone.
                if (!oCt.IsCancellationRequested)
                {
                    CancellationTokenSource oUpdateRssiCts = m_oUpdateRssiCts = new CancellationTokenSource();
                    _ = Task.Run(async () =>
                    {
                        while (!oUpdateRssiCts.Token.IsCancellationRequested)
                        {
                            try
                            {
                                await BleManager.UpdateRssi(BleDevice);
                                // The literal must match the RSSI property name for bindings to
                                // refresh.
                                NotifyPropertyChanged("RSSI");
                            }
                            catch { }
                            await Task.Delay(500);
                        }
                        oUpdateRssiCts.Dispose();
                        Interlocked.CompareExchange(ref m_oUpdateRssiCts, null, oUpdateRssiCts);
                    });
                }

            }
            catch (TaskCanceledException)
            {
                // nSuccessful has already been notified at this point. After a communication
                // error, the handler has also begun disconnecting. Other exceptions propagate to
                // the caller.
                return false;
            }
            return true;
        }

        if (ConnectionState != FCOEConnectionEvents.nFailed)
        {
            NotifyConnectionStatus(new(FCOEConnectionEvents.nFailed, this));
        }
        return false;
    }

    /// <summary>
    /// Attempts to disconnect from the BLE device.
    /// </summary>
    /// <returns>A Task that returns True if the disconnection is successful, false otherwise.</returns>
    public async Task<bool> DisconnectAsync()
    {
        if (FRAPDevice is not null)
        {
            // Auto-read is suspended and both handlers are detached before Dispose, so no late
            // event reaches this object during teardown.
            EnableMainDataAutoUpdate(false);

            FRAPDevice.DataDevEvtOccured -= OnDeviceDataEvent;
            FRAPDevice.ComDevEvtOccured -= m_oComEvtHandler;
            FRAPDevice!.Dispose();
        }

        // The loop sees the cancellation within one 500 ms delay, then disposes its source and
        // clears the field itself.
        m_oUpdateRssiCts?.Cancel();
        RegistersUsedList.Clear();

        bool isSuccess = false;

        try
        {
            // Attempt to disconnect BLE anyway.
            isSuccess = await BleManager.DisconnectFromDeviceAsync(BleDevice);
        }
        catch (Exception) { }

        // nClosed is notified only when the BLE disconnect reports success. Otherwise
        // ConnectionState keeps its previous value.
        if (isSuccess)
        {
            NotifyConnectionStatus(new(FCOEConnectionEvents.nClosed, this));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Ask to maximize the FRAP packet size.
    /// </summary>
    /// <param name="oCt">A cancellation token that should be cancelled if one wants the task to cancel.</param>
    /// <param name="nTimeout">Timeout in ms of this operation.</param>
    /// <returns>A Task that returns True if the update is successful, false otherwise.</returns>
    /// <exception cref="NullReferenceException">FRAPDevice is null.</exception>
    public async Task<bool> AskToMaximizePacketSizeAsync(CancellationToken oCt, int nTimeout = 1000)
    {
        if (FRAPDevice == null)
        {
            throw new NullReferenceException($"{GetType().Name} - {nameof(AskToMaximizePacketSizeAsync)}: {nameof(FRAPDevice)} is null.");
        }

        var oBaseResult = GetTaskCompletionSourceAndRegisterInCt<bool>(oCt);
        // The handler is attached before the request so the reply cannot be missed.
        // OnInterfacesInfoReceived completes the TaskCompletionSource passed as the callback
        // parameter. If no reply arrives, only oCt can end the wait.
        FRAPDevice.InterfaceInfoReceived += OnInterfacesInfoReceived;
        FRAPDevice.AskGetInterfaceInfo(true, oBaseResult);
        try
        {
            await oBaseResult.Task;
        }
        finally
        {
            // Detached on a cancelled wait too.
            FRAPDevice.InterfaceInfoReceived -= OnInterfacesInfoReceived;
        }

        var nIntInfoIndex = FRAPDevice.GetThisInterfaceInfo();
        // A negative index means the interface in use was not found in the reported list.
        if (nIntInfoIndex < 0)
        {
            return false;
        }

        var oIntInfo = FRAPDevice.InterfacesInfo[nIntInfoIndex];
        // A missing interface entry, or a packet size that already matches, counts as success
        // without any change.
        if (oIntInfo is null || FRAPDevice.MaxPacketSize == oIntInfo.MaxPacketSize)
        {
            return true;
        }

        try
        {
            await Task.Run(() =>
            {
                while (!oCt.IsCancellationRequested)
                {
                    Task.Delay(5);
                    nTimeout -= 5;
                    if (nTimeout < 0)
                    {
                        return;
                    }

                    // The new size is applied only for a FRAP interface that reports a positive
                    // maximum packet size.
                    if (oIntInfo.InterfaceType != FCOEInterfaceType.NONE
                        && oIntInfo.IsFrap
                        && oIntInfo.MaxPacketSize > 0)
                    {
                        FRAPDevice.SetMaxParentBufferSize((int)oIntInfo.MaxPacketSize);
                        FRAPDevice.SetBufferSize((int)oIntInfo.MaxPacketSize);
                        FRAPDevice.MaxPacketSize = (int)oIntInfo.MaxPacketSize;
                    }
                    return;
                }
            }, oCt);

            // Success is judged by whether MaxPacketSize now equals the interface's reported
            // maximum.
            if (FRAPDevice.MaxPacketSize == oIntInfo.MaxPacketSize)
            {
                return true;
            }
        }
        catch (TaskCanceledException oEx)
        {
            Console.WriteLine($"{GetType().Name} - {nameof(AskToMaximizePacketSizeAsync)} task canceled.");
        }
        catch (Exception oEx)
        {
            Console.Error.WriteLine($"{GetType().Name} - {nameof(AskToMaximizePacketSizeAsync)} exception: {oEx.Message}");
        }
        return false;
    }

    /// <summary>
    /// Enable/Disable main data auto-update.
    /// </summary>
    /// <param name="isEnabled">True to enable, false otherwise.</param>
    public void EnableMainDataAutoUpdate(bool isEnabled)
    {
        // Passing true resumes auto-read and passing false suspends it. The call does nothing
        // while FRAPDevice is null.
        FRAPDevice?.SetAutoreadSupended(!isEnabled);
    }

    /// <summary>
    /// Attempts to retrieve the user configuration, permissions and default user configuration registers.
    /// </summary>
    /// <param name="oCts">A cancellation token that should be cancelled if one wants the task to cancel.</param>
    /// <returns>A Task that returns <list type="bullet">
    ///     <listheader>A Tuple as follow: </listheader>
    ///     <item>
    ///         <term>Item1</term>
    ///         <description>True if retrieving the configuration was successful, false otherwise.</description>
    ///     </item>
    ///     <item>
    ///         <term>Item2</term>
    ///         <description>when Item1 is true: The retrieved user configuration, null otherwise.</description>
    ///     </item>
    ///     <item>
    ///         <term>Item3</term>
    ///         <description>when Item1 is true: The retrieved user permissions, null otherwise.</description>
    ///     </item>
    ///     <item>
    ///         <term>Item4</term>
    ///         <description>when Item1 is true: The retrieved default user configuration, null otherwise.</description>
    ///     </item>
    /// </list></returns>
    /// <exception cref="NullReferenceException">FRAPDevice is null.</exception>
    [Obsolete($"{nameof(UserConfiguration)}, {nameof(Permissions)} and {nameof(DefaultUserConfiguration)} are now kept up-to-date as properties.")]
    public virtual async Task<(bool, FCOCUserConfiguration?, FCOCUserConfiguration?, FCOCUserConfiguration?)> AskUserConfigPermsAndDefaultAsync(CancellationTokenSource oCts)
    {
        if (FRAPDevice == null)
        {
            throw new NullReferenceException($"{GetType().Name} - {nameof(AskUserConfigPermsAndDefaultAsync)}: {nameof(FRAPDevice)} is null.");
        }

        CancellationToken oCt = oCts.Token;

        // A communication error cancels the caller's source through HandleComEvent, which ends the
        // pending reads. The handler is detached on both the success and failure paths, and the
        // cancelled source is not reusable afterwards.
        FRAPDevice.ComDevEvtOccured += OnComEvt;
        try
        {
            var oUserConfigTCS = ReadFRAPRegister<FCOCUserConfiguration>("UserConfig", oCt);
            var oPermissionsTCS = ReadFRAPRegister<FCOCUserConfiguration>("Permissions", oCt);
            var oDefaultUserConfigurationTCS = ReadFRAPRegister<FCOCUserConfiguration>("DefaultUserConfiguration", oCt);

            var oUserConfig = await oUserConfigTCS.Task;
            UserConfiguration = oUserConfig;

            oUserConfig = await oPermissionsTCS.Task;
            Permissions = oUserConfig;

            oUserConfig = await oDefaultUserConfigurationTCS.Task;
            DefaultUserConfiguration = oUserConfig;

            FRAPDevice.ComDevEvtOccured -= OnComEvt;
            return (true, UserConfiguration, Permissions, DefaultUserConfiguration);
        }
        catch (TaskCanceledException oEx)
        {
            Console.WriteLine($"{GetType().Name} - {nameof(AskUserConfigPermsAndDefaultAsync)} task canceled.");
        }
        catch (Exception oEx)
        {
            Console.Error.WriteLine($"{GetType().Name} - {nameof(AskUserConfigPermsAndDefaultAsync)} exception: {oEx.Message}");
        }
        FRAPDevice.ComDevEvtOccured -= OnComEvt;
        return (false, null, null, null);

        void OnComEvt(object? oSource, FCOCComDevEventArgs oEvtArg)
        {
            HandleComEvent(oEvtArg.ComState, oCts);
        }
    }

    /// <summary>
    /// Attempts to set the user configuration option.
    /// </summary>
    /// <param name="oUserConfiguration">The new configuration value.</param>
    /// <param name="isSaveAsDefault">True to save the new configuration as default, false otherwise.</param>
    /// <param name="oCts">A cancellation token that should be cancelled if one wants the task to cancel.</param>
    /// <returns>A Task that returns <list type="bullet">
    ///     <listheader>A Tuple as follow: </listheader>
    ///     <item>
    ///         <term>Item1</term>
    ///         <description>True if the configuration was successfully set, false otherwise.</description>
    ///     </item>
    ///     <item>
    ///         <term>Item2</term>
    ///         <description>when Item1 is true: The set configuration, null otherwise.</description>
    ///     </item>
    /// </list></returns>
    /// <exception cref="NullReferenceException">FRAPDevice is null.</exception>
    public async Task<(bool, FCOCUserConfiguration?)> SetUserConfigAsync(FCOCUserConfiguration oUserConfiguration, bool isSaveAsDefault, CancellationTokenSource oCts)
    {
        if (FRAPDevice == null)
        {
            throw new NullReferenceException($"{GetType().Name} - {nameof(SetUserConfigAsync)}: {nameof(FRAPDevice)} is null.");
        }

        CancellationToken oCt = oCts.Token;

        // The write is issued before the try, so an exception from SetValue reaches the caller.
        FRAPDevice.ComDevEvtOccured += OnComEvt;
        FRAPDevice.SetValue("UserConfig", oUserConfiguration.AsByteArray, true);

        if (isSaveAsDefault)
        {
            // The save call is issued only after the UserConfig write.
            FRAPDevice.Call("SaveDefaultUserConfigurations");
        }

        try
        {
            var oDefaultUserConfigurationTCS = ReadFRAPRegister<FCOCUserConfiguration>("DefaultUserConfiguration", oCt);
            // The default configuration is read before the full-access write below, so it reflects
            // the save above.
            DefaultUserConfiguration = await oDefaultUserConfigurationTCS.Task;
            var unBLETypeModel = BleDevice.BleAdvertisement.TypeModel;
            var oDummyFCOCUserConfiguration = new FCOCUserConfiguration(FCOEServerConfigs.nFULLACCESS, (FCOETHEyeTypeModel)unBLETypeModel, false, false);
            // UserConfiguration and the returned value come from the read after this second write,
            // not from oUserConfiguration.
            FRAPDevice.SetValue("UserConfig", oDummyFCOCUserConfiguration.AsByteArray, true); //Not significant.
            var oUserConfigTCS = ReadFRAPRegister<FCOCUserConfiguration>("UserConfig", oCt);
            UserConfiguration = await oUserConfigTCS.Task;

            FRAPDevice.ComDevEvtOccured -= OnComEvt;
            return (true, UserConfiguration);
        }
        catch (TaskCanceledException oEx)
        {
            Console.WriteLine($"{GetType().Name} - {nameof(SetUserConfigAsync)} task canceled.");
        }
        catch (Exception oEx)
        {
            Console.Error.WriteLine($"{GetType().Name} - {nameof(SetUserConfigAsync)} exception: {oEx.Message}");
        }
        FRAPDevice.ComDevEvtOccured -= OnComEvt;
        return (false, null);

        void OnComEvt(object? oSource, FCOCComDevEventArgs oEvtArg)
        {
            HandleComEvent(oEvtArg.ComState, oCts);
        }
    }

    /// <summary>
    /// Attempts to retrieve the lock code, key ID and device lock status registers.
    /// </summary>
    /// <param name="oCts">A cancellation token that should be cancelled if one wants the task to cancel.</param>
    /// <returns>A Task that returns <list type="bullet">
    ///     <listheader>A Tuple as follow: </listheader>
    ///     <item>
    ///         <term>Item1</term>
    ///         <description>True if retrieving these registers was successful, false otherwise.</description>
    ///     </item>
    ///     <item>
    ///         <term>Item2</term>
    ///         <description>when Item1 is true: The device lock status, null otherwise.</description>
    ///     </item>
    ///     <item>
    ///         <term>Item3</term>
    ///         <description>when Item1 is true: The device lock code, null otherwise.</description>
    ///     </item>
    ///     <item>
    ///         <term>Item4</term>
    ///         <description>when Item1 is true: The device key ID, null otherwise.</description>
    ///     </item>
    /// </list></returns>
    /// <exception cref="NullReferenceException">FRAPDevice is null.</exception>
    public async Task<(bool, FCOCTHEyeLockStatus?, string?, int?)> GetStatusLockCodeAndKeyIDAsync(CancellationTokenSource oCts)
    {
        if (FRAPDevice == null)
        {
            throw new NullReferenceException($"{GetType().Name} - {nameof(GetStatusLockCodeAndKeyIDAsync)}: {nameof(FRAPDevice)} is null.");
        }

        CancellationToken oCt = oCts.Token;

        // Communication errors cancel oCts, ending both reads with TaskCanceledException.
        FRAPDevice.ComDevEvtOccured += OnComEvt;
        try
        {
            var oLockStatusTCS = ReadFRAPRegister<uint>("DeviceLockStatus", oCt);
            var oLockCodeTCS = ReadFRAPRegister<byte[]>("LockCode", oCt);

            var aucLockCode = await oLockCodeTCS.Task;
            var ucStatus = await oLockStatusTCS.Task;
            LockStatus = new FCOCTHEyeLockStatus(ucStatus);
            FRAPDevice.ComDevEvtOccured -= OnComEvt;
            // UniversalKeyID is the value cached at connection time and is not read again here.
            // LockCode has 8 bytes, which gives 16 hex characters.
            return (true, LockStatus, Convert.ToHexString(aucLockCode), UniversalKeyID);
        }
        catch (TaskCanceledException oEx)
        {
            Console.WriteLine($"{GetType().Name} - {nameof(GetStatusLockCodeAndKeyIDAsync)} task canceled.");
        }
        catch (Exception oEx)
        {
            Console.Error.WriteLine($"{GetType().Name} - {nameof(GetStatusLockCodeAndKeyIDAsync)} exception: {oEx.Message}");
        }
        FRAPDevice.ComDevEvtOccured -= OnComEvt;
        return (false, null, null, null);

        void OnComEvt(object? oSource, FCOCComDevEventArgs oEvtArg)
        {
            HandleComEvent(oEvtArg.ComState, oCts);
        }
    }

    /// <summary>
    /// Attempts to set the ownership code, and retrieve the ownership token and the device key ID.
    /// </summary>
    /// <param name="szOwnershipCode">The ownership code.</param>
    /// <param name="oCts">A cancellation token that should be cancelled if one wants the task to cancel.</param>
    /// <returns>A Task that returns <list type="bullet">
    ///     <listheader>A Tuple as follow: </listheader>
    ///     <item>
    ///         <term>Item1</term>
    ///         <description>True if these operations were successful, false otherwise.</description>
    ///     </item>
    ///     <item>
    ///         <term>Item2</term>
    ///         <description>when Item1 is true: The ownership token, null otherwise.</description>
    ///     </item>
    ///     <item>
    ///         <term>Item3</term>
    ///         <description>when Item1 is true: The device key ID, null otherwise.</description>
    ///     </item>
    /// </list></returns>
    /// <exception cref="NullReferenceException">FRAPDevice is null.</exception>
    public async Task<(bool, string?, int?)> SetOwnershipCodeAndGetOwnTokenAndKeyIDAsync(string szOwnershipCode, CancellationTokenSource oCts)
    {
        if (FRAPDevice == null)
        {
            throw new NullReferenceException($"{GetType().Name} - {nameof(SetOwnershipCodeAndGetOwnTokenAndKeyIDAsync)}: {nameof(FRAPDevice)} is null.");
        }

        CancellationToken oCt = oCts.Token;

        // The code must be an even-length hex string, and an invalid one throws FormatException to
        // the caller, since this runs outside the try and before the handler is attached. 32 hex
        // characters fill the 16-byte OwnershipCode register.
        byte[] aucOwnershipCode = Convert.FromHexString(szOwnershipCode);
        FRAPDevice.ComDevEvtOccured += OnComEvt;
        FRAPDevice.SetValue("OwnershipCode", aucOwnershipCode, true);

        try
        {
            var oOwnershipTokenTCS = ReadFRAPRegister<byte[]>("OwnershipToken", oCt);

            // The 16-byte token becomes 32 hex characters.
            string oOwnershipToken = Convert.ToHexString(await oOwnershipTokenTCS.Task);

            FRAPDevice.ComDevEvtOccured -= OnComEvt;
            // The key ID comes from the value cached at connection time.
            return (true, oOwnershipToken, UniversalKeyID);
        }
        catch (TaskCanceledException oEx)
        {
            Console.WriteLine($"{GetType().Name} - {nameof(SetOwnershipCodeAndGetOwnTokenAndKeyIDAsync)} task canceled.");
        }
        catch (Exception oEx)
        {
            Console.Error.WriteLine($"{GetType().Name} - {nameof(SetOwnershipCodeAndGetOwnTokenAndKeyIDAsync)} exception: {oEx.Message}");
        }
        FRAPDevice.ComDevEvtOccured -= OnComEvt;
        return (false, null, null);

        void OnComEvt(object? oSource, FCOCComDevEventArgs oEvtArg)
        {
            HandleComEvent(oEvtArg.ComState, oCts);
        }
    }

    /// <summary>
    /// Attempts to set the server permission token and retrieve the lock code.
    /// </summary>
    /// <param name="szServerPermissionToken">The server permission token.</param>
    /// <param name="oCts">A cancellation token that should be cancelled if one wants the task to cancel.</param>
    /// <returns>A Task that returns <list type="bullet">
    ///     <listheader>A Tuple as follow: </listheader>
    ///     <item>
    ///         <term>Item1</term>
    ///         <description>True if these operations were successful, false otherwise.</description>
    ///     </item>
    ///     <item>
    ///         <term>Item2</term>
    ///         <description>when Item1 is true: The lock code, null otherwise.</description>
    ///     </item>
    /// </list></returns>
    /// <exception cref="NullReferenceException">FRAPDevice is null.</exception>
    public async Task<(bool, string?)> SetServerPermissionTokenAndGetLockCodeAsync(string szServerPermissionToken, CancellationTokenSource oCts)
    {
        if (FRAPDevice == null)
        {
            throw new NullReferenceException($"{GetType().Name} - {nameof(SetServerPermissionTokenAndGetLockCodeAsync)}: {nameof(FRAPDevice)} is null.");
        }

        CancellationToken oCt = oCts.Token;

        // The token is hex-decoded before writing, and 48 hex characters fill the 24-byte
        // register. Invalid hex throws FormatException outside the try, before the handler is
        // attached.
        byte[] aucServerPermissionToken = Convert.FromHexString(szServerPermissionToken);
        FRAPDevice.ComDevEvtOccured += OnComEvt;
        FRAPDevice.SetValue("ServerPermissionToken", aucServerPermissionToken, true);

        try
        {
            var oPermissionsTCS = ReadFRAPRegister<FCOCUserConfiguration>("Permissions", oCt);
            var oLockCodeTCS = ReadFRAPRegister<byte[]>("LockCode", oCt);

            string szLockCode = Convert.ToHexString(await oLockCodeTCS.Task);
            // Permissions is refreshed as a side effect, although only the lock code is returned.
            Permissions = await oPermissionsTCS.Task;

            FRAPDevice.ComDevEvtOccured -= OnComEvt;
            return (true, szLockCode);
        }
        catch (TaskCanceledException oEx)
        {
            Console.WriteLine($"{GetType().Name} - {nameof(SetServerPermissionTokenAndGetLockCodeAsync)} task canceled.");
        }
        catch (Exception oEx)
        {
            Console.Error.WriteLine($"{GetType().Name} - {nameof(SetServerPermissionTokenAndGetLockCodeAsync)} exception: {oEx.Message}");
        }
        FRAPDevice.ComDevEvtOccured -= OnComEvt;
        return (false, null);

        void OnComEvt(object? oSource, FCOCComDevEventArgs oEvtArg)
        {
            HandleComEvent(oEvtArg.ComState, oCts);
        }
    }

    /// <summary>
    /// Attempts to set the server configuration token and retrieve the user configuration.
    /// </summary>
    /// <param name="szServerConfigurationToken">The server configuration token.</param>
    /// <param name="oCts">A cancellation token that should be cancelled if one wants the task to cancel.</param>
    /// <returns>A Task that returns <list type="bullet">
    ///     <listheader>A Tuple as follow: </listheader>
    ///     <item>
    ///         <term>Item1</term>
    ///         <description>True if these operations were successful, false otherwise.</description>
    ///     </item>
    ///     <item>
    ///         <term>Item2</term>
    ///         <description>when Item1 is true: The device user configuration, null otherwise.</description>
    ///     </item>
    /// </list></returns>
    /// <exception cref="NullReferenceException">FRAPDevice is null.</exception>
    public async Task<(bool, FCOCUserConfiguration?)> SetServerConfigTokenGetUserConfigAsync(string szServerConfigurationToken, CancellationTokenSource oCts)
    {
        if (FRAPDevice == null)
        {
            throw new NullReferenceException($"{GetType().Name} - {nameof(SetServerConfigTokenGetUserConfigAsync)}: {nameof(FRAPDevice)} is null.");
        }

        CancellationToken oCt = oCts.Token;

        // 48 hex characters fill the 24-byte ServerConfigurationToken register. Invalid hex throws
        // FormatException outside the try, before the handler is attached.
        byte[] aucServerConfigurationToken = Convert.FromHexString(szServerConfigurationToken);
        FRAPDevice.ComDevEvtOccured += OnComEvt;
        FRAPDevice.SetValue("ServerConfigurationToken", aucServerConfigurationToken, true);

        try
        {
            var oUserConfigTCS = ReadFRAPRegister<FCOCUserConfiguration>("UserConfig", oCt);
            UserConfiguration = await oUserConfigTCS.Task;

            FRAPDevice.ComDevEvtOccured -= OnComEvt;
            return (true, UserConfiguration);
        }
        catch (TaskCanceledException oEx)
        {
            Console.WriteLine($"{GetType().Name} - {nameof(SetServerConfigTokenGetUserConfigAsync)} task canceled.");
        }
        catch (Exception oEx)
        {
            Console.Error.WriteLine($"{GetType().Name} - {nameof(SetServerConfigTokenGetUserConfigAsync)} exception: {oEx.Message}");
        }
        FRAPDevice.ComDevEvtOccured -= OnComEvt;
        return (false, null);

        void OnComEvt(object? oSource, FCOCComDevEventArgs oEvtArg)
        {
            HandleComEvent(oEvtArg.ComState, oCts);
        }
    }

    /// <summary>
    /// Attempts to set the server lock token and retrieve the lock code.
    /// </summary>
    /// <param name="szServerLockToken">The server lock token.</param>
    /// <param name="oCts">A cancellation token that should be cancelled if one wants the task to cancel.</param>
    /// <returns>A Task that returns <list type="bullet">
    ///     <listheader>A Tuple as follow: </listheader>
    ///     <item>
    ///         <term>Item1</term>
    ///         <description>True if these operations were successful, false otherwise.</description>
    ///     </item>
    ///     <item>
    ///         <term>Item2</term>
    ///         <description>when Item1 is true: The device lock code, null otherwise.</description>
    ///     </item>
    /// </list></returns>
    /// <exception cref="NullReferenceException">FRAPDevice is null.</exception>
    public async Task<(bool, string?)> SetServerLockTokenAndGetLockCodeAsync(string szServerLockToken, CancellationTokenSource oCts)
    {
        if (FRAPDevice == null)
        {
            throw new NullReferenceException($"{GetType().Name} - {nameof(SetServerLockTokenAndGetLockCodeAsync)}: {nameof(FRAPDevice)} is null.");
        }

        CancellationToken oCt = oCts.Token;

        // 48 hex characters fill the 24-byte LockToken register. Invalid hex throws
        // FormatException outside the try, before the handler is attached.
        byte[] aucServerLockToken = Convert.FromHexString(szServerLockToken);
        FRAPDevice.ComDevEvtOccured += OnComEvt;
        FRAPDevice.SetValue("LockToken", aucServerLockToken, true);

        try
        {
            var oPermissionsTCS = ReadFRAPRegister<FCOCUserConfiguration>("Permissions", oCt);
            var oLockCodeTCS = ReadFRAPRegister<byte[]>("LockCode", oCt);

            string szLockCode = Convert.ToHexString(await oLockCodeTCS.Task);
            // Permissions is refreshed as a side effect, although only the lock code is returned.
            Permissions = await oPermissionsTCS.Task;

            FRAPDevice.ComDevEvtOccured -= OnComEvt;
            return (true, szLockCode);
        }
        catch (TaskCanceledException oEx)
        {
            Console.WriteLine($"{GetType().Name} - {nameof(SetServerLockTokenAndGetLockCodeAsync)} task canceled.");
        }
        catch (Exception oEx)
        {
            Console.Error.WriteLine($"{GetType().Name} - {nameof(SetServerLockTokenAndGetLockCodeAsync)} exception: {oEx.Message}");
        }
        FRAPDevice.ComDevEvtOccured -= OnComEvt;
        return (false, null);

        void OnComEvt(object? oSource, FCOCComDevEventArgs oEvtArg)
        {
            HandleComEvent(oEvtArg.ComState, oCts);
        }
    }

    /// <summary>
    /// Attempts to set the server lock token and retrieve the device lock status.
    /// </summary>
    /// <param name="szServerLockToken">The server lock token.</param>
    /// <param name="oCts">A cancellation token that should be cancelled if one wants the task to cancel.</param>
    /// <returns>A Task that returns <list type="bullet">
    ///     <listheader>A Tuple as follow: </listheader>
    ///     <item>
    ///         <term>Item1</term>
    ///         <description>True if these operations were successful, false otherwise.</description>
    ///     </item>
    ///     <item>
    ///         <term>Item2</term>
    ///         <description>when Item1 is true: The device lock status, null otherwise.</description>
    ///     </item>
    /// </list></returns>
    /// <exception cref="NullReferenceException">FRAPDevice is null.</exception>
    public async Task<(bool, FCOCTHEyeLockStatus?)> SetServerLockTokenAndGetLockStatusAsync(string szServerLockToken, CancellationTokenSource oCts)
    {
        if (FRAPDevice == null)
        {
            throw new NullReferenceException($"{GetType().Name} - {nameof(SetServerLockTokenAndGetLockStatusAsync)}: {nameof(FRAPDevice)} is null.");
        }

        CancellationToken oCt = oCts.Token;

        // 48 hex characters fill the 24-byte LockToken register. Invalid hex throws
        // FormatException outside the try, before the handler is attached.
        byte[] aucServerLockToken = Convert.FromHexString(szServerLockToken);
        FRAPDevice.ComDevEvtOccured += OnComEvt;
        FRAPDevice.SetValue("LockToken", aucServerLockToken, true);

        try
        {
            var oPermissionsTCS = ReadFRAPRegister<FCOCUserConfiguration>("Permissions", oCt);
            var oLockStatusTCS = ReadFRAPRegister<uint>("DeviceLockStatus", oCt);

            var ucStatus = await oLockStatusTCS.Task;
            LockStatus = new FCOCTHEyeLockStatus(ucStatus);
            // Permissions is refreshed as a side effect, although only the lock status is
            // returned.
            Permissions = await oPermissionsTCS.Task;

            FRAPDevice.ComDevEvtOccured -= OnComEvt;
            return (true, LockStatus);
        }
        catch (TaskCanceledException oEx)
        {
            Console.WriteLine($"{GetType().Name} - {nameof(SetServerLockTokenAndGetLockStatusAsync)} task canceled.");
        }
        catch (Exception oEx)
        {
            Console.Error.WriteLine($"{GetType().Name} - {nameof(SetServerLockTokenAndGetLockStatusAsync)} exception: {oEx.Message}");
        }
        FRAPDevice.ComDevEvtOccured -= OnComEvt;
        return (false, null);

        void OnComEvt(object? oSource, FCOCComDevEventArgs oEvtArg)
        {
            HandleComEvent(oEvtArg.ComState, oCts);
        }
    }

    /// <summary>
    /// Attempts to retrieve the device lock status.
    /// </summary>
    /// <param name="oCts">A cancellation token that should be cancelled if one wants the task to cancel.</param>
    /// <returns>A Task that returns <list type="bullet">
    ///     <listheader>A Tuple as follow: </listheader>
    ///     <item>
    ///         <term>Item1</term>
    ///         <description>True if these operations were successful, false otherwise.</description>
    ///     </item>
    ///     <item>
    ///         <term>Item2</term>
    ///         <description>when Item1 is true: The device lock status, null otherwise.</description>
    ///     </item>
    /// </list></returns>
    /// <exception cref="NullReferenceException">FRAPDevice is null.</exception>
    public async Task<(bool, FCOCTHEyeLockStatus?)> GetLockStatus(CancellationTokenSource oCts)
    {
        if (FRAPDevice == null)
        {
            throw new NullReferenceException($"{GetType().Name} - {nameof(GetLockStatus)}: {nameof(FRAPDevice)} is null.");
        }

        CancellationToken oCt = oCts.Token;

        FRAPDevice.ComDevEvtOccured += OnComEvt;
        try
        {
            // A communication error cancels oCts and ends this read with TaskCanceledException.
            var oLockStatusTCS = ReadFRAPRegister<uint>("DeviceLockStatus", oCt);

            var ucStatus = await oLockStatusTCS.Task;
            LockStatus = new FCOCTHEyeLockStatus(ucStatus);
            FRAPDevice.ComDevEvtOccured -= OnComEvt;
            return (true, LockStatus);
        }
        catch (TaskCanceledException oEx)
        {
            Console.WriteLine($"{GetType().Name} - {nameof(GetLockStatus)} task canceled.");
        }
        catch (Exception oEx)
        {
            Console.Error.WriteLine($"{GetType().Name} - {nameof(GetLockStatus)} exception: {oEx.Message}");
        }
        FRAPDevice.ComDevEvtOccured -= OnComEvt;
        return (false, null);

        void OnComEvt(object? oSource, FCOCComDevEventArgs oEvtArg)
        {
            HandleComEvent(oEvtArg.ComState, oCts);
        }
    }

    /// <summary>
    /// Attempts to set the device name.
    /// </summary>
    /// <param name="szName">The device name to set.</param>
    /// <param name="oCts">A cancellation token that should be cancelled if one wants the task to cancel.</param>
    /// <returns>A Task that returns <list type="bullet">
    ///     <listheader>A Tuple as follow: </listheader>
    ///     <item>
    ///         <term>Item1</term>
    ///         <description>True if the set operation was successful, false otherwise.</description>
    ///     </item>
    ///     <item>
    ///         <term>Item2</term>
    ///         <description>when Item1 is true: The set device name, null otherwise.</description>
    ///     </item>
    /// </list></returns>
    /// <exception cref="NullReferenceException">FRAPDevice is null.</exception>
    public async Task<(bool, string?)> SetDeviceName(string szName, CancellationTokenSource oCts)
    {
        if (FRAPDevice == null)
        {
            throw new NullReferenceException($"{GetType().Name} - {nameof(SetDeviceName)}: {nameof(FRAPDevice)} is null.");
        }

        // An empty name is rejected before any handler is attached or anything is written.
        if (szName == string.Empty)
        {
            return (false, null);
        }

        CancellationToken oCt = oCts.Token;

        FRAPDevice.ComDevEvtOccured += OnComEvt;
        try
        {
            var oEncodedName = Encoding.UTF8.GetBytes(szName);

            // The buffer matches the 16-byte Name register, and its size counts UTF-8 bytes, not
            // characters. A name longer than 16 bytes makes Array.Copy throw, which the catch
            // below turns into (false, null).
            byte[] oNameWithNulls = new byte[16];
            Array.Copy(oEncodedName, oNameWithNulls, oEncodedName.Length);
            for (int i = oEncodedName.Length; i < 16; ++i)
            {
                oNameWithNulls[i] = 0;
            }

            FRAPDevice.SetValue("Name", oNameWithNulls, true);
            // The save call comes after the Name write, and the value read back afterwards is what
            // the device holds.
            FRAPDevice.Call("SaveParameters");
            var oNameTCS = ReadFRAPRegister<string>("Name", oCt);

            Name = await oNameTCS.Task;

            FRAPDevice.ComDevEvtOccured -= OnComEvt;
            return (true, Name);
        }
        catch (TaskCanceledException oEx)
        {
            Console.WriteLine($"{GetType().Name} - {nameof(SetDeviceName)} task canceled.");
        }
        catch (Exception oEx)
        {
            Console.Error.WriteLine($"{GetType().Name} - {nameof(SetDeviceName)} exception: {oEx.Message}");
        }
        FRAPDevice.ComDevEvtOccured -= OnComEvt;
        return (false, null);

        void OnComEvt(object? oSource, FCOCComDevEventArgs oEvtArg)
        {
            HandleComEvent(oEvtArg.ComState, oCts);
        }
    }

    #region Helpers
    /// <summary>
    /// Create and register a TaskCompletionSource that will be cancelled when the given CancellationToken is cancelled.
    /// The purpose is to attempt to never block the OnDeviceDataEvent handler.
    /// </summary>
    /// <typeparam name="T">The T type parameter for the TaskCompletionSource.</typeparam>
    /// <param name="oCt">The CancellationToken to tie with the TaskCompletionSource.</param>
    /// <returns>The registered TaskCompletionSource.</returns>
    [Obsolete($"Avoid using this method. Use {nameof(ReadFRAPRegister)} instead.", false)]
    protected static TaskCompletionSource<T> GetTaskCompletionSourceAndRegisterInCt<T>(CancellationToken oCt)
    {
        TaskCompletionSource<T> oBaseResult = new TaskCompletionSource<T>();
        // TrySetCanceled does nothing if a result was already set, so a late cancellation cannot
        // throw here.
        oCt.Register(() => { oBaseResult.TrySetCanceled(); });
        return oBaseResult;
    }

    /// <summary>
    /// Attempts to read a FRAP register of the device.
    /// </summary>
    /// <typeparam name="T">The expected type when data come back from the device.</typeparam>
    /// <param name="szRegisterName">The name of the FRAP register to read from the device.</param>
    /// <param name="oCt">A cancellation token that should be cancelled if one wants the task to cancel.</param>
    /// <returns>The Task Completion Source of the type expected.</returns>
    /// <exception cref="NullReferenceException">FRAPDevice is null.</exception>
    /// <exception cref="ArgumentException">szRegisterName is null or empty.</exception>
    protected TaskCompletionSource<T> ReadFRAPRegister<T>(string szRegisterName, CancellationToken oCt)
    {
        ArgumentException.ThrowIfNullOrEmpty(szRegisterName, GetType().Name + " - ReadFRAPRegister must be set.");

        if (FRAPDevice is null)
        {
            throw new NullReferenceException($"{GetType().Name} - {nameof(ReadFRAPRegister)}: {nameof(FRAPDevice)} is null.");
        }

        try
        {
            TaskCompletionSource<T> oBaseResult = new TaskCompletionSource<T>();
            // Registration comes before the request. If the token is already cancelled, Register
            // runs the callback at once and the read ends immediately. TrySetCanceled has no
            // effect if a result has already been set.
            oCt.Register(() => { oBaseResult.TrySetCanceled(); });
            // The TaskCompletionSource travels as the callback parameter and comes back in
            // OnDeviceDataEvent, which completes it.
            FRAPDevice.GetValue(szRegisterName, true, oBaseResult);
            return oBaseResult;
        }
        catch (ArgumentException oEx)
        {
            Console.Error.WriteLine($"{GetType().Name} - {nameof(ReadFRAPRegister)} exception: {oEx.Message}");
            // An unknown register name is rethrown as a new ArgumentException, and the inner
            // message is only written to the error console.
            throw new ArgumentException(GetType().Name + " - ReadFRAPRegister is unknown");
        }
    }

    /// <summary>
    /// Handle FCD Device Event to cancel pending commands if a com error (timeout, communication error, ...) occurs .
    /// </summary>
    /// <param name="eComState">The communication state received.</param>
    /// <param name="oCts">The cancellation token source to cancel on error.</param>
    protected void HandleComEvent(FCOEComState eComState, CancellationTokenSource oCts)
    {
        // The error states cancel pending work: a port closed during transmission (Lost), no or
        // a bad answer, and a failure. Normal states such as Fragmented or PeriodTooShort do not.
        if (eComState is FCOEComState.Lost or FCOEComState.Timeout or FCOEComState.ChecksumError or FCOEComState.FrameIDError
            or FCOEComState.FrameSizeError or FCOEComState.FrameDataError or FCOEComState.UnknownError or FCOEComState.Failed)
        {
            Console.WriteLine($"{GetType().Name} - {nameof(HandleComEvent)} received {eComState}.");
            try
            {
                // Cancelling the source cancels every TaskCompletionSource registered with its
                // token, so pending awaits end with TaskCanceledException. Exceptions from Cancel,
                // such as on an already disposed source, are ignored so that nLost is still
                // notified.
                oCts?.Cancel();
            }
            catch { }

            NotifyConnectionStatus(new(FCOEConnectionEvents.nLost, this));
        }
    }
    #endregion

    #region Private methods
    /// <summary>
    /// Clean up managed and unmanaged resources.
    /// </summary>
    private void DoDispose()
    {
        // The flag makes cleanup run once, whether it is reached from Dispose or from the
        // finalizer.
        if (m_isDisposed == false)
        {
            // ConnectionState is the last state passed to NotifyConnectionStatus, so a disconnect
            // is started unless nClosed was the last one notified.
            Task oDisconnect = Task.CompletedTask;
            if (ConnectionState != FCOEConnectionEvents.nClosed)
            {
                oDisconnect = DisconnectAsync();
            }

            // The device is disposed once the disconnect has ended, at once when there is none.
            // Disposal failures are swallowed so that m_isDisposed is still set and the finalizer
            // path does not throw.
            oDisconnect.ContinueWith(_ =>
            {
                try
                {
                    BleDevice.Dispose();
                    m_oPortBLE?.Dispose();
                }
                catch { }
            }, TaskContinuationOptions.ExecuteSynchronously);
            m_isDisposed = true;
        }
    }

    /// <summary>
    /// Callback function that receives information of the interfaces supported.
    /// </summary>
    /// <param name="oSender">Ignored.</param>
    /// <param name="oEventArgs">The event information of the interfaces supported.</param>
    private void OnInterfacesInfoReceived(object? oSender, FCOCInterfaceInfoReceivedEventArgs oEventArgs)
    {
        // Only a TaskCompletionSource<bool> callback parameter is completed, and other parameters
        // are ignored.
        if (oEventArgs.CallbackParameter is TaskCompletionSource<bool> oBaseResult)
        {
            oBaseResult?.TrySetResult(true);
        }
    }

    /// <summary>
    /// Callback function that receives data readings from the device.
    /// </summary>
    /// <param name="oSource">Ignored.</param>
    /// <param name="oEvtArg">The data event information.</param>
    private void OnDeviceDataEvent(object? oSource, FCOCDataDevEventArgs oEvtArg)
    {
        // Only nGET events complete pending reads. While SuspendDefaultDataHandler is true, reads
        // started through ReadFRAPRegister are not completed here and wait until their token is
        // cancelled.
        if (SuspendDefaultDataHandler == false
            && oEvtArg.DataState == CalsaLix.Enums.FCOEDataState.ValidDataEvent)
        {
            // Each branch is chosen by the TaskCompletionSource type that ReadFRAPRegister<T>
            // passed as the callback parameter, so T must match one of these branches exactly.
            // ReadFRAPRegister<uint> lands in the UInt32 branch and ReadFRAPRegister<int> in the
            // Int32 branch. This handler never completes a T with no branch here, so only its
            // token can end it.
            if (oEvtArg.CallbackParameter is TaskCompletionSource<Int16> oBaseResult
                        && oBaseResult != null)
            {
                // Unboxing needs Data to be a boxed Int64 for the signed branches and a boxed
                // UInt64 for the unsigned ones; any other boxed type throws InvalidCastException.
                // The narrowing cast then truncates silently, so 70000 becomes 4464 as Int16.
                oBaseResult.TrySetResult((Int16)(Int64)oEvtArg.Data);
            }
            else if (oEvtArg.CallbackParameter is TaskCompletionSource<UInt16> oUInt16Result
                && oUInt16Result != null)
            {
                // Convert.ToUInt16 and Convert.ToUInt32 check the range, so a value above the
                // target type's maximum throws OverflowException instead of truncating like the
                // signed branches.
                oUInt16Result.TrySetResult(Convert.ToUInt16((UInt64)oEvtArg.Data));
            }
            else if (oEvtArg.CallbackParameter is TaskCompletionSource<Int32> oInt32Result
                        && oInt32Result != null)
            {
                oInt32Result.TrySetResult((Int32)(Int64)oEvtArg.Data);
            }
            else if (oEvtArg.CallbackParameter is TaskCompletionSource<UInt32> oUInt32Result
                && oUInt32Result != null)
            {
                oUInt32Result.TrySetResult(Convert.ToUInt32((UInt64)oEvtArg.Data));
            }
            else if (oEvtArg.CallbackParameter is TaskCompletionSource<Int64> oInt64Result
                        && oInt64Result != null)
            {
                oInt64Result.TrySetResult((Int64)oEvtArg.Data);
            }
            else if (oEvtArg.CallbackParameter is TaskCompletionSource<UInt64> oUInt64Result
                && oUInt64Result != null)
            {
                oUInt64Result.TrySetResult((UInt64)oEvtArg.Data);
            }
            else if (oEvtArg.CallbackParameter is TaskCompletionSource<string> oStrResult
                        && oStrResult != null)
            {
                // This strips every NUL, which undoes the zero padding written by SetDeviceName. A
                // 16-byte register holding "Kitchen" plus 9 zero bytes reads back as "Kitchen".
                oStrResult.TrySetResult(Encoding.UTF8.GetString((byte[])oEvtArg.Data).Replace("\0", string.Empty));
            }
            else if (oEvtArg.CallbackParameter is TaskCompletionSource<List<byte>> oByteListResult
                        && oByteListResult != null)
            {
                oByteListResult.TrySetResult([.. (byte[])oEvtArg.Data]);
            }
            else if (oEvtArg.CallbackParameter is TaskCompletionSource<byte[]> oByteArrayResult
                        && oByteArrayResult != null)
            {
                oByteArrayResult.TrySetResult((byte[])oEvtArg.Data);
            }
            else if (oEvtArg.CallbackParameter is TaskCompletionSource<FCOCUserConfiguration> oUserConfigResult
                        && oUserConfigResult != null)
            {
                var unBLETypeModel = BleDevice.BleAdvertisement.TypeModel;
                // The configuration bytes are interpreted with the type model from the BLE
                // advertisement, so a configuration read depends on BleDevice having been
                // advertised.
                oUserConfigResult.TrySetResult(new FCOCUserConfiguration([.. (byte[])oEvtArg.Data], (FCOETHEyeTypeModel)unBLETypeModel));
            }
        }
    }

    /// <summary>
    /// Notify a connection status.
    /// </summary>
    /// <param name="oConnectionEventArgs">The connection event information.</param>
    protected void NotifyConnectionStatus(FCOCConnectionEventArgs oConnectionEventArgs)
    {
        // The state is updated before subscribers run, so handlers already see the new
        // ConnectionState.
        ConnectionState = oConnectionEventArgs.ConnectionEvent;
        ConnectionStatus?.Invoke(this, oConnectionEventArgs);
    }

    /// <summary>
    /// Notify that a property value was changed in the object.
    /// </summary>
    /// <param name="szPropertyName">The property name.</param>
    protected void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string szPropertyName = "Unknown !")
    {
        // CallerMemberName fills the name when none is given. The setters in this class pass
        // nameof explicitly.
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(szPropertyName));
    }
    #endregion

    /// <summary>
    /// The base registers used by every THEye device.
    /// </summary>
    private static readonly Dictionary<string, FCOCTHEyeRegisterInfo> ms_oBaseRegistersUsedList = new Dictionary<string, FCOCTHEyeRegisterInfo>()
    {
        { "Type", new FCOCTHEyeRegisterInfo() { Address = 0, Size = 4, AccessType = FCOERegisterAccessType.R, IsAutoReadEnabled = false, TCSType = typeof(uint) } },
        { "Version", new FCOCTHEyeRegisterInfo() { Address = 1, Size = 4, AccessType = FCOERegisterAccessType.R, IsAutoReadEnabled = false, TCSType = typeof(uint) } },
        { "ComOptions", new FCOCTHEyeRegisterInfo() { Address = 16, Size = 4, AccessType = FCOERegisterAccessType.RW, IsAutoReadEnabled = false, TCSType = typeof(uint) } },
        { "Name", new FCOCTHEyeRegisterInfo() { Address = 21, Size = 16, AccessType = FCOERegisterAccessType.RW, IsAutoReadEnabled = false, TCSType = typeof(string) } },
        { "DeviceUUID", new FCOCTHEyeRegisterInfo() { Address = 17, Size = 6, AccessType = FCOERegisterAccessType.R, IsAutoReadEnabled = false, TCSType = typeof(byte[]) } },
        { "UniversalKeyID", new FCOCTHEyeRegisterInfo() { Address = 100, Size = 4, AccessType = FCOERegisterAccessType.R, IsAutoReadEnabled = false, TCSType = typeof(int) } },
        { "UserConfig", new FCOCTHEyeRegisterInfo() { Address = 103, Size = 8, AccessType = FCOERegisterAccessType.RW, IsAutoReadEnabled = false, TCSType = typeof(FCOCUserConfiguration) } },
        { "Permissions", new FCOCTHEyeRegisterInfo() { Address = 104, Size = 8, AccessType = FCOERegisterAccessType.R, IsAutoReadEnabled = false, TCSType = typeof(FCOCUserConfiguration) } },
        { "DefaultUserConfiguration", new FCOCTHEyeRegisterInfo() { Address = 123, Size = 8, AccessType = FCOERegisterAccessType.R, IsAutoReadEnabled = false, TCSType = typeof(FCOCUserConfiguration) } },
        { "DeviceLockStatus", new FCOCTHEyeRegisterInfo() { Address = 102, Size = 1, AccessType = FCOERegisterAccessType.R, IsAutoReadEnabled = false, TCSType = typeof(uint) } },
        { "Reset", new FCOCTHEyeRegisterInfo() { Address = 2, Size = 0, AccessType = FCOERegisterAccessType.FCT, IsAutoReadEnabled = false, TCSType = typeof(int) } },
        { "SaveParameters", new FCOCTHEyeRegisterInfo() { Address = 3, Size = 0, AccessType = FCOERegisterAccessType.FCT, IsAutoReadEnabled = false, TCSType = typeof(int) } },
        { "RestoreParameters", new FCOCTHEyeRegisterInfo() { Address = 4, Size = 0, AccessType = FCOERegisterAccessType.FCT, IsAutoReadEnabled = false, TCSType = typeof(int) } },
        { "RestoreFactoryParameters", new FCOCTHEyeRegisterInfo() { Address = 5, Size = 0, AccessType = FCOERegisterAccessType.FCT, IsAutoReadEnabled = false, TCSType = typeof(int) } },
        { "SaveDefaultUserConfigurations", new FCOCTHEyeRegisterInfo() { Address = 122, Size = 0, AccessType = FCOERegisterAccessType.FCT, IsAutoReadEnabled = false, TCSType = typeof(int) } },
        { "BLEFrapAddress", new FCOCTHEyeRegisterInfo() { Address = 18, Size = 1, AccessType = FCOERegisterAccessType.RW, IsAutoReadEnabled = false, TCSType = typeof(int) } },
        { "OwnershipToken", new FCOCTHEyeRegisterInfo() { Address = 96, Size = 16, AccessType = FCOERegisterAccessType.R, IsAutoReadEnabled = false, TCSType = typeof(byte[]) } },
        { "OwnershipCode", new FCOCTHEyeRegisterInfo() { Address = 97, Size = 16, AccessType = FCOERegisterAccessType.W, IsAutoReadEnabled = false, TCSType = typeof(byte[]) } },
        { "LockCode", new FCOCTHEyeRegisterInfo() { Address = 98, Size = 8, AccessType = FCOERegisterAccessType.R, IsAutoReadEnabled = false, TCSType = typeof(byte[]) } },
        { "LockToken", new FCOCTHEyeRegisterInfo() { Address = 99, Size = 24, AccessType = FCOERegisterAccessType.W, IsAutoReadEnabled = false, TCSType = typeof(byte[]) } },
        { "Password", new FCOCTHEyeRegisterInfo() { Address = 101, Size = 16, AccessType = FCOERegisterAccessType.W, IsAutoReadEnabled = false, TCSType = typeof(byte[]) } },
        { "ServerConfigurationToken", new FCOCTHEyeRegisterInfo() { Address = 119, Size = 24, AccessType = FCOERegisterAccessType.W, IsAutoReadEnabled = false, TCSType = typeof(byte[]) } },
        { "ServerPermissionToken", new FCOCTHEyeRegisterInfo() { Address = 120, Size = 24, AccessType = FCOERegisterAccessType.W, IsAutoReadEnabled = false, TCSType = typeof(byte[]) } },
    };
}
