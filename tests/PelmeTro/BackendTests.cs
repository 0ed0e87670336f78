/*
 * Tests FCOCBackendService against the stub server provided by ServerFixture: API version and
 * device specifications, user profile and device ownership, device tokens and synchronization,
 * device data routes, and error paths. The service and authentication manager are shared Current
 * instances, so every test logs in first and logs out afterwards. Most calls return a pair of a
 * success flag and the decoded answer, and tests assert on both parts.
 */
using PelmeTro.APITypes;
using PelmeTro.Backend;
using PelmeTro.Exceptions;
using PelmeTro.Resources;
using Stubs.Server;

namespace Tests.PelmeTro
{
	/// <summary>
	/// Classes in the "Server" collection share one ServerFixture instance.
	/// </summary>
	[Collection("Server")]
	public class BackendTests : IAsyncLifetime
	{
		/// <summary>
		/// Device id used by every device route below.
		/// </summary>
		private const string DEVICE = "A1B2C3D4E5F6";
		private readonly ServerFixture m_oServer;
		private readonly FCOCBackendService m_oService = FCOCBackendService.Current;
		private readonly CancellationToken m_oCt = CancellationToken.None;

		public BackendTests(ServerFixture oServer)
		{
			m_oServer = oServer;
		}

		/// <summary>
		/// Login must succeed, or the test fails before its body runs.
		/// </summary>
		public async Task InitializeAsync() => Assert.True(await FCOCAuthenticationManager.Current.LogIn(m_oCt));

		public async Task DisposeAsync() => await FCOCAuthenticationManager.Current.LogOut();

		[Fact]
		public async Task ApiVersionAndDeviceSpecifications()
		{
			var (isRead, oInfo) = await m_oService.GetApiVersionAsync(m_oCt);
			Assert.True(isRead);
			Assert.Equal("0.1", oInfo.api_version);
			// The service keeps the version from its last answer in ApiVersion.
			Assert.Equal("0.1", m_oService.ApiVersion);

			var (isSpecs, oSpecs) = await m_oService.GetDeviceSpecs(m_oCt);
			Assert.True(isSpecs);
			// The stub returns exactly one specification.
			FCOCDeviceSpecifications oSpecification = Assert.Single(oSpecs.device_specifications);
			Assert.Equal(0.1, oSpecification.sensor_parameters.measure_conversion.temperature.factor_degree1);
			Assert.NotNull(FCOCUtils.EstimateTolerances(21, 45, oSpecification, DateTime.UtcNow));
		}

		[Fact]
		public async Task ProfileAndOwnership()
		{
			Assert.Equal("user@example.com", (await m_oService.GetUserInfoAsync(m_oCt)).Item2.email);
			// The put returns the updated profile, and the next get returns the same name.
			Assert.Equal("Ada", (await m_oService.PutUserProfileAsync(new FCOCPutUserInfo { first_name = "Ada" }, m_oCt)).Item2.first_name);
			Assert.Equal("Ada", (await m_oService.GetUserInfoAsync(m_oCt)).Item2.first_name);

			var (_, oFactoryCode) = await m_oService.GetDeviceOwnershipFactoryCodeAsync(DEVICE, m_oCt);
			Assert.Equal(DEVICE, oFactoryCode.device_id);
			// A wrong code is refused; the factory code issued for the device claims it, and the
			// owner then reads 1.
			Assert.False(await m_oService.PutClaimOwnershipAsync(DEVICE, new FCOCPutOwnDevice { code = "wrong" }, m_oCt));
			Assert.True(await m_oService.PutClaimOwnershipAsync(DEVICE, new FCOCPutOwnDevice { code = oFactoryCode.code }, m_oCt));
			Assert.Equal(1, (await m_oService.GetDeviceAsync(DEVICE, m_oCt)).Item2.owner);
			var (_, oPublic) = await m_oService.GetDevicePublicInfoAsync(DEVICE, m_oCt);
			Assert.True(oPublic.was_owned);
			// Once owned, public info shows it was owned and is no longer free.
			Assert.False(oPublic.is_free);

			Assert.True(await m_oService.PutReleaseOwnershipAsync(DEVICE, m_oCt));
			// After release, owner is null and the device is free again.
			Assert.Null((await m_oService.GetDeviceAsync(DEVICE, m_oCt)).Item2.owner);
			Assert.True((await m_oService.GetDevicePublicInfoAsync(DEVICE, m_oCt)).Item2.is_free);

			var (isIssued, oCode) = await m_oService.PostOwnershipCodeAsync(m_oCt);
			Assert.True(isIssued);
			Assert.True(await m_oService.PutClaimOwnershipAsync("0000000000AA", new FCOCPutOwnDevice { code = oCode.code }, m_oCt));
			// An issued code that claimed one device is refused for a second one.
			Assert.False(await m_oService.PutClaimOwnershipAsync("0000000000BB", new FCOCPutOwnDevice { code = oCode.code }, m_oCt));
		}

