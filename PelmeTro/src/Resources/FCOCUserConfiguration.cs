/*
 * Holds 27 boolean permission and visibility flags plus a configuration name, and converts them to
 * and from an 8-byte packed form. Flags come from one of three constructors: a uniform value, a
 * byte array read from a device, or a named preset chosen per type/model. The byte-array
 * constructor decodes the bits, then calls GetConfigName, which builds each named preset and
 * compares it with the decoded flags through Equals to recover a name. AsByteArray is the inverse
 * of that decoding, so packing and then decoding with a supported model gives back the same flags.
 */
using System;
using System.Linq;
using PelmeTro.Enums;

namespace PelmeTro.Resources
{
    /// <summary>
    /// Configuration of THEye for user
    /// </summary>
    public class FCOCUserConfiguration : IEquatable<FCOCUserConfiguration>
    {
        /// <summary>
        /// Indicate if device is set using admin API key
        /// </summary>
        public bool IsAdminAccess { get; set; }

        /// <summary>
        /// Indicate if calibration date can be modified (only in admin)
        /// </summary>
        public bool IsSensorCalibrationDate { get; set; }

        /// <summary>
        /// Indicate if device's permission parameters can be modified (only in admin)
        /// </summary>
        public bool IsPermissionFactoryMode { get; set; }

        /// <summary>
        /// Indicate if device's configuration parameters can be modified (only in admin)
        /// </summary>
        public bool IsConfigurationFactoryMode { get; set; }

        /// <summary>
        /// Indicate if temperature advertising value is shown
        /// </summary>
        public bool IsTempAdvVisible { get; set; }
        /// <summary>
        /// Indicate if humidity advertising value is shown
        /// </summary>
        public bool IsHumAdvVisible { get; set; }
        /// <summary>
        /// Indicate if battery advertising value is shown
        /// </summary>
        public bool IsBatAdvVisible { get; set; }
        /// <summary>
        /// Indicate if limits advertising value is shown
        /// </summary>
        public bool IsLimAdvVisible { get; set; }

        /// <summary>
        /// Indicate if temperature is shown
        /// </summary>
        public bool IsTempLiveVisible { get; set; }
        /// <summary>
        /// Indicate if humidity is shown
        /// </summary>
        public bool IsHumLiveVisible { get; set; }
        /// <summary>
        /// Indicate if battery is shown
        /// </summary>
        public bool IsBatLiveVisible { get; set; }
        /// <summary>
        /// Indicate if limits are shown
        /// </summary>
        public bool IsLimStateVisible { get; set; }

        /// <summary>
        /// Indicate if log interval is shown
        /// </summary>
        public bool IsLogIntervalUpdatable { get; set; }

        /// <summary>
        /// Indicate if log data can be fetched
        /// </summary>
        public bool IsLogFetchAuthorized { get; set; }

        /// <summary>
        /// Indicate if encrypted log data can be fetched
        /// </summary>
        public bool IsCryptedLogFetchAuthorized { get; set; }

        /// <summary>
        /// Indicate if low / high temperature limits are shown and updatable
        /// </summary>
        public bool IsTempLimUpdatable { get; set; }
        /// <summary>
        /// Indicate if low / high humidity limits are shown and updatable
        /// </summary>
        public bool IsHumLimUpdatable { get; set; }

        /// <summary>
        /// Indicate if low / high temperature limits have been raised
        /// </summary>
        public bool IsTempAlertClearable { get; set; }
        /// <summary>
        /// Indicate if low / high humidity limits have been raised
        /// </summary>
        public bool IsHumAlertClearable { get; set; }

        /// <summary>
        /// Indicate if firmware can be updated
        /// </summary>
        public bool IsFWUpgradeAuthorized { get; set; }
        /// <summary>
        /// Indicate if user parameteres can be saved
        /// </summary>
        public bool IsSaveUserParamsAuthorized { get; set; }
        /// <summary>
        /// Indicate if default parameters can be restored
        /// </summary>
        public bool IsRestoreUserParamsAuthorized { get; set; }
        /// <summary>
        /// Indicate if device name can be updated
        /// </summary>
        public bool IsDeviceNameUpdatable { get; set; }

