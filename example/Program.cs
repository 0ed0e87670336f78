// The host app's part, on the stand-ins: the stand-in server and sensor, the error log, a BLE scan and connection,
// the login and the backend, a log decoded and a firmware file read. One line per step; exit 1 at the first failing step.
using System.Reflection;
using CalsaLix.EventArguments;
using CalsaLix.Managers;
using CalsaLix.Tools;
using CalsaLix.Types;
using LanlaTo;
using PelmeTro.APITypes;
using PelmeTro.Backend;
using PelmeTro.Devices;
using PelmeTro.Devices.Logs;
using PelmeTro.Enums;
using PelmeTro.Enums.Logs;
using PelmeTro.Resources;
using PelmeTro.Types;
using Stubs.Devices;
using Stubs.Host;
using Stubs.Server;
using ZenmeRel;

// The same type model is given to the sensor, the advertisement type filter, the log versions and
// the firmware header, so all steps agree with each other.
const uint TYPEMODEL = (uint)FCOETHEyeTypeModel.FCOC193BTHT2;
// szStep is updated before each step so that the catch block names the step that threw.
string szStep = "start the stand-in server and sensor";
try
{
	// The base URL is joined to relative paths below with no added separator.
	var (oServer, szBaseUrl) = await StubServer.StartAsync();
	using FCOCSensorDevice oStandIn = new(0xA1B2C3D4E5F6, "Fridge", TYPEMODEL);
	// Writes the configuration register's bytes before anything connects, so the connect step
	// reads them back as UserConfiguration.
	oStandIn["UserConfig"] = new FCOCUserConfiguration(FCOEServerConfigs.nLIMITEDACCESS, FCOETHEyeTypeModel.FCOC193BTHT2).AsByteArray;
	Console.WriteLine($"Stand-in server on {szBaseUrl}, stand-in sensor in range.");

	szStep = "send the output through the error log";
	string szLogFolder = Directory.CreateTempSubdirectory("example-log-").FullName;
	FCOCErrLog oLog = new("Example", 1, "1.0.0", Assembly.GetExecutingAssembly(), szLogFolder, FCOEErrTypes.CONSOLE_AND_FILE);
	Console.WriteLine($"Error log: {oLog.LogFilePath}");

	szStep = "scan, connect and rename the sensor";
	FCOCBleAdvertisementType oAdvertisement = new(1, TYPEMODEL, typeof(CAdvertisement));
	// The adapter gets the FRAP peripheral's service definition and the same advertisement type
	// the scan asks for.
	FCOCBleManager oManager = new(new FCOCBleMobileAdapter([FCOCBleFRAPPeripheral.ServiceDef], [oAdvertisement]));
	TaskCompletionSource<FCOCBleDeviceEventArgs> oFound = new();
	// TrySetResult keeps the first matching advertisement and ignores later ones instead of
	// throwing.
	oManager.AdvertisementReceived += (_, e) => oFound.TrySetResult(e);
	// If no matching advertisement ever arrives, awaiting oFound.Task on the next line does not
	// finish.
	await oManager.ScanAsync(oAdvertisement, FCOCSensorDevice.COMPANYID, 1000);
	FCOCTHEyeDeviceBase oSensor = new(oManager, (await oFound.Task).BleDevice);
	// Check turns a false result into an exception, so the catch block reports this step.
	Check(await oSensor.ConnectAsync());
	// The null-forgiving operators rely on ConnectAsync having filled Versions, UserConfiguration
	// and LockStatus.
	Console.WriteLine($"Connected to {oSensor.Name}: versions {oSensor.Versions!.Versions:X8} ({oSensor.Versions.TypeModel}), ID {oSensor.HumanReadableID}, " +
		$"configuration {oSensor.UserConfiguration!.ConfigName}, lock status {oSensor.LockStatus!.Status}");
	var (isRenamed, szName) = await oSensor.SetDeviceName("Kitchen", new CancellationTokenSource(5000));
	Check(isRenamed);
	Console.WriteLine($"Renamed to {szName}");
	// The ID is read while the sensor is connected and kept for the backend calls made after
	// disconnecting.
	string szDeviceId = oSensor.LittleEndianID;
	Check(await oSensor.DisconnectAsync());
	Console.WriteLine("Disconnected");

	szStep = "log in, read the profile and the specifications, claim the sensor";
	FCOCHostConnectivity oConnectivity = new(szBaseUrl);
	// The authority drops the trailing slash, while the endpoints below append their paths to the
	// URL with the slash.
	FCOCAuthenticationManager.ApiOIDCAuthority = szBaseUrl.TrimEnd('/');
	FCOCAuthenticationManager.ApiTokenIntrospectionEndpoint = szBaseUrl + "connect/introspect";
	FCOCAuthenticationManager.ApiTokenRevokeEndpoint = szBaseUrl + "connect/revocation";
	FCOCAuthenticationManager.ClientID = "example";
	FCOCAuthenticationManager.OAuthTokenStorageKey = "tokens";
	FCOCAuthenticationManager.Connectivity = oConnectivity;
	FCOCAuthenticationManager.SecureStorage = new FCOCMemorySecureStorage();
	FCOCAuthenticationManager.AuthenticatorBrowser = new FCOCHostBrowser();
	FCOCBackendService.ApiUri = szBaseUrl + "api/v0/";
	FCOCBackendService.Connectivity = oConnectivity;
	// All the static settings above must be set before Current is used to log in.
	Check(await FCOCAuthenticationManager.Current.LogIn(CancellationToken.None));
	FCOCBackendService oBackend = FCOCBackendService.Current;
	Check((await oBackend.GetApiVersionAsync(CancellationToken.None)).Item1);
	var (isProfile, oProfile) = await oBackend.GetUserInfoAsync(CancellationToken.None);
	Check(isProfile);
	var (isSpecs, oSpecs) = await oBackend.GetDeviceSpecs(CancellationToken.None);
	Check(isSpecs);
	// Only the first specification is used; an empty array throws here and fails this step.
	FCOCDeviceSpecifications oSpecification = oSpecs.device_specifications[0];
	// The success flag is ignored; only the code goes into the claim request.
	var (_, oFactoryCode) = await oBackend.GetDeviceOwnershipFactoryCodeAsync(szDeviceId, CancellationToken.None);
	Check(await oBackend.PutClaimOwnershipAsync(szDeviceId, new FCOCPutOwnDevice { code = oFactoryCode.code }, CancellationToken.None));
	var (isPublic, oPublic) = await oBackend.GetDevicePublicInfoAsync(szDeviceId, CancellationToken.None);
	Check(isPublic);
	Console.WriteLine($"Logged in as {oProfile.email}; API {oBackend.ApiVersion}; device {szDeviceId} claimed: was owned {oPublic.was_owned}, free {oPublic.is_free}");

	szStep = "decode a log";
	// One flash page: the header (absolute reading 20 C / 50 %, 5 min period, start date), then one-byte relative readings.
	DateTime oStart = new(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);
	// The same 128 is passed to ExtractLog. The page is 0xFF-filled, the first 52 bytes are
	// zeroed, and the header and readings are laid over it.
	byte[] aucPage = Enumerable.Repeat((byte)0xFF, 128).ToArray();
	new byte[52].CopyTo(aucPage, 0);
	new byte[] { 0xD0, 50, 0, 0x58, 0x42, 0x1F }.CopyTo(aucPage, 0);
	// BitConverter writes in the machine's byte order. The 300 s period goes at offset 10 and the
	// start time, as Unix seconds cast to uint, at offset 14.
	BitConverter.GetBytes((ushort)300).CopyTo(aucPage, 10);
	BitConverter.GetBytes((uint)new DateTimeOffset(oStart).ToUnixTimeSeconds()).CopyTo(aucPage, 14);
	// The readings start at offset 52, just past the zeroed header area.
	new byte[] { 0x0F, 0x00, 0x08, 0x0F, 0x00, 0x2C, 0x08, 0x00, 0x0F, 0x00, 0x08 }.CopyTo(aucPage, 52);
	List<byte> oRaw = [.. aucPage];
	Dictionary<FCOELogTypes, FCOCTHEyeLimits> oLimits = new() { { FCOELogTypes.Temperature, new() { LimitUp = 25, LimitDown = 2 } }, { FCOELogTypes.Humidity, new() { LimitUp = 80, LimitDown = 20 } } };
	// The 300 repeats the header's period. The end date is 55 minutes after the start, which at
	// 300 s spacing spans 11 periods.
	FCOCTHEyeLogBundle oLogBundle = await new FCOCTHEyeTHLogReader().ExtractLog(new FCOCTHEyeVersions(0x0103, TYPEMODEL), oRaw, 300, oLimits, oSpecification, 128, oStart.AddMinutes(55));
	// PointsDateTime and each type's LogData are indexed together, so the loop needs their counts
	// to match.
	for (int i = 0; i < oLogBundle.PointsDateTime.Count; i++)
	{
		Console.WriteLine($"  {oLogBundle.PointsDateTime[i].PointDateTime:u}  {oLogBundle[FCOELogTypes.Temperature].LogData[i].Value,6:F2} C  {oLogBundle[FCOELogTypes.Humidity].LogData[i].Value,6:F2} %");
	}
	// Tolerances are computed for the last decoded point, with a date one year before now; the
	// null-forgiving operator assumes a result is returned.
	FCOCTHEyeTolerances oTolerances = FCOCUtils.EstimateTolerances(oLogBundle[FCOELogTypes.Temperature].LogData[^1].Value, oLogBundle[FCOELogTypes.Humidity].LogData[^1].Value, oSpecification, DateTime.UtcNow.AddYears(-1))!;
	Console.WriteLine($"Decoded {oLogBundle.PointsDateTime.Count} points; last point tolerances: T {oTolerances.TemperatureIncertitude:F2}/+{oTolerances.TemperatureTolerance:F2} C, " +
		$"H {oTolerances.HumidityIncertitude:F2}/+{oTolerances.HumidityTolerance:F2} %, dew point {oTolerances.DewPointUpperBound:F2}/+{oTolerances.DewPointLowerBound:F2}");

	szStep = "read a firmware file";
	// Header fields are written at offsets 0, 4, 14, 18 and 26 of a zeroed 256-byte buffer; the
	// type model at offset 14 is TYPEMODEL again.
	byte[] aucFirmware = new byte[256];
	BitConverter.GetBytes(36u).CopyTo(aucFirmware, 0);
	"TorsaNex32"u8.ToArray().CopyTo(aucFirmware, 4);
	BitConverter.GetBytes(TYPEMODEL).CopyTo(aucFirmware, 14);
	new byte[] { 4, 1, 0, 2, 0, 1, 0, 1 }.CopyTo(aucFirmware, 18);
	BitConverter.GetBytes(256u).CopyTo(aucFirmware, 26);
	// The null-forgiving operator assumes GetFileInfo parses the header from the stream.
	FCOCFirmwareStream oFirmware = FCOCFwUpgrader.GetFileInfo(new MemoryStream(aucFirmware))!;
	Console.WriteLine($"Firmware file: type {oFirmware.TypeModel.VersionUInt:X8}, firmware {oFirmware.FirmwareVersionLittle.Version} (from {oFirmware.FirmwareMinVersionLittle.Version}), " +
		$"hardware {oFirmware.HardwareMinVersionLittle.Version} to {oFirmware.HardwareVersionLittle.Version}");

	// The log is closed and the server stopped only on success; the catch block returns 1 without
	// them.
	oLog.Close();
	await oServer.StopAsync();
	Console.WriteLine("Every step succeeded.");
	return 0;
}
catch (Exception oException)
{
	// Names the failing step and the exception's message on standard error.
	Console.Error.WriteLine($"Step failed: {szStep}: {oException.Message}");
	return 1;
}

static void Check(bool isSuccess)
{
	// Makes a false result from any checked call end the run through the catch block.
	if (!isSuccess) throw new InvalidOperationException("the call returned false");
}

/// <summary>
/// The application's side of the sensor's manufacturer advertisement.
/// </summary>
internal class CAdvertisement(FCOCBleAdvertisementType oType, byte[] aucMessage, byte[] aucCompanyId) : FCOCBleAdvertisementAbstract(oType, aucMessage, aucCompanyId);