		[Fact]
		public async Task TokensSynchronizationAndDeviceData()
		{
			FCOCPutCode oCode = new() { code = "00112233" };
			List<(bool, FCOCGetDeviceToken)> oTokens =
			[
				await m_oService.PutComputeAccessTokenAsync(DEVICE, oCode, m_oCt),
				await m_oService.PutComputeConfigurationTokenAsync(DEVICE, oCode, m_oCt),
				await m_oService.PutComputeFactoryAccessTokenAsync(DEVICE, oCode, m_oCt),
				await m_oService.PutComputeFactoryConfigurationTokenAsync(DEVICE, oCode, m_oCt),
				await m_oService.PutComputeLockTokenAsync(DEVICE, oCode, m_oCt),
			];
			// Each of the five token routes succeeds with a 48-character token for the same
			// device.
			Assert.All(oTokens, t => Assert.True(t.Item1 && t.Item2.token.Length == 48 && t.Item2.device_id == DEVICE));
			// The same code must still yield five different tokens.
			Assert.Equal(5, oTokens.Select(t => t.Item2.token).Distinct().Count());
			var (isCodeToken, oServerCodeToken) = await m_oService.GetServerCodeTokenAsync(new FCOCPostServerCodeEncrypted { encrypted_code = "00", key_id = 1 }, DEVICE, m_oCt);
			Assert.True(isCodeToken && oServerCodeToken.device_id == DEVICE);

			// The device is not synchronized before a sync code is posted; line-level check after
			// it expects true.
			Assert.False((await m_oService.PutDeviceCheckSynchronization(DEVICE, 5, m_oCt)).Item2.is_synchronized);
			Assert.True((await m_oService.PostSyncNonceAsync(m_oCt)).Item2.nonce.Length > 0);
			var (isSynchronized, oSyncToken) = await m_oService.PostSyncCodeAsync(new FCOCPostSyncCode { device_id = DEVICE, key_id = 1, synchronization_code = "AB" }, m_oCt);
			Assert.True(isSynchronized && oSyncToken.synchronization_token.Length == 48);
			Assert.True((await m_oService.PutDeviceCheckSynchronization(DEVICE, 5, m_oCt)).Item2.is_synchronized);
			Assert.True((await m_oService.GetServerCodeAsync(m_oCt)).Item2.code.Length > 0);

			var (isUrl, oUrl) = await m_oService.GetFirmwareUpdateDownloadURLAsync("gateway-token", DEVICE, m_oCt);
			Assert.True(isUrl);
			// The download URL ends in the device's firmware file.
			Assert.EndsWith($"/firmware/{DEVICE}.bin", oUrl.download_url);
			Assert.True(await m_oService.PostEDeviceInfoAsync(new FCOCPostDeviceInfo { device_id = DEVICE, encrypted_data = "00" }, m_oCt));
			Assert.True(await m_oService.PutEncryptedDataAsync(new FCOCPutELog { device_id = DEVICE, encrypted_data = "00" }, m_oCt));
			Assert.True((await m_oService.PutDevicesAdvertisementsAsync(new FCOCPutDevicesAdvertisements { advertisements = ["0E07"] }, DEVICE, m_oCt)).Item1);
			Assert.True((await m_oService.PutFirmwareVersionAsync(new FCOCPutFirmwareVersion { firmware_version = "1.3" }, DEVICE, m_oCt)).Item1);
			Assert.Equal("Kitchen", (await m_oService.PutDeviceAsync(DEVICE, new FCOCPutDevice { name = "Kitchen" }, m_oCt)).Item2.name);
			Assert.Equal("Kitchen", (await m_oService.GetDeviceAsync(DEVICE, m_oCt)).Item2.name);
		}

		[Fact]
		public async Task ErrorPaths()
		{
			var (isFound, oAnswer) = await m_oService.GetDevicePublicInfoAsync("nope", m_oCt);
			Assert.False(isFound);
			// An unknown device gives false, with the answer still carrying status 404.
			Assert.Equal("404", oAnswer.status.code);

			// The stub refuses one request as too many; the call still returns true, and the
			// counter ends below zero, past that refusal.
			BackendRoutes.TooManyRequests = 1;
			Assert.True((await m_oService.GetApiVersionAsync(m_oCt)).Item1);
			Assert.Equal(-1, Math.Sign(BackendRoutes.TooManyRequests));

			// A proxy's HTML error page is no answer.
			BackendRoutes.BadGatewayPages = 1;
			// Such an answer yields false with a null answer, not an exception.
			Assert.Equal((false, null), await m_oService.GetApiVersionAsync(m_oCt));

			// While the server is offline the call also returns false and null.
			await m_oServer.Offline(async () => Assert.Equal((false, null), await m_oService.GetApiVersionAsync(m_oCt)));

			await FCOCAuthenticationManager.Current.LogOut();
			// Without a login, the user route throws before any request is made.
			await Assert.ThrowsAsync<FCOCNotAuthenticatedException>(() => m_oService.GetUserInfoAsync(m_oCt));
			// Without a user the server refuses the routes that need one.
			Assert.False((await m_oService.PutFirmwareVersionAsync(new FCOCPutFirmwareVersion { firmware_version = "1.3" }, DEVICE, m_oCt)).Item1);
		}
	}
}