        /// <summary>
        /// Indicate global auto-locking configuration flag
        /// </summary>
        public bool IsAutoGlobalLockOnDisconnection { get; set; }
        /// <summary>
        /// Indicate local auto-locking configuration flag
        /// </summary>
        public bool IsAutoLocalLockOnDisconnection { get; set; }

        /// <summary>
        /// Indicate if default configuration parameters can be saved
        /// </summary>
        public bool IsSaveConfigDefault { get; set; }
        /// <summary>
        /// Indicate if default configuration parameteres can be restored when device is locked
        /// </summary>
        public bool IsConfigDefaultOnDisconnection { get; set; }

        /// <summary>
        /// Indicate the configuration user rights name of THEye device
        /// </summary>
        public FCOEServerConfigs ConfigName { get; set; }

        /// <summary>
        /// Return THEye configuration status flags as 8 bits format
        /// </summary>
        public byte[] AsByteArray
        {
            // Packs the flags four per byte into bits 0 to 3, in declaration order, with the same
            // masks the byte-array constructor reads; bits 4 to 7 of every byte stay 0, byte 3
            // uses only bits 0 to 2, and byte 7 is always 0. Each Convert.ToByte gets an int from
            // 0 to 15, so it cannot overflow, and a new array is built on every call. Example: the
            // nFULLACCESS preset packs to {0, 15, 15, 7, 15, 15, 9, 0}, where 9 is bit 0 (global
            // auto-lock) plus bit 3 (restore defaults on disconnection).
            get
            {
                //Fill the array with user configurations
                byte[] aucArray = new byte[]
                {
                    Convert.ToByte(
                                (IsAdminAccess                  ?   0b00000001 : 0b00000000) |
                                (IsSensorCalibrationDate        ?   0b00000010 : 0b00000000) |
                                (IsPermissionFactoryMode        ?   0b00000100 : 0b00000000) |
                                (IsConfigurationFactoryMode     ?   0b00001000 : 0b00000000)
                                ),
                    Convert.ToByte(
                                (IsTempAdvVisible               ?   0b00000001 : 0b00000000) |
                                (IsHumAdvVisible                ?   0b00000010 : 0b00000000) |
                                (IsBatAdvVisible                ?   0b00000100 : 0b00000000) |
                                (IsLimAdvVisible                ?   0b00001000 : 0b00000000)
                                ),
                    Convert.ToByte(
                                (IsTempLiveVisible              ?   0b00000001 : 0b00000000) |
                                (IsHumLiveVisible               ?   0b00000010 : 0b00000000) |
                                (IsBatLiveVisible               ?   0b00000100 : 0b00000000) |
                                (IsLimStateVisible              ?   0b00001000 : 0b00000000)
                                ),
                    Convert.ToByte(
                                (IsLogIntervalUpdatable         ?   0b00000001 : 0b00000000) |
                                (IsLogFetchAuthorized           ?   0b00000010 : 0b00000000) |
                                (IsCryptedLogFetchAuthorized    ?   0b00000100 : 0b00000000)
                                ),
                    Convert.ToByte(
                                (IsTempLimUpdatable             ?   0b00000001 : 0b00000000) |
                                (IsHumLimUpdatable              ?   0b00000010 : 0b00000000) |
                                (IsTempAlertClearable           ?   0b00000100 : 0b00000000) |
                                (IsHumAlertClearable            ?   0b00001000 : 0b00000000)
                                ),
                    Convert.ToByte(
                                (IsFWUpgradeAuthorized          ?   0b00000001 : 0b00000000) |
                                (IsSaveUserParamsAuthorized     ?   0b00000010 : 0b00000000) |
                                (IsRestoreUserParamsAuthorized  ?   0b00000100 : 0b00000000) |
                                (IsDeviceNameUpdatable          ?   0b00001000 : 0b00000000)
                                ),
                    Convert.ToByte(
                                (IsAutoGlobalLockOnDisconnection    ?   0b00000001 : 0b00000000) |
                                (IsAutoLocalLockOnDisconnection     ?   0b00000010 : 0b00000000) |
                                (IsSaveConfigDefault                ?   0b00000100 : 0b00000000) |
                                (IsConfigDefaultOnDisconnection     ?   0b00001000 : 0b00000000)
                                ),
                     0b00000000
                };
                //Return THEye user configuration status flags as bytes array of 8 bits (8 bytes)
                return aucArray;
            }
        }


        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="isDefaultVal"> default permission value </param>
        public FCOCUserConfiguration(bool isDefaultVal = false)
        {
            // All 27 flags take the same value, so passing true grants every right including admin
            // access and the default false grants none; no type/model check is made here.
            IsAdminAccess = isDefaultVal;
            IsSensorCalibrationDate = isDefaultVal;
            IsPermissionFactoryMode = isDefaultVal;
            IsConfigurationFactoryMode = isDefaultVal;
            IsTempAdvVisible = isDefaultVal;
            IsHumAdvVisible = isDefaultVal;
            IsBatAdvVisible = isDefaultVal;
            IsLimAdvVisible = isDefaultVal;
            IsTempLiveVisible = isDefaultVal;
            IsHumLiveVisible = isDefaultVal;
            IsBatLiveVisible = isDefaultVal;
            IsLimStateVisible = isDefaultVal;
            IsLogIntervalUpdatable = isDefaultVal;
            IsLogFetchAuthorized = isDefaultVal;
            IsCryptedLogFetchAuthorized = isDefaultVal;
            IsTempLimUpdatable = isDefaultVal;
            IsHumLimUpdatable = isDefaultVal;
            IsTempAlertClearable = isDefaultVal;
            IsHumAlertClearable = isDefaultVal;
            IsFWUpgradeAuthorized = isDefaultVal;
            IsSaveUserParamsAuthorized = isDefaultVal;
            IsRestoreUserParamsAuthorized = isDefaultVal;
            IsDeviceNameUpdatable = isDefaultVal;
            IsAutoGlobalLockOnDisconnection = isDefaultVal;
            IsAutoLocalLockOnDisconnection = isDefaultVal;
            IsSaveConfigDefault = isDefaultVal;
            IsConfigDefaultOnDisconnection = isDefaultVal;
            // ConfigName is not derived from the flags in this constructor, so even an all-true or
            // all-false set stays nUNKNOWN until a caller sets it.
            ConfigName = FCOEServerConfigs.nUNKNOWN;
        }

