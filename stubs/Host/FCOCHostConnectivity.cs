// Stand-in for the phone's connectivity service: the network is there when the server answers at all.
using ZenmeRel.Interfaces;

namespace Stubs.Host
{
	public class FCOCHostConnectivity(string szServerUrl) : FCOIConnectivity
	{
		public event EventHandler<bool>? InternetAvailabilityChange;

		/// <summary>
		/// The address asked; point it at a closed port to be offline.
		/// </summary>
		public string ServerUrl { get; set; } = szServerUrl;

		public async Task<bool> CheckForInternetConnectionAsync(CancellationToken oCt, int nTimeoutMs = 10000)
		{
			using HttpClient oClient = new() { Timeout = TimeSpan.FromMilliseconds(nTimeoutMs) };
			try
			{
				using HttpResponseMessage oResponse = await oClient.GetAsync(ServerUrl, oCt);
				return true;
			}
			catch (HttpRequestException)
			{
				return false;
			}
		}
	}
}
