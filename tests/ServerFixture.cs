using Microsoft.AspNetCore.Builder;
using PelmeTro.Backend;
using Stubs.Host;
using Stubs.Server;

namespace Tests
{
	[CollectionDefinition("Server")]
	public class ServerCollection : ICollectionFixture<ServerFixture> { }

	/// <summary>
	/// One stand-in server for the run, set as the host app sets it: the sign-in manager and the backend service
	/// keep their settings for the whole process.
	/// </summary>
	public class ServerFixture : IAsyncLifetime
	{
		private WebApplication? m_oApp;

		public string BaseUrl { get; private set; } = "";
		public FCOCHostBrowser Browser { get; } = new();
		public FCOCMemorySecureStorage Storage { get; } = new();
		public FCOCHostConnectivity Connectivity { get; } = new("");

		public async Task InitializeAsync()
		{
			(m_oApp, BaseUrl) = await StubServer.StartAsync();
			Connectivity.ServerUrl = BaseUrl;
			FCOCAuthenticationManager.ApiOIDCAuthority = BaseUrl.TrimEnd('/');
			FCOCAuthenticationManager.ApiTokenIntrospectionEndpoint = BaseUrl + "connect/introspect";
			FCOCAuthenticationManager.ApiTokenRevokeEndpoint = BaseUrl + "connect/revocation";
			FCOCAuthenticationManager.ClientID = "theye-app";
			FCOCAuthenticationManager.OAuthTokenStorageKey = "oauth-tokens";
			FCOCAuthenticationManager.Connectivity = Connectivity;
			FCOCAuthenticationManager.SecureStorage = Storage;
			FCOCAuthenticationManager.AuthenticatorBrowser = Browser;
			FCOCBackendService.ApiUri = BaseUrl + "api/v0/";
			FCOCBackendService.Connectivity = Connectivity;
		}

		public async Task DisposeAsync()
		{
			await m_oApp!.StopAsync();
		}

		/// <summary>
		/// Runs oAction with the network gone.
		/// </summary>
		public async Task Offline(Func<Task> oAction)
		{
			Connectivity.ServerUrl = "http://127.0.0.1:1/";
			try
			{
				await oAction();
			}
			finally
			{
				Connectivity.ServerUrl = BaseUrl;
			}
		}
	}
}