        /// <summary>
        /// Constructor from status flags values read in a byte array
        /// </summary>
        /// <param name="aucUserConfig"> The byte array to build user configuration flags </param>
        public FCOCUserConfiguration(byte[] aucUserConfig, FCOETHEyeTypeModel eTypMod, string szFirmwareVersion = null)
        {
            // Assigned before the model test; on the supported path GetConfigName replaces it, and
            // on the other path the constructor throws, so no object escapes with only this value.
            ConfigName = FCOEServerConfigs.nUNKNOWN;
            // The pattern reads as (FCOC193STHT1 through FCOC193BTHT2, by enum value) or
            // SAU001KH30, because and binds tighter than or. For these models the array must hold
            // at least 7 bytes: a shorter one throws IndexOutOfRangeException at the first missing
            // index and a null one throws NullReferenceException. Byte 7 and bits 4 to 7 of each
            // byte are never read.
            if (eTypMod is >= FCOETHEyeTypeModel.FCOC193STHT1 and <= FCOETHEyeTypeModel.FCOC193BTHT2 or FCOETHEyeTypeModel.SAU001KH30)
            {
                // First byte set
                IsAdminAccess = Convert.ToBoolean(aucUserConfig[0] & 0b00000001);
                // Each flag is one bit: the masked int is non-zero only when that bit is set, and
                // Convert.ToBoolean maps non-zero to true. Example: byte 0 = 12 (0b00001100) gives
                // IsAdminAccess false, IsSensorCalibrationDate false, IsPermissionFactoryMode true
                // and IsConfigurationFactoryMode true.
                IsSensorCalibrationDate = Convert.ToBoolean(aucUserConfig[0] & 0b00000010);
                IsPermissionFactoryMode = Convert.ToBoolean(aucUserConfig[0] & 0b00000100);
                IsConfigurationFactoryMode = Convert.ToBoolean(aucUserConfig[0] & 0b00001000);
                // Second byte set
                IsTempAdvVisible = Convert.ToBoolean(aucUserConfig[1] & 0b00000001);
                IsHumAdvVisible = Convert.ToBoolean(aucUserConfig[1] & 0b00000010);
                IsBatAdvVisible = Convert.ToBoolean(aucUserConfig[1] & 0b00000100);
                IsLimAdvVisible = Convert.ToBoolean(aucUserConfig[1] & 0b00001000);
                // Third byte set
                IsTempLiveVisible = Convert.ToBoolean(aucUserConfig[2] & 0b00000001);
                IsHumLiveVisible = Convert.ToBoolean(aucUserConfig[2] & 0b00000010);
                IsBatLiveVisible = Convert.ToBoolean(aucUserConfig[2] & 0b00000100);
                IsLimStateVisible = Convert.ToBoolean(aucUserConfig[2] & 0b00001000);
                // Fourth byte set
                IsLogIntervalUpdatable = Convert.ToBoolean(aucUserConfig[3] & 0b00000001);
                IsLogFetchAuthorized = Convert.ToBoolean(aucUserConfig[3] & 0b00000010);
                // Only three flags come from byte 3; its bit 3 is read by nothing, matching
                // AsByteArray, which never sets it.
                IsCryptedLogFetchAuthorized = Convert.ToBoolean(aucUserConfig[3] & 0b00000100);
                // Fifth byte set
                IsTempLimUpdatable = Convert.ToBoolean(aucUserConfig[4] & 0b00000001);
                IsHumLimUpdatable = Convert.ToBoolean(aucUserConfig[4] & 0b00000010);
                IsTempAlertClearable = Convert.ToBoolean(aucUserConfig[4] & 0b00000100);
                // Byte 4 pairs limit updating (bits 0 and 1) with alert clearing (bits 2 and 3),
                // temperature before humidity in each pair.
                IsHumAlertClearable = Convert.ToBoolean(aucUserConfig[4] & 0b00001000);
                // Sixth byte set
                IsFWUpgradeAuthorized = Convert.ToBoolean(aucUserConfig[5] & 0b00000001);
                IsSaveUserParamsAuthorized = Convert.ToBoolean(aucUserConfig[5] & 0b00000010);
                IsRestoreUserParamsAuthorized = Convert.ToBoolean(aucUserConfig[5] & 0b00000100);
                // Byte 5 gathers firmware upgrade, saving and restoring user parameters and device
                // renaming; nLIMITEDACCESS, nLIVEONLY and nPROTECTED clear all four, so this byte
                // is 0 for them.
                IsDeviceNameUpdatable = Convert.ToBoolean(aucUserConfig[5] & 0b00001000);
                // Seventh byte set
                IsAutoGlobalLockOnDisconnection = Convert.ToBoolean(aucUserConfig[6] & 0b00000001);
                // Byte 6 holds the disconnection behaviours; every named preset except nFACTORY
                // packs it as 9, setting IsAutoGlobalLockOnDisconnection and
                // IsConfigDefaultOnDisconnection only.
                IsAutoLocalLockOnDisconnection = Convert.ToBoolean(aucUserConfig[6] & 0b00000010);
                IsSaveConfigDefault = Convert.ToBoolean(aucUserConfig[6] & 0b00000100);
                IsConfigDefaultOnDisconnection = Convert.ToBoolean(aucUserConfig[6] & 0b00001000);

                //Guess configuration name from configuration parameters
                ConfigName = GetConfigName(eTypMod, this);

                // Returning here skips the throw below; by now all 27 flags are decoded and
                // ConfigName holds a preset name or nUNKNOWN. Handing this to GetConfigName before
                // construction ends works because Equals reads only the flags, which are already
                // set.
                return;
            }

            //Unknown type/model passed: do not decode byte array flags
            throw new Exception($"{nameof(FCOCUserConfiguration)} exception: Unknown Type/Model.");
        }

