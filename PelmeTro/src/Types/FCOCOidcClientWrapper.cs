using IdentityModel.OidcClient;
using PelmeTro.Interfaces;

namespace PelmeTro.Types
{
    /// <summary>
    /// The OIDC client the login goes through.
    /// </summary>
    public class FCOCOidcClientWrapper : OidcClient, FCOIOidcClientWrapper
    {
        public FCOCOidcClientWrapper(OidcClientOptions oOptions) : base(oOptions)
        {
        }
    }
}
