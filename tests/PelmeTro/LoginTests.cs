/*
 * Exercises the shared authentication manager against the stub sign-in server: browser login,
 * reuse or refresh of stored tokens, silent login, the bearer header and logout, both online and
 * offline. The browser's invocation count shows whether a login needed the browser. The server's
 * introspection endpoint shows whether a token is still live. Each test starts and ends logged
 * out, and the static access-token lifetime and client ID are put back afterwards, since the
 * manager is one instance for every test.
 */
using PelmeTro.Backend;
using PelmeTro.Types;
using Stubs.Server;

namespace Tests.PelmeTro
{
	/// <summary>
	/// xUnit runs the tests of one collection one after another, so they never race on the shared
	/// manager or on the server state.
	/// </summary>
	[Collection("Server")]
	public class LoginTests : IAsyncLifetime
	{
		private readonly ServerFixture m_oServer;
		private readonly FCOCAuthenticationManager m_oManager = FCOCAuthenticationManager.Current;

		public LoginTests(ServerFixture oServer)
		{
			m_oServer = oServer;
		}

		public async Task InitializeAsync() => await m_oManager.LogOut();

		public async Task DisposeAsync()
		{
			SignInRoutes.AccessTokenLifetime = TimeSpan.FromHours(1);
			await m_oManager.LogOut();
		}

		private async Task<bool> IsLiveAtTheServer(string szToken)
		{
			using HttpClient oClient = new();
			HttpResponseMessage oAnswer = await oClient.PostAsync(m_oServer.BaseUrl + "connect/introspect", new FormUrlEncodedContent([new("token", szToken)]));
			// The answer is matched as text, so a token counts as live only when the JSON holds
			// exactly "active":true with no spaces.
			return (await oAnswer.Content.ReadAsStringAsync()).Contains("\"active\":true");
		}

		/// <summary>
		/// Throws through EnsureSuccessStatusCode if the server refuses the revocation.
		/// </summary>
		private async Task Revoke(string szToken)
		{
			using HttpClient oClient = new();
			(await oClient.PostAsync(m_oServer.BaseUrl + "connect/revocation", new FormUrlEncodedContent([new("token", szToken)]))).EnsureSuccessStatusCode();
		}

		[Fact]
		public async Task BrowserLoginStoresTheTokens()
		{
			int nBrowser = m_oServer.Browser.Invocations;
			List<bool> oChanges = [];
			m_oManager.AuthenticationStatusChanged += (_, e) => oChanges.Add(e.IsAuthenticated);

			Assert.True(await m_oManager.LogIn(CancellationToken.None));

			Assert.Equal(nBrowser + 1, m_oServer.Browser.Invocations);
			Assert.True(m_oManager.IsAuthenticated);
			// Exactly one status change, to authenticated.
			Assert.Equal([true], oChanges);
			// The token set is persisted under the "oauth-tokens" key, which later tests overwrite
			// to plant stale tokens.
			string szStored = await m_oServer.Storage.GetAsync("oauth-tokens", CancellationToken.None);
			Assert.Contains(m_oManager.Tokens!.AccessToken, szStored);
			Assert.True(await IsLiveAtTheServer(m_oManager.Tokens.AccessToken));
		}

		[Fact]
		public async Task StoredTokensAreReusedOrRefreshedWithoutTheBrowser()
		{
			Assert.True(await m_oManager.LogIn(CancellationToken.None));
			int nBrowser = m_oServer.Browser.Invocations;
			FCOCTokens oFirst = m_oManager.Tokens!;
			Assert.True(await m_oManager.LogIn(CancellationToken.None));
			// A still-valid token set is kept as the same object, with no browser and no refresh.
			Assert.Same(oFirst, m_oManager.Tokens);

			// A token revoked at the server is not reused: the browser signs in again.
			await Revoke(oFirst.AccessToken);
			Assert.True(await m_oManager.LogIn(CancellationToken.None));
			// One more browser sign-in than after the first login.
			Assert.Equal(nBrowser + 1, m_oServer.Browser.Invocations);
			Assert.True(await IsLiveAtTheServer(m_oManager.Tokens!.AccessToken));

			// An expired access token is refreshed.
			await m_oManager.LogOut();
			SignInRoutes.AccessTokenLifetime = TimeSpan.FromSeconds(1);
			Assert.True(await m_oManager.LogIn(CancellationToken.None));
			await Task.Delay(1100);
			nBrowser = m_oServer.Browser.Invocations;
			string szExpired = m_oManager.Tokens!.AccessToken;
			// The lifetime is restored before the refresh so that the new token does not expire
			// during the checks that follow.
			SignInRoutes.AccessTokenLifetime = TimeSpan.FromHours(1);
			Assert.True(await m_oManager.LogIn(CancellationToken.None));
			Assert.NotEqual(szExpired, m_oManager.Tokens!.AccessToken);
			Assert.True(await IsLiveAtTheServer(m_oManager.Tokens.AccessToken));
			// The refresh went through the server only; the browser count is unchanged.
			Assert.Equal(nBrowser, m_oServer.Browser.Invocations);

			// Silent, with nothing valid: no browser, and the storage is cleared.
			await m_oManager.LogOut();
			// An expired access token with a refresh token the server never issued.
			await m_oServer.Storage.SetAsync("oauth-tokens", "{\"AccessToken\":\"old\",\"RefreshToken\":\"old\",\"ExpirationTime\":\"2020-01-01T00:00:00Z\"}", CancellationToken.None);
			Assert.False(await m_oManager.LogIn(CancellationToken.None, isSilent: true));
			Assert.Equal(nBrowser, m_oServer.Browser.Invocations);
			// A failed silent login removes the stored tokens as well.
			Assert.Null(await m_oServer.Storage.GetAsync("oauth-tokens", CancellationToken.None));
			Assert.False(m_oManager.IsAuthenticated);
		}