        /// <summary>
        /// Constructor from a given configuration name and type/Model
        /// </summary>
        /// <param name="eConfig"> The configuration name </param>
        /// <param name="isAutoConfDefault"> The flag indicating if configuration parameters are restored when device is locked (only for nCUSTOM) </param>
        /// <param name="isAutoGlobaLock"> The flag indicating if device can be locked through configuration parameters (only for nCUSTOM) </param>
        public FCOCUserConfiguration(FCOEServerConfigs eConfig, FCOETHEyeTypeModel eTypMod, bool isAutoConfDefault = false, bool isAutoGlobaLock = false, string szFirmwareVersion = null)
        {
            // ConfigName keeps the requested name whatever happens below, even when no flag set
            // matches it: for a supported model with a name outside the five presets, for example
            // nUNKNOWN, no branch runs, every flag stays false and the two bool parameters go
            // unused.
            ConfigName = eConfig;
            // Same model test as the byte-array constructor; inside it eConfig picks one of five
            // fixed presets, and isAutoConfDefault and isAutoGlobaLock are not read.
            if (eTypMod is >= FCOETHEyeTypeModel.FCOC193STHT1 and <= FCOETHEyeTypeModel.FCOC193BTHT2 or FCOETHEyeTypeModel.SAU001KH30)
            {
                // nFACTORY is the only preset with IsPermissionFactoryMode and
                // IsConfigurationFactoryMode set; it packs to {12, 15, 15, 3, 15, 15, 0, 0}.
                if (eConfig == FCOEServerConfigs.nFACTORY)
                {
                    IsAdminAccess = false;
                    IsSensorCalibrationDate = false;
                    IsPermissionFactoryMode = true;
                    IsConfigurationFactoryMode = true;

                    IsTempAdvVisible = true;
                    IsHumAdvVisible = true;
                    IsBatAdvVisible = true;
                    IsLimAdvVisible = true;

                    IsTempLiveVisible = true;
                    IsHumLiveVisible = true;
                    IsBatLiveVisible = true;
                    IsLimStateVisible = true;

                    IsLogIntervalUpdatable = true;
                    IsLogFetchAuthorized = true;
                    // Encrypted log fetch is off only in nFACTORY; the four other presets set it,
                    // nPROTECTED included.
                    IsCryptedLogFetchAuthorized = false;

                    IsTempLimUpdatable = true;
                    IsHumLimUpdatable = true;
                    IsTempAlertClearable = true;
                    IsHumAlertClearable = true;

                    IsFWUpgradeAuthorized = true;
                    IsSaveUserParamsAuthorized = true;
                    IsRestoreUserParamsAuthorized = true;
                    IsDeviceNameUpdatable = true;

                    // All four disconnection flags are false here, whereas every other preset
                    // turns on global auto-lock and restore of defaults on disconnection.
                    IsAutoGlobalLockOnDisconnection = false;
                    IsAutoLocalLockOnDisconnection = false;
                    IsSaveConfigDefault = false;
                    IsConfigDefaultOnDisconnection = false;
                }
                else if (eConfig == FCOEServerConfigs.nFULLACCESS)
                {
                    // nFULLACCESS grants every user right but none of the four admin/factory
                    // flags, and turns on auto global lock and default restore on disconnection;
                    // it packs to {0, 15, 15, 7, 15, 15, 9, 0}.
                    IsAdminAccess = false;
                    IsSensorCalibrationDate = false;
                    IsPermissionFactoryMode = false;
                    IsConfigurationFactoryMode = false;

                    IsTempAdvVisible = true;
                    IsHumAdvVisible = true;
                    IsBatAdvVisible = true;
                    IsLimAdvVisible = true;

                    IsTempLiveVisible = true;
                    IsHumLiveVisible = true;
                    IsBatLiveVisible = true;
                    IsLimStateVisible = true;

                    IsLogIntervalUpdatable = true;
                    IsLogFetchAuthorized = true;
                    IsCryptedLogFetchAuthorized = true;

                    IsTempLimUpdatable = true;
                    IsHumLimUpdatable = true;
                    IsTempAlertClearable = true;
                    IsHumAlertClearable = true;

                    IsFWUpgradeAuthorized = true;
                    IsSaveUserParamsAuthorized = true;
                    IsRestoreUserParamsAuthorized = true;
                    IsDeviceNameUpdatable = true;

                    IsAutoGlobalLockOnDisconnection = true;
                    IsAutoLocalLockOnDisconnection = false;
                    IsSaveConfigDefault = false;
                    IsConfigDefaultOnDisconnection = true;
                }
                else if (eConfig == FCOEServerConfigs.nLIMITEDACCESS)
                {
                    // nLIMITEDACCESS differs from nFULLACCESS by clearing log interval updates,
                    // both limit updates, firmware upgrade, saving and restoring user parameters
                    // and device renaming, while keeping log fetch and alert clearing; it packs to
                    // {0, 15, 15, 6, 12, 0, 9, 0}.
                    IsAdminAccess = false;
                    IsSensorCalibrationDate = false;
                    IsPermissionFactoryMode = false;
                    IsConfigurationFactoryMode = false;

                    IsTempAdvVisible = true;
                    IsHumAdvVisible = true;
                    IsBatAdvVisible = true;
                    IsLimAdvVisible = true;

                    IsTempLiveVisible = true;
                    IsHumLiveVisible = true;
                    IsBatLiveVisible = true;
                    IsLimStateVisible = true;

                    IsLogIntervalUpdatable = false;
                    IsLogFetchAuthorized = true;
                    IsCryptedLogFetchAuthorized = true;

                    IsTempLimUpdatable = false;
                    IsHumLimUpdatable = false;
                    // Alert clearing stays allowed although limits cannot be changed; nLIVEONLY is
                    // the first preset that removes it.
                    IsTempAlertClearable = true;
                    IsHumAlertClearable = true;

                    IsFWUpgradeAuthorized = false;
                    IsSaveUserParamsAuthorized = false;
                    IsRestoreUserParamsAuthorized = false;
                    IsDeviceNameUpdatable = false;

                    IsAutoGlobalLockOnDisconnection = true;
                    IsAutoLocalLockOnDisconnection = false;
                    IsSaveConfigDefault = false;
                    IsConfigDefaultOnDisconnection = true;
                }
                else if (eConfig == FCOEServerConfigs.nLIVEONLY)
                {
                    // nLIVEONLY keeps every advertised and live value visible but also drops plain
                    // log fetch and alert clearing, leaving encrypted log fetch as the only log
                    // right; it packs to {0, 15, 15, 4, 0, 0, 9, 0}.
                    IsAdminAccess = false;
                    IsSensorCalibrationDate = false;
                    IsPermissionFactoryMode = false;
                    IsConfigurationFactoryMode = false;

                    IsTempAdvVisible = true;
                    IsHumAdvVisible = true;
                    IsBatAdvVisible = true;
                    IsLimAdvVisible = true;

                    IsTempLiveVisible = true;
                    IsHumLiveVisible = true;
                    IsBatLiveVisible = true;
                    IsLimStateVisible = true;

                    IsLogIntervalUpdatable = false;
                    IsLogFetchAuthorized = false;
                    IsCryptedLogFetchAuthorized = true;

                    IsTempLimUpdatable = false;
                    IsHumLimUpdatable = false;
                    IsTempAlertClearable = false;
                    IsHumAlertClearable = false;

                    IsFWUpgradeAuthorized = false;
                    IsSaveUserParamsAuthorized = false;
                    IsRestoreUserParamsAuthorized = false;
                    IsDeviceNameUpdatable = false;

                    IsAutoGlobalLockOnDisconnection = true;
                    IsAutoLocalLockOnDisconnection = false;
                    IsSaveConfigDefault = false;
                    IsConfigDefaultOnDisconnection = true;
                }
                else if (eConfig == FCOEServerConfigs.nPROTECTED)
                {
                    // nPROTECTED also hides every advertised and live value, leaving encrypted log
                    // fetch and the two disconnection behaviours as its only set flags: {0, 0, 0,
                    // 4, 0, 0, 9, 0}.
                    IsAdminAccess = false;
                    IsSensorCalibrationDate = false;
                    IsPermissionFactoryMode = false;
                    IsConfigurationFactoryMode = false;

                    IsTempAdvVisible = false;
                    IsHumAdvVisible = false;
                    IsBatAdvVisible = false;
                    IsLimAdvVisible = false;

                    IsTempLiveVisible = false;
                    IsHumLiveVisible = false;
                    IsBatLiveVisible = false;
                    IsLimStateVisible = false;

                    IsLogIntervalUpdatable = false;
                    IsLogFetchAuthorized = false;
                    IsCryptedLogFetchAuthorized = true;

                    IsTempLimUpdatable = false;
                    IsHumLimUpdatable = false;
                    IsTempAlertClearable = false;
                    IsHumAlertClearable = false;

                    IsFWUpgradeAuthorized = false;
                    IsSaveUserParamsAuthorized = false;
                    IsRestoreUserParamsAuthorized = false;
                    IsDeviceNameUpdatable = false;

                    IsAutoGlobalLockOnDisconnection = true;
                    IsAutoLocalLockOnDisconnection = false;
                    IsSaveConfigDefault = false;
                    IsConfigDefaultOnDisconnection = true;
                }
            }
            else
            {
                // For any model outside the supported set every right is false whatever eConfig
                // is; only IsAutoGlobalLockOnDisconnection and IsConfigDefaultOnDisconnection are
                // taken from the two optional bool parameters below.
                IsAdminAccess = false;
                IsSensorCalibrationDate = false;
                IsPermissionFactoryMode = false;
                IsConfigurationFactoryMode = false;

                IsTempAdvVisible = false;
                IsHumAdvVisible = false;
                IsBatAdvVisible = false;
                IsLimAdvVisible = false;

                IsTempLiveVisible = false;
                IsHumLiveVisible = false;
                IsBatLiveVisible = false;
                IsLimStateVisible = false;

                IsLogIntervalUpdatable = false;
                IsLogFetchAuthorized = false;
                IsCryptedLogFetchAuthorized = false;

                IsTempLimUpdatable = false;
                IsHumLimUpdatable = false;
                IsTempAlertClearable = false;
                IsHumAlertClearable = false;

                IsFWUpgradeAuthorized = false;
                IsSaveUserParamsAuthorized = false;
                IsRestoreUserParamsAuthorized = false;
                IsDeviceNameUpdatable = false;

                //Save configuration only in custom mode
                IsAutoGlobalLockOnDisconnection = isAutoGlobaLock;
                // Local auto-lock and saving defaults are false here as in every preset; only the
                // uniform-value constructor, the byte-array constructor or the public setters can
                // make them true.
                IsAutoLocalLockOnDisconnection = false;
                IsSaveConfigDefault = false;
                //Restore configuration only in custom mode
                IsConfigDefaultOnDisconnection = isAutoConfDefault;
            }
        }

