/*
 * Keeps one shared OAuth/OpenID Connect session for the app. Static settings are assigned first,
 * then the lazily created single instance uses them to sign in, refresh, revoke and attach bearer
 * tokens to HTTP clients. Tokens live in memory in Tokens and, serialized as JSON, in the secure
 * storage under OAuthTokenStorageKey; SecurelyRemoveToken clears both together. Each public method
 * first runs CheckInit, which throws when a required setting is null and builds the OIDC client
 * wrapper once. Failures go through SetDisconnected, which logs, may clear the tokens and returns
 * false, and every change of IsAuthenticated raises AuthenticationStatusChanged.
 */
using PelmeTro.Interfaces;
using PelmeTro.Types;
using ZenmeRel.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PelmeTro.EventArguments;
using IdentityModel.Client;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Browser;
using IdentityModel.OidcClient.Results;

namespace PelmeTro.Backend;

/// <summary>
/// Singleton authentication manager for this application.
/// Manage tokens storage/retrieving and handles token request for HTTP calls to API.
/// Use IdentityModel package.
/// </summary>
public class FCOCAuthenticationManager
{
    /// <summary>
    /// Issuer address handed to the OIDC client as its Authority; CheckInit throws while it is
    /// null, and because the client is built only once, changing it after the first CheckInit has
    /// no effect on that client.
    /// </summary>
    public static string? ApiOIDCAuthority { get; set; } = null;

    /// <summary>
    /// Change the API token scheme URL if API Base URL change or if API code change.
    /// </summary>
    public static string? ApiTokenIntrospectionEndpoint { get; set; } = null;

    /// <summary>
    /// Client ID given by OIDC reference in API server.
    ///
    /// Note: In case of change, you need to verify the redirection scheme.
    /// </summary>
    public static string? ClientID { get; set; } = null;

    /// <summary>
    /// Revocation endpoint of the authentication server.
    /// Different depending on API code running.
    /// </summary>
    public static string? ApiTokenRevokeEndpoint { get; set; } = null;

    /// <summary>
    /// Key refering to the secure storage location for the OAuth Token.
    ///
    /// Note: should differ according to running API server.
    /// </summary>
    public static string? OAuthTokenStorageKey { get; set; } = null;

    /// <summary>
    /// Connectivity implementation for this app.
    /// </summary>
    public static FCOIConnectivity? Connectivity { get; set; } = null;

    /// <summary>
    /// Secure storage implementation for this app.
    /// </summary>
    public static FCOISecureStorage? SecureStorage { get; set; } = null;

    /// <summary>
    /// Browser given to the OIDC client for the interactive login; CheckInit requires it and it is
    /// captured only when the client is first built.
    /// </summary>
    public static IBrowser? AuthenticatorBrowser { get; set; } = null;

    // Do not change this.
    public static string DataScheme { get; set; } = "theye";

    /// <summary>
    /// When set, LogIn wraps these in a LoginRequest as front-channel extra parameters; when null,
    /// LoginAsync receives a null request.
    /// </summary>
    public static Parameters? ExtraParameters { get; set; } = null;

    /// <summary>
    /// Assigning the current value again does nothing; only a real change raises
    /// AuthenticationStatusChanged, so repeated clears by SecurelyRemoveToken notify once.
    /// </summary>
    public bool IsAuthenticated
    {
        get => m_isAuthenticated;
        set
        {
            if (value != m_isAuthenticated)
            {
                m_isAuthenticated = value;
                FCOCAuthenticationChangedEventArgs args = new() { IsAuthenticated = value };
                OnAuthenticationStatusChanged(args);
            }
        }
    }

    /// <summary>
    /// In-memory tokens; LogIn and SetHeaderTokenAsync use them before reading storage, and
    /// SecurelyRemoveToken resets them to null.
    /// </summary>
    public FCOCTokens? Tokens { get; private set; }

    /// <summary>
    /// Raised synchronously from the IsAuthenticated setter, on whichever thread changed the value.
    /// </summary>
    public event EventHandler<FCOCAuthenticationChangedEventArgs>? AuthenticationStatusChanged;

    /// <summary>
    /// Reading Current does not run CheckInit, so the static settings only need to be assigned
    /// before a public method is called, not before the instance exists.
    /// </summary>
    public static FCOCAuthenticationManager Current => ms_oLazy.Value;

