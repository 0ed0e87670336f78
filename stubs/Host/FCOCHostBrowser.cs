// Stand-in for the phone's login browser: it follows the authorize URL with no user in front of it and returns the
// callback URL the sign-in server redirects to.
using System.Net;
using IdentityModel.OidcClient.Browser;

namespace Stubs.Host
{
	public class FCOCHostBrowser : IBrowser
	{
		/// <summary>
		/// How many logins went through the browser.
		/// </summary>
		public int Invocations { get; private set; }

		public async Task<BrowserResult> InvokeAsync(BrowserOptions oOptions, CancellationToken oCt = default)
		{
			Invocations++;
			using HttpClient oClient = new(new HttpClientHandler { AllowAutoRedirect = false });
			using HttpResponseMessage oResponse = await oClient.GetAsync(oOptions.StartUrl, oCt);
			string? szCallback = oResponse.Headers.Location?.OriginalString;
			if (oResponse.StatusCode != HttpStatusCode.Redirect || szCallback == null || !szCallback.StartsWith(oOptions.EndUrl))
			{
				return new BrowserResult { ResultType = BrowserResultType.UnknownError, Error = $"The sign-in page answered {oResponse.StatusCode}." };
			}
			return new BrowserResult { ResultType = BrowserResultType.Success, Response = szCallback };
		}
	}
}