        /// <summary>
        /// Guess configuration name from configuration parameters
        /// </summary>
        /// <param name="oUserConfigs"></param>
        /// <returns></returns>
        private static FCOEServerConfigs GetConfigName(FCOETHEyeTypeModel eTypMod, FCOCUserConfiguration oUserConfigs)
        {
            // Preset names are recovered only for FCOC193BTHT2; every other model, the other
            // supported ones included, gets nUNKNOWN even when its flags match a preset exactly.
            if (eTypMod == FCOETHEyeTypeModel.FCOC193BTHT2)
            {
                //Define all user configuration reference
                FCOCUserConfiguration oRefLiveOnlyConfig = new FCOCUserConfiguration(FCOEServerConfigs.nLIVEONLY, eTypMod);
                // Each reference comes from the named-preset constructor, which never calls
                // GetConfigName, so this does not recurse; five new objects are built on every
                // call.
                FCOCUserConfiguration oRefLimitedAccessConfig = new FCOCUserConfiguration(FCOEServerConfigs.nLIMITEDACCESS, eTypMod);
                FCOCUserConfiguration oRefProtectedConfig = new FCOCUserConfiguration(FCOEServerConfigs.nPROTECTED, eTypMod);
                FCOCUserConfiguration oRefFullAccessConfig = new FCOCUserConfiguration(FCOEServerConfigs.nFULLACCESS, eTypMod);
                FCOCUserConfiguration oRefFactoryConfig = new FCOCUserConfiguration(FCOEServerConfigs.nFACTORY, eTypMod);

                //Find if current user configuration if a standard configuration
                if (oUserConfigs.Equals(oRefLiveOnlyConfig))
                {
                    // Returning the reference's ConfigName is the same as returning the preset
                    // given to its constructor, since that constructor stores eConfig unchanged.
                    return oRefLiveOnlyConfig.ConfigName;
                }
                // The five presets differ from one another in at least one flag, so at most one
                // test can succeed and the order of these checks does not change the result.
                if (oUserConfigs.Equals(oRefLimitedAccessConfig))
                {
                    return oRefLimitedAccessConfig.ConfigName;
                }
                if (oUserConfigs.Equals(oRefProtectedConfig))
                {
                    return oRefProtectedConfig.ConfigName;
                }
                if (oUserConfigs.Equals(oRefFullAccessConfig))
                {
                    return oRefFullAccessConfig.ConfigName;
                }
                if (oUserConfigs.Equals(oRefFactoryConfig))
                {
                    return oRefFactoryConfig.ConfigName;
                }

                //Current configuration is not a standard one (so custom)
                return FCOEServerConfigs.nUNKNOWN;
            }
            // Reached for every model other than FCOC193BTHT2, without comparing any flag.
            return FCOEServerConfigs.nUNKNOWN;
        }