    /// <summary>
    /// Private, so Current is the only way to obtain an instance.
    /// </summary>
    private FCOCAuthenticationManager()
    {
    }

    /// <summary>
    /// Tries in order: the in-memory token, the stored token, a refresh, and finally the browser
    /// login unless isSilent is set. Every failure path but a missing web access clears the stored
    /// tokens.
    /// </summary>
    public async Task<bool> LogIn(CancellationToken oCt, bool isSilent = false)
    {
        // Throws NullReferenceException here if any required static setting is missing, before any
        // network call is made.
        CheckInit();

        if (Connectivity is null)
        {
            throw new NullReferenceException("No Connectivity knowledge due to null Connectivity object.");
        }

        // The connectivity check is given 10000, the same value passed in every method here; when
        // it fails, the local tokens are kept, since they may still be valid.
        if (!await Connectivity.CheckForInternetConnectionAsync(oCt, 10000))
        {
            return SetDisconnected($"{GetType().Name} - {nameof(LogIn)}: Web access " +
                                    $"unavailable.", isError: false, isTokenRemoved: false);
        }

        // Storage is read only when nothing is held in memory; a failed read leaves oTokens null
        // and the flow drops straight to the silent or browser step.
        FCOCTokens? oTokens = Tokens;

        if (oTokens is null)
        {
            (_, oTokens) = await SecurelyGetToken(oCt);
        }

        if (oTokens is not null)
        {
            // An access token that introspection reports as active ends the flow; tokens that came
            // from storage are cached in Tokens here without being written back.
            if (await CheckTokenValidity(oTokens.AccessToken, isRefreshToken: false, oCt))
            {
                Console.WriteLine($"{GetType().Name} - LogIn: Stored token still valid.");

                Tokens = oTokens;
                IsAuthenticated = true;

                return true;
            }

            // A refresh is tried only once the stored expiry has passed; an access token rejected
            // by introspection but not yet expired skips the refresh and goes to the login step.
            if (oTokens.ExpirationTime < DateTime.UtcNow)
            {
                if (oTokens.RefreshToken is not null)
                {
                    // The refresh token is introspected first; an inactive one leads to the login
                    // step without calling the token endpoint.
                    if (await CheckTokenValidity(oTokens.RefreshToken, isRefreshToken: true, oCt))
                    {
                        bool isSuccess;
                        (isSuccess, oTokens) = await RefreshTokenAsync(oTokens, oCt);

                        // On failure oTokens is null, and RefreshTokenAsync has already cleared
                        // memory and storage unless the server answered invalid_grant.
                        if (isSuccess)
                        {
                            Console.WriteLine($"{GetType().Name} - LogIn: Stored token refreshed.");

                            Tokens = oTokens;
                            IsAuthenticated = true;

                            return true;
                        }
                    }
                }
            }
        }

        // A silent attempt stops before any browser interaction and clears the tokens from memory
        // and storage, so a later call will not find them again.
        if (isSilent)
        {
            return SetDisconnected($"{GetType().Name} - LogIn: Silent login failed.", isError: false);
        }

        LoginResult oResult;

        try
        {
            LoginRequest? oLoginRequest = null;

            if (ExtraParameters is not null)
            {
                oLoginRequest = new LoginRequest
                {
                    FrontChannelExtraParameters = ExtraParameters
                };
            }

            // CheckInit at the top of this method built m_oOidcClient, which the null-forgiving
            // operator relies on.
            oResult = await m_oOidcClient!.LoginAsync(oLoginRequest, oCt);
        }
        catch (Exception oEx)
        {
            // Any exception from the login call is logged as an error and clears the tokens
            // instead of propagating.
            return SetDisconnected($"{GetType().Name} - {nameof(LogIn)} exception: {oEx.Message}", isError: true);
        }

        // A result without an access token is treated as a failure, just like an error result.
        if (oResult.IsError || string.IsNullOrEmpty(oResult.AccessToken ?? string.Empty))
        {
            return SetDisconnected($"{GetType().Name} - {nameof(LogIn)}: Login returned an error or " +
                                    $"an empty access token.", isError: true);
        }

        // The expiry is kept in UTC so later calls can compare it directly with DateTime.UtcNow.
        oTokens = new FCOCTokens(oResult.AccessToken, oResult.RefreshToken,
                                 oResult.AccessTokenExpiration.UtcDateTime);

        // Storage is written before Tokens and IsAuthenticated are set, so a storage failure
        // leaves the manager signed out instead of holding tokens it could not persist.
        if (!await SecurelyStoreToken(oTokens, oCt))
        {
            return SetDisconnected($"{GetType().Name} - {nameof(LogIn)}: Failed to securely " +
                                    $"store the token.", isError: true);
        }

        Tokens = oTokens;
        IsAuthenticated = true;

        return true;
    }

