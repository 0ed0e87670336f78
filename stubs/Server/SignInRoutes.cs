// Stand-in for the sign-in service (an OpenID Connect provider), which is not rebuilt: one user, no password, just what
// the OIDC client and the login manager call. Discovery and key set, authorize (redirects at once to the redirect URI with
// a code and the state), token (authorization code with PKCE, refresh token), userinfo, introspection ("active" true only
// for a live token) and revocation, all on the server's own base address.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Stubs.Server
{
	public static class SignInRoutes
	{
		public const string USERID = "1";
		private static readonly RSA ms_oKey = RSA.Create(2048);
		private static readonly ConcurrentDictionary<string, (string szNonce, string szChallenge, string szClientId)> ms_oCodes = new();
		private static readonly ConcurrentDictionary<string, DateTime> ms_oAccessTokens = new();
		private static readonly ConcurrentDictionary<string, string> ms_oRefreshTokens = new();

		/// <summary>
		/// Lifetime of the access tokens issued from now on.
		/// </summary>
		public static TimeSpan AccessTokenLifetime { get; set; } = TimeSpan.FromHours(1);

		/// <summary>
		/// The user of a request's live bearer token, or null.
		/// </summary>
		public static string? UserOf(HttpRequest oRequest)
		{
			string szHeader = oRequest.Headers.Authorization.ToString();
			return szHeader.StartsWith("Bearer ") && IsLive(szHeader[7..]) ? USERID : null;
		}

		public static void Map(WebApplication oApp)
		{
			oApp.MapGet("/.well-known/openid-configuration", (HttpRequest oRequest) =>
			{
				string szIssuer = Issuer(oRequest);
				return Results.Json(new Dictionary<string, object>
				{
					["issuer"] = szIssuer,
					["authorization_endpoint"] = szIssuer + "/connect/authorize",
					["token_endpoint"] = szIssuer + "/connect/token",
					["userinfo_endpoint"] = szIssuer + "/connect/userinfo",
					["introspection_endpoint"] = szIssuer + "/connect/introspect",
					["revocation_endpoint"] = szIssuer + "/connect/revocation",
					["jwks_uri"] = szIssuer + "/.well-known/jwks",
					["response_types_supported"] = new[] { "code" },
					["subject_types_supported"] = new[] { "public" },
					["id_token_signing_alg_values_supported"] = new[] { "RS256" },
					["code_challenge_methods_supported"] = new[] { "S256" },
				});
			});
			oApp.MapGet("/.well-known/jwks", () =>
			{
				RSAParameters oPublic = ms_oKey.ExportParameters(false);
				return Results.Json(new { keys = new[] { new { kty = "RSA", use = "sig", alg = "RS256", kid = "stub", n = Base64Url(oPublic.Modulus!), e = Base64Url(oPublic.Exponent!) } } });
			});
			oApp.MapGet("/connect/authorize", (HttpRequest oRequest) =>
			{
				var oQuery = oRequest.Query;
				if (oQuery["response_type"] != "code" || string.IsNullOrEmpty(oQuery["code_challenge"]) || string.IsNullOrEmpty(oQuery["redirect_uri"]))
				{
					return Results.BadRequest(new { error = "invalid_request" });
				}
				string szCode = NewToken();
				ms_oCodes[szCode] = (oQuery["nonce"].ToString(), oQuery["code_challenge"].ToString(), oQuery["client_id"].ToString());
				// The code and state are added after a "?" as they stand. A redirect URI with its
				// own query therefore gets a second "?". OAuth 2.0, by contrast, has the provider
				// keep that query and add the new parameters to it.
				return Results.Redirect($"{oQuery["redirect_uri"]}?code={szCode}&state={Uri.EscapeDataString(oQuery["state"].ToString())}");
			});
			oApp.MapPost("/connect/token", async (HttpRequest oRequest) =>
			{
				IFormCollection oForm = await oRequest.ReadFormAsync();
				// The client_id and any redirect_uri sent here are not compared with those of the
				// authorization request, although OAuth 2.0 has a provider check them. Only the
				// code and the PKCE verifier decide the outcome.
				string? szClientId = oForm["client_id"];
				switch (oForm["grant_type"].ToString())
				{
					case "authorization_code":
						// The verifier is always hashed with SHA-256, and code_challenge_method is
						// never read. This differs from PKCE, where a request without a method
						// means plain.
						if (!ms_oCodes.TryRemove(oForm["code"].ToString(), out var oCode)
							|| Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(oForm["code_verifier"].ToString()))) != oCode.szChallenge)
						{
							return Results.BadRequest(new { error = "invalid_grant" });
						}
						return Results.Json(Tokens(Issuer(oRequest), oCode.szClientId, oCode.szNonce));
					case "refresh_token":
						if (!ms_oRefreshTokens.TryRemove(oForm["refresh_token"].ToString(), out _))
						{
							return Results.BadRequest(new { error = "invalid_grant" });
						}
						return Results.Json(Tokens(Issuer(oRequest), szClientId ?? "", null));
					default:
						return Results.BadRequest(new { error = "unsupported_grant_type" });
				}
			});
			oApp.MapGet("/connect/userinfo", (HttpRequest oRequest) =>
				UserOf(oRequest) is string szUser ? Results.Json(new { sub = szUser, email = "user@example.com" }) : Results.Unauthorized());
			oApp.MapPost("/connect/introspect", async (HttpRequest oRequest) =>
				IsLive((await oRequest.ReadFormAsync())["token"].ToString()) ? Results.Json(new { active = true, sub = USERID }) : Results.Json(new { active = false }));
			oApp.MapPost("/connect/revocation", async (HttpRequest oRequest) =>
			{
				string szToken = (await oRequest.ReadFormAsync())["token"].ToString();
				ms_oAccessTokens.TryRemove(szToken, out _);
				ms_oRefreshTokens.TryRemove(szToken, out _);
				return Results.Ok();
			});
		}

		private static bool IsLive(string szToken) =>
			(ms_oAccessTokens.TryGetValue(szToken, out DateTime oExpiry) && oExpiry > DateTime.UtcNow) || ms_oRefreshTokens.ContainsKey(szToken);

		private static Dictionary<string, object> Tokens(string szIssuer, string szClientId, string? szNonce)
		{
			string szAccessToken = NewToken(), szRefreshToken = NewToken();
			ms_oAccessTokens[szAccessToken] = DateTime.UtcNow + AccessTokenLifetime;
			ms_oRefreshTokens[szRefreshToken] = USERID;
			Dictionary<string, object> oTokens = new()
			{
				["access_token"] = szAccessToken,
				["refresh_token"] = szRefreshToken,
				["token_type"] = "Bearer",
				["expires_in"] = (int)AccessTokenLifetime.TotalSeconds,
			};
			if (szNonce != null) oTokens["id_token"] = IdToken(szIssuer, szClientId, szNonce);
			return oTokens;
		}

		private static string IdToken(string szIssuer, string szClientId, string szNonce)
		{
			long lNow = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			string szHeader = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { alg = "RS256", typ = "JWT", kid = "stub" }));
			string szPayload = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { iss = szIssuer, sub = USERID, aud = szClientId, nonce = szNonce, iat = lNow, nbf = lNow, exp = lNow + 3600 }));
			byte[] aucSignature = ms_oKey.SignData(Encoding.ASCII.GetBytes($"{szHeader}.{szPayload}"), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			return $"{szHeader}.{szPayload}.{Base64Url(aucSignature)}";
		}

		private static string Issuer(HttpRequest oRequest) => $"{oRequest.Scheme}://{oRequest.Host}";

		private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

		private static string Base64Url(byte[] aucData) => Convert.ToBase64String(aucData).TrimEnd('=').Replace('+', '-').Replace('/', '_');
	}
}