        /// <summary>
        /// Clone a user configuration parameter
        /// </summary>
        /// <returns>A new configuration parameters</returns>
        public object Clone()
        {
            // MemberwiseClone makes a shallow copy; since every property is a bool or an enum, the
            // clone shares no state with the original. The result is typed object, so callers must
            // cast it back.
            return MemberwiseClone();
        }

        /// <summary>
        /// Test if two user configuration parameteres share the same tags values (ignore config varaible)
        /// </summary>
        /// <param name="oOtherUserConfiguration"></param>
        /// <returns></returns>
        public bool Equals(FCOCUserConfiguration oOtherUserConfiguration)
        {
            // Compares the 27 flags one by one and ignores ConfigName, so a decoded set whose own
            // name is still nUNKNOWN matches a preset with the same flags. A null argument gives
            // false. This typed overload is the one GetConfigName calls.
            return oOtherUserConfiguration != null &&
            IsAdminAccess == oOtherUserConfiguration.IsAdminAccess &&
            IsSensorCalibrationDate == oOtherUserConfiguration.IsSensorCalibrationDate &&
            IsPermissionFactoryMode == oOtherUserConfiguration.IsPermissionFactoryMode &&
            IsConfigurationFactoryMode == oOtherUserConfiguration.IsConfigurationFactoryMode &&
            IsTempAdvVisible == oOtherUserConfiguration.IsTempAdvVisible &&
            IsHumAdvVisible == oOtherUserConfiguration.IsHumAdvVisible &&
            IsBatAdvVisible == oOtherUserConfiguration.IsBatAdvVisible &&
            IsLimAdvVisible == oOtherUserConfiguration.IsLimAdvVisible &&
            IsTempLiveVisible == oOtherUserConfiguration.IsTempLiveVisible &&
            IsHumLiveVisible == oOtherUserConfiguration.IsHumLiveVisible &&
            IsBatLiveVisible == oOtherUserConfiguration.IsBatLiveVisible &&
            IsLimStateVisible == oOtherUserConfiguration.IsLimStateVisible &&
            IsLogIntervalUpdatable == oOtherUserConfiguration.IsLogIntervalUpdatable &&
            IsLogFetchAuthorized == oOtherUserConfiguration.IsLogFetchAuthorized &&
            IsCryptedLogFetchAuthorized == oOtherUserConfiguration.IsCryptedLogFetchAuthorized &&
            IsTempLimUpdatable == oOtherUserConfiguration.IsTempLimUpdatable &&
            IsHumLimUpdatable == oOtherUserConfiguration.IsHumLimUpdatable &&
            IsTempAlertClearable == oOtherUserConfiguration.IsTempAlertClearable &&
            IsHumAlertClearable == oOtherUserConfiguration.IsHumAlertClearable &&
            IsFWUpgradeAuthorized == oOtherUserConfiguration.IsFWUpgradeAuthorized &&
            IsSaveUserParamsAuthorized == oOtherUserConfiguration.IsSaveUserParamsAuthorized &&
            IsRestoreUserParamsAuthorized == oOtherUserConfiguration.IsRestoreUserParamsAuthorized &&
            IsDeviceNameUpdatable == oOtherUserConfiguration.IsDeviceNameUpdatable &&
            IsAutoGlobalLockOnDisconnection == oOtherUserConfiguration.IsAutoGlobalLockOnDisconnection &&
            IsAutoLocalLockOnDisconnection == oOtherUserConfiguration.IsAutoLocalLockOnDisconnection &&
            IsSaveConfigDefault == oOtherUserConfiguration.IsSaveConfigDefault &&
            IsConfigDefaultOnDisconnection == oOtherUserConfiguration.IsConfigDefaultOnDisconnection;
        }
    }
}