    /// <summary>
    /// Returns false when web access is unavailable; otherwise it calls RevokeTokenAsync and
    /// returns true whatever that call returns, since its result is not used.
    /// </summary>
    public async Task<bool> LogOut(CancellationToken oCt = default)
    {
        CheckInit();

        if (Connectivity is null)
        {
            throw new NullReferenceException("No Connectivity knowledge due to null Connectivity object.");
        }

        // Unlike LogIn, an offline logout clears the tokens locally, because isTokenRemoved keeps
        // its default of true.
        if (!await Connectivity.CheckForInternetConnectionAsync(oCt, 10000))
        {
            return SetDisconnected($"{GetType().Name} - {nameof(LogOut)}: Web access " +
                                    $"unavailable.", isError: false);
        }

        // RevokeTokenAsync checks connectivity again and, on every path that returns, finishes by
        // clearing the local tokens.
        await RevokeTokenAsync(oCt);

        return true;
    }

    /// <summary>
    /// Sets oHttpClient's default Authorization header to Bearer with the access token and returns
    /// true, or to an empty bearer value and returns false; it never opens the browser and trusts
    /// the stored expiry of an unexpired access token without introspecting it.
    /// </summary>
    public virtual async Task<bool> SetHeaderTokenAsync(FCOIHttpClientWrapper oHttpClient, CancellationToken oCt)
    {
        // A missing setting is not thrown to the caller here: the header is blanked and the tokens
        // dropped, and SecurelyRemoveToken swallows the exception even when SecureStorage itself
        // is the missing setting.
        try
        {
            CheckInit();
        }
        catch (NullReferenceException)
        {
            oHttpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "");
            SecurelyRemoveToken();

            return false;
        }

        if (Connectivity is null)
        {
            throw new NullReferenceException("No Connectivity knowledge due to null Connectivity object.");
        }

        // Offline, the current header and tokens are left untouched so they remain usable once the
        // connection returns.
        if (!await Connectivity.CheckForInternetConnectionAsync(oCt, 10000))
        {
            return SetDisconnected($"{GetType().Name} - {nameof(SetHeaderTokenAsync)}: Web access " +
                                    $"unavailable.", isError: false, isTokenRemoved: false);
        }

        FCOCTokens? oTokens = Tokens;

        if (oTokens is null)
        {
            (_, oTokens) = await SecurelyGetToken(oCt);
        }

        // Only an expired token is refreshed here; an unexpired one is used as it is.
        if (oTokens is not null && oTokens.ExpirationTime < DateTime.UtcNow)
        {
            if (oTokens.RefreshToken is not null)
            {
                if (await CheckTokenValidity(oTokens.RefreshToken, isRefreshToken: true, oCt))
                {
                    bool isSuccess;
                    (isSuccess, oTokens) = await RefreshTokenAsync(oTokens, oCt);

                    // When the refresh fails, oTokens is null and the block below clears both the
                    // header and storage, as it does for any access token still expired.
                    if (isSuccess)
                    {
                        Console.WriteLine($"{GetType().Name} - LogIn: Stored token refreshed.");

                        Tokens = oTokens;
                        IsAuthenticated = true;
                    }
                }
            }
        }

        // This also catches an expired token whose refresh token was missing or inactive, since
        // oTokens still holds the stale tokens in that case.
        if (oTokens is null || string.IsNullOrEmpty(oTokens.AccessToken) || oTokens.ExpirationTime < DateTime.UtcNow)
        {
            oHttpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "");
            SecurelyRemoveToken();

