/*
 * Declares the two OidcClient calls the login needs, login and token refresh, with OidcClient's
 * own signatures, so FCOCOidcClientWrapper implements it by inheriting from OidcClient with no
 * added code.
 */
using IdentityModel.Client;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Results;

namespace PelmeTro.Interfaces
{
    /// <summary>
    /// OIDC client used by the login.
    /// </summary>
    public interface FCOIOidcClientWrapper
    {
        Task<LoginResult> LoginAsync(LoginRequest? oRequest = null, CancellationToken oCt = default);

        Task<RefreshTokenResult> RefreshTokenAsync(string szRefreshToken, Parameters? oBackChannelParameters = null, string? szScope = null, CancellationToken oCt = default);
    }
}