		[Fact]
		public async Task HeaderCarriesTheLiveTokenOrNothing()
		{
			using FCOCHttpClientWrapper oClient = new();
			Assert.False(await m_oManager.SetHeaderTokenAsync(oClient, CancellationToken.None));
			// Even when the call returns false, the header is set, with the Bearer scheme and an
			// empty parameter.
			Assert.Equal("Bearer", oClient.DefaultRequestHeaders.Authorization!.Scheme);
			Assert.True(string.IsNullOrEmpty(oClient.DefaultRequestHeaders.Authorization.Parameter));

			SignInRoutes.AccessTokenLifetime = TimeSpan.FromSeconds(1);
			Assert.True(await m_oManager.LogIn(CancellationToken.None));
			await Task.Delay(1100);
			string szExpired = m_oManager.Tokens!.AccessToken;
			Assert.True(await m_oManager.SetHeaderTokenAsync(oClient, CancellationToken.None));
			// The expired token was refreshed, and the new token, not the old one, went into the
			// header.
			Assert.NotEqual(szExpired, oClient.DefaultRequestHeaders.Authorization.Parameter);
			Assert.Equal(m_oManager.Tokens!.AccessToken, oClient.DefaultRequestHeaders.Authorization.Parameter);

			// An expired token that cannot be refreshed is not sent.
			await m_oManager.LogOut();
			// Without a refresh token, the expiry cannot be recovered.
			await m_oServer.Storage.SetAsync("oauth-tokens", "{\"AccessToken\":\"old\",\"RefreshToken\":null,\"ExpirationTime\":\"2020-01-01T00:00:00Z\"}", CancellationToken.None);
			Assert.False(await m_oManager.SetHeaderTokenAsync(oClient, CancellationToken.None));
			Assert.True(string.IsNullOrEmpty(oClient.DefaultRequestHeaders.Authorization.Parameter));

			string? szClientId = FCOCAuthenticationManager.ClientID;
			// ClientID is static; the finally block restores it so that later tests can still log
			// in.
			FCOCAuthenticationManager.ClientID = null;
			try
			{
				Assert.False(await m_oManager.SetHeaderTokenAsync(oClient, CancellationToken.None));
				Assert.True(string.IsNullOrEmpty(oClient.DefaultRequestHeaders.Authorization.Parameter));
				await Assert.ThrowsAsync<NullReferenceException>(() => m_oManager.LogIn(CancellationToken.None));
			}
			finally
			{
				FCOCAuthenticationManager.ClientID = szClientId;
			}
		}

		[Fact]
		public async Task LogOutRevokesTheToken()
		{
			Assert.True(await m_oManager.LogIn(CancellationToken.None));
			string szToken = m_oManager.Tokens!.AccessToken;
			Assert.True(await m_oManager.LogOut());
			Assert.False(await IsLiveAtTheServer(szToken));
			Assert.Null(m_oManager.Tokens);
			Assert.False(m_oManager.IsAuthenticated);
		}

		[Fact]
		public async Task OfflineEverythingFailsAndOnlyLogOutClearsTheTokens()
		{
			Assert.True(await m_oManager.LogIn(CancellationToken.None));
			FCOCTokens oTokens = m_oManager.Tokens!;
			using FCOCHttpClientWrapper oClient = new();
			await m_oServer.Offline(async () =>
			{
				Assert.False(await m_oManager.SetHeaderTokenAsync(oClient, CancellationToken.None));
				Assert.False(await m_oManager.LogIn(CancellationToken.None));
				// The tokens may still be valid: they are kept for when the network is back.
				Assert.Same(oTokens, m_oManager.Tokens);
				Assert.NotNull(await m_oServer.Storage.GetAsync("oauth-tokens", CancellationToken.None));
			});
			Assert.True(await m_oManager.LogIn(CancellationToken.None, isSilent: true));
			// Back online, the kept tokens are reused as the same object.
			Assert.Same(oTokens, m_oManager.Tokens);

			// Offline, LogOut reports failure but still clears the tokens and the authenticated
			// state.
			await m_oServer.Offline(async () => Assert.False(await m_oManager.LogOut()));
			Assert.Null(m_oManager.Tokens);
			Assert.False(m_oManager.IsAuthenticated);
		}
	}
}
