// Stand-in for the maker's backend host: builds and starts the app (see Program.cs).
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Stubs.Server
{
	public static class StubServer
	{
		/// <summary>
		/// The app with every route; it listens on 127.0.0.1:5080 unless --urls says otherwise.
		/// </summary>
		public static WebApplication Build(string[] args)
		{
			WebApplicationBuilder oBuilder = WebApplication.CreateBuilder(args);
			if (string.IsNullOrEmpty(oBuilder.Configuration["urls"])) oBuilder.WebHost.UseUrls("http://127.0.0.1:5080");
			oBuilder.Logging.ClearProviders();
			WebApplication oApp = oBuilder.Build();
			ErrorLogRoutes.Map(oApp, Path.Combine(Path.GetTempPath(), "stub-server", "error_logs"));
			SignInRoutes.Map(oApp);
			BackendRoutes.Map(oApp);
			return oApp;
		}

		/// <summary>
		/// Starts the app on a free 127.0.0.1 port; returns it and its base address (ending with /).
		/// </summary>
		public static async Task<(WebApplication oApp, string szBaseUrl)> StartAsync()
		{
			WebApplication oApp = Build(["--urls", "http://127.0.0.1:0"]);
			await oApp.StartAsync();
			string szAddress = oApp.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
			return (oApp, szAddress + "/");
		}
	}
}