            return false;
        }

        // Tokens read from storage in this method and still unexpired are not copied into Tokens,
        // so each call reads storage again until LogIn or a refresh sets it.
        oHttpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", oTokens.AccessToken);

        return true;
    }

    #region Private Methods

    /// <summary>
    /// Sends an OAuth token introspection request; the token is valid when a 2xx answer says it is
    /// active.
    /// </summary>
    private static async Task<bool> CheckTokenValidity(string szToken, bool isRefreshToken, CancellationToken oCt)
    {
        using HttpClient oClient = new();

        // Form fields of the introspection request; the hint added below tells the server that a
        // refresh token is being checked.
        List<KeyValuePair<string, string>> oBody = [
            new("token", szToken),
            new("client_id", ClientID!)
        ];

        if (isRefreshToken)
        {
            oBody.Add(new KeyValuePair<string, string>("token_type_hint", "refresh_token"));
        }

        using FormUrlEncodedContent oContent = new(oBody);

        // Basic credentials are the client ID, a colon and an empty secret, Base64-encoded; for
        // example, client ID abc gives the bytes of "abc:" and the value YWJjOg==.
        oClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                                                          "Basic",
                                                          Convert.ToBase64String(
                                                              Encoding.ASCII.GetBytes(ClientID! + ":")));

        using HttpResponseMessage
            oResponse = await oClient.PostAsync(ApiTokenIntrospectionEndpoint!, oContent, oCt);

        // A non-2xx reply counts as invalid without reading the body, and a missing active field
        // gives false; JObject.Parse throws on a body that is not a JSON object, and that
        // exception, like any HTTP failure, reaches the caller because nothing here or in the
        // callers catches it.
        return oResponse.IsSuccessStatusCode
               && JObject.Parse(await oResponse.Content.ReadAsStringAsync(oCt))["active"]?.Value<bool>() == true;
    }

    /// <summary>
    /// Throws NullReferenceException naming the first missing setting it checks; ExtraParameters
    /// and DataScheme are not checked.
    /// </summary>
    private void CheckInit()
    {
        if (OAuthTokenStorageKey is null)
        {
            throw new NullReferenceException($"{nameof(FCOCAuthenticationManager)} " +
                                             $"OAuthToken parameter must be set before using lazy load.");
        }

        if (ApiOIDCAuthority is null)
        {
            throw new NullReferenceException($"{nameof(FCOCAuthenticationManager)} " +
                                             $"{nameof(ApiOIDCAuthority)} parameter must be set before using lazy load.");
        }

        if (ClientID is null)
        {
            throw new NullReferenceException($"{nameof(FCOCAuthenticationManager)} " +
                                             $"{nameof(ClientID)} parameter must be set before using lazy load.");
        }

        if (SecureStorage is null)
        {
            throw new NullReferenceException($"{nameof(FCOCAuthenticationManager)} " +
                                             $"{nameof(SecureStorage)} parameter must be set before using lazy load.");
        }

        if (OAuthTokenStorageKey is null)
        {
            throw new
                NullReferenceException($"{nameof(FCOCAuthenticationManager)} OAuthToken " +
                                       $"parameter must be set before using lazy load.");
        }

        if (ApiTokenIntrospectionEndpoint is null)
        {
            throw new NullReferenceException($"{nameof(FCOCAuthenticationManager)} " +
                                             $"{nameof(ApiTokenIntrospectionEndpoint)} parameter must be set before using lazy load.");
        }

        if (ApiTokenRevokeEndpoint is null)
        {
            throw new NullReferenceException($"{nameof(FCOCAuthenticationManager)} " +
                                             $"{nameof(ApiTokenRevokeEndpoint)} parameter must be set before using lazy load.");
        }

        if (AuthenticatorBrowser is null)
        {
            throw new NullReferenceException($"{nameof(FCOCAuthenticationManager)} " +
                                             $"{nameof(AuthenticatorBrowser)} parameter must be set before using lazy load.");
        }

        if (Connectivity is null)
        {
            throw new NullReferenceException($"{nameof(FCOCAuthenticationManager)} " +
                                             $"{nameof(Connectivity)} parameter must be set before using lazy load.");
        }

        // ??= keeps the first wrapper built, with the fixed scope and a redirect URI on
        // DataScheme; later calls reuse it even if the settings have since changed.
        m_oOidcClient ??= new FCOCOidcClientWrapper(new OidcClientOptions
        {
            Authority = ApiOIDCAuthority!,
            ClientId = ClientID!,
            Scope = "openid read write",
            RedirectUri = $"{DataScheme}://callback",
            Browser = AuthenticatorBrowser
        });
    }

    /// <summary>
    /// Exchanges the refresh token through the OIDC client and persists the new tokens, returning
    /// (true, tokens) only after the store succeeds; both callers make sure RefreshToken is
    /// non-null before calling.
    /// </summary>
    private async Task<(bool, FCOCTokens?)> RefreshTokenAsync(FCOCTokens oTokens,
                                                              CancellationToken oCt)
    {
        RefreshTokenResult oResult;

        try
        {
            oResult = await m_oOidcClient!.RefreshTokenAsync(oTokens.RefreshToken!, null, null, oCt);
        }
        catch (Exception oEx)
        {
            return (SetDisconnected($"{GetType().Name} - {nameof(RefreshTokenAsync)} exception: {oEx.Message}",
                                    isError: true),
                    null);
        }

        if (oResult.IsError || string.IsNullOrEmpty(oResult.AccessToken ?? string.Empty))
        {
            // invalid_grant returns without SetDisconnected, so the tokens are neither cleared nor
            // logged as an error; the other errors below clear them.
            if (oResult.Error == "invalid_grant")
            {
                Console.WriteLine($"{GetType().Name} - RefreshTokenAsync: Refresh token was not granted");

                return (false, null);
            }

            return (SetDisconnected($"{GetType().Name} - {nameof(RefreshTokenAsync)}: Refresh token return " +
                                    $"error.", isError: false), null);
        }

        // The refresh token saved is the one in this result, not the previous one.
        oTokens = new FCOCTokens(oResult.AccessToken, oResult.RefreshToken, oResult.AccessTokenExpiration.UtcDateTime);

        if (!await SecurelyStoreToken(oTokens, oCt))
        {
            return
                (SetDisconnected($"{GetType().Name} - {nameof(RefreshTokenAsync)}: Failed to securely " +
                                 $"store the token.", isError: true), null);
        }

        return (true, oTokens);
    }

    /// <summary>
    /// Revokes the stored access token at ApiTokenRevokeEndpoint and clears the local tokens; every
    /// path that returns goes through SetDisconnected, so the result is false even after a
    /// successful revocation.
    /// </summary>
    private async Task<bool> RevokeTokenAsync(CancellationToken oCt)
    {
        if (Connectivity is null)
        {
            throw new NullReferenceException("No Connectivity knowledge due to null Connectivity object.");
        }

        if (!await Connectivity.CheckForInternetConnectionAsync(oCt, 10000))
        {
            return SetDisconnected($"{GetType().Name} - {nameof(RevokeTokenAsync)}: Web access " +
                                    $"unavailable.", isError: false);
        }

        (bool isSuccess, FCOCTokens? oTokens) = await SecurelyGetToken(oCt);

        // The token to revoke is read from storage, not from Tokens; when nothing is stored, no
        // request is sent and the local tokens are still cleared.
        if (!isSuccess)
        {
            return SetDisconnected($"{GetType().Name} - {nameof(RevokeTokenAsync)}: Failed to fetch the " +
                                    $"access token from SecureStorage.", isError: false);
        }

        HttpClient? oHttpClient = null;

        try
        {
            oHttpClient = new HttpClient();

            // Only the access token is revoked, and no client secret is set on the request.
            TokenRevocationResponse oRevocationResult = await oHttpClient.RevokeTokenAsync(
                                                            new TokenRevocationRequest
                                                            {
                                                                Address = ApiTokenRevokeEndpoint!,
                                                                ClientId = ClientID!,
                                                                Token = oTokens!.AccessToken
                                                            },
                                                            oCt);

            // The client is disposed on both the success path and the exception path before any
            // return.
            oHttpClient?.Dispose();

            if (oRevocationResult.IsError)
            {
                return SetDisconnected($"{GetType().Name} - {nameof(RevokeTokenAsync)}: Token revocation " +
                                        $"return an error.", isError: true);
            }
        }
        catch (Exception oEx)
        {
            oHttpClient?.Dispose();

            return SetDisconnected($"{GetType().Name} - {nameof(RevokeTokenAsync)}: Failed to revoke the " +
                                    $"access token. Exception {oEx.Message}", isError: true);
        }

        // Reached only after a successful revocation; the message is logged as information and the
        // result is still false.
        return SetDisconnected($"{GetType().Name} - {nameof(RevokeTokenAsync)}: " +
                                $"Token revoked and locally removed.", isError: false);
    }

    /// <summary>
    /// Serializes the tokens to JSON and writes them under OAuthTokenStorageKey; any exception
    /// becomes a logged false, so callers can disconnect.
    /// </summary>
    private async Task<bool> SecurelyStoreToken(FCOCTokens oTokens, CancellationToken oCt)
    {
        try
        {
            string szJsonOTokens = JsonConvert.SerializeObject(oTokens);

            await SecureStorage!.SetAsync(OAuthTokenStorageKey!, szJsonOTokens, oCt);
        }
        catch (Exception)
        {
            Console.Error.WriteLine($"{GetType().Name} - {nameof(SecurelyStoreToken)}: Failed to securely store " +
                                    $"the token.");

            return false;
        }

        return true;
    }

    /// <summary>
    /// A missing entry, a stored JSON null and any read or parse exception all give (false, null),
    /// so callers only need to test the tuple.
    /// </summary>
    private async Task<(bool, FCOCTokens?)> SecurelyGetToken(CancellationToken oCt)
    {
        try
        {
            string? szJsonOTokens = await SecureStorage!.GetAsync(OAuthTokenStorageKey!, oCt);

            if (szJsonOTokens is null)
            {
                return (false, null);
            }

            FCOCTokens? oTokens = JsonConvert.DeserializeObject<FCOCTokens>(szJsonOTokens);

            if (oTokens is null)
            {
                return (false, null);
            }

            return (true, oTokens);
        }
        catch (Exception)
        {
            Console.Error.WriteLine($"{GetType().Name} - {nameof(SecurelyGetToken)}: Failed to securely read " +
                                    $"the token.");
        }

        return (false, null);
    }

    /// <summary>
    /// Memory is cleared before storage, so Tokens and IsAuthenticated are reset and
    /// AuthenticationStatusChanged can fire even when removing the stored entry throws and false is
    /// returned.
    /// </summary>
    private bool SecurelyRemoveToken()
    {
        Tokens = null;
        IsAuthenticated = false;

        try
        {
            SecureStorage!.Remove(OAuthTokenStorageKey!);
        }
        catch (Exception)
        {
            return false;
        }

        return true;
    }
    
    /// <summary>
    /// Always returns false, so callers can write "return SetDisconnected(...)" both to log the
    /// reason and to report failure; isError only selects the output stream, and isTokenRemoved
    /// whether the tokens are cleared.
    /// </summary>
    private bool SetDisconnected(string szReason, bool isError = true, bool isTokenRemoved = true)
    {
        if (isError)
        {
            Console.Error.WriteLine(szReason);
        }
        else
        {
            Console.WriteLine(szReason);
        }

        if (isTokenRemoved)
        {
            SecurelyRemoveToken();
        }

        return false;
    }
    
    /// <summary>
    /// Raises AuthenticationStatusChanged with this instance as the sender; nothing happens when
    /// there are no subscribers.
    /// </summary>
    protected virtual void OnAuthenticationStatusChanged(FCOCAuthenticationChangedEventArgs
                                                             oAuthenticationChangedEventArgs)
    {
        AuthenticationStatusChanged?.Invoke(this, oAuthenticationChangedEventArgs);
    }
    
    #endregion

    /// <summary>
    /// Backing Lazy for Current; its factory runs once, on first access, and the default Lazy mode
    /// lets only one thread create the instance.
    /// </summary>
    private static readonly Lazy<FCOCAuthenticationManager> ms_oLazy = new(() => new FCOCAuthenticationManager());

    /// <summary>
    /// Backing field for IsAuthenticated; it is false until one of the sign-in paths sets it.
    /// </summary>
    private bool m_isAuthenticated;

    /// <summary>
    /// Null until the first CheckInit that passes, which is why LogIn and RefreshTokenAsync,
    /// reached only after CheckInit, use it with the null-forgiving operator.
    /// </summary>
    private FCOIOidcClientWrapper? m_oOidcClient;
}
