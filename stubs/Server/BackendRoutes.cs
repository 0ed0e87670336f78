// Stand-in for the maker's backend API (under /api/v0/): devices, owners, the user's profile, issued codes, nonces and
// tokens are kept in memory, and each reply is computed from the request and that state. The device specifications come
// from device-specifications.json. Routes that need a user answer 401 without a live bearer token.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Stubs.Server
{
	public static class BackendRoutes
	{
		private class CDevice
		{
			public string Id = "";
			public string? Owner;
			public bool WasOwned;
			public string Name = "";
			public string FirmwareVersion = "";
			public string? FactoryCode;
			public string? SynchronizationToken;
			public DateTime Created = DateTime.UtcNow, Modified = DateTime.UtcNow;
			public readonly List<string> Tokens = [], Data = [];
		}

		private static readonly ConcurrentDictionary<string, CDevice> ms_oDevices = new();
		private static readonly ConcurrentDictionary<string, string> ms_oOwnershipCodes = new();
		private static readonly ConcurrentDictionary<string, bool> ms_oNonces = new();
		private static readonly List<string> ms_oEncryptedLogs = [];
		private static readonly JsonObject ms_oProfile = new() { ["id"] = int.Parse(SignInRoutes.USERID), ["email"] = "user@example.com", ["first_name"] = "", ["last_name"] = "", ["unicode_locale_id"] = "en" };
		private static int ms_nTooManyRequests;
		private static int ms_nBadGatewayPages;

		/// <summary>
		/// The next n requests are answered 429.
		/// </summary>
		public static int TooManyRequests
		{
			get => ms_nTooManyRequests;
			set => ms_nTooManyRequests = value;
		}

		/// <summary>
		/// The next n requests are answered 502 with an HTML page, as a proxy in front of the API does.
		/// </summary>
		public static int BadGatewayPages
		{
			get => ms_nBadGatewayPages;
			set => ms_nBadGatewayPages = value;
		}

		public static void Map(WebApplication oApp)
		{
			RouteGroupBuilder oApi = oApp.MapGroup("/api/v0");
			oApi.AddEndpointFilter(async (oContext, oNext) =>
				Interlocked.Decrement(ref ms_nTooManyRequests) >= 0 ? Status(429, "Too many requests.")
				: Interlocked.Decrement(ref ms_nBadGatewayPages) >= 0 ? Results.Content("<html><body><h1>502 Bad Gateway</h1></body></html>", "text/html", statusCode: 502)
				: await oNext(oContext));
			oApi.MapGet("/", () => Results.Json(new { api_version = "0.1", server_version = typeof(BackendRoutes).Assembly.GetName().Version!.ToString() }));
			oApi.MapGet("/discovery/device-specifications/", () =>
			{
				using Stream oStream = typeof(BackendRoutes).Assembly.GetManifestResourceStream("device-specifications.json")!;
				return Results.Text(new StreamReader(oStream).ReadToEnd(), "application/json");
			});

			oApi.MapGet("/devices/{id}/", (string id, HttpRequest oRequest) => WithUser(oRequest, id, (_, oDevice) => Results.Json(Describe(oDevice))));
			oApi.MapPut("/devices/{id}/", (string id, HttpRequest oRequest) => WithUser(oRequest, id, async (_, oDevice) =>
			{
				JsonObject oBody = await Body(oRequest);
				oDevice.Name = oBody["name"]?.GetValue<string>() ?? oDevice.Name;
				oDevice.FirmwareVersion = oBody["firmware_version"]?.GetValue<string>() ?? oDevice.FirmwareVersion;
				oDevice.Modified = DateTime.UtcNow;
				return Results.Json(Describe(oDevice));
			}));
			oApi.MapGet("/devices/{id}/ownership-factory-code/", (string id, HttpRequest oRequest) => WithUser(oRequest, id, (_, oDevice) =>
				Results.Json(new { device_id = id, code = oDevice.FactoryCode = NewCode(16), salt_id = 1 })));
			oApi.MapPut("/devices/{id}/own", (string id, HttpRequest oRequest) => WithUser(oRequest, id, async (szUser, oDevice) =>
			{
				string? szCode = (await Body(oRequest))["code"]?.GetValue<string>();
				if (szCode == null || (szCode != oDevice.FactoryCode && !ms_oOwnershipCodes.TryRemove(szCode, out _))) return Status(400, "Unknown ownership code.");
				oDevice.Owner = szUser;
				oDevice.WasOwned = true;
				return Status(200, $"Device {id} owned by user {szUser}.");
			}));
			oApi.MapPut("/devices/{id}/release", (string id, HttpRequest oRequest) => WithUser(oRequest, id, (szUser, oDevice) =>
			{
				if (oDevice.Owner != szUser) return Status(403, $"Device {id} is not owned by user {szUser}.");
				oDevice.Owner = null;
				return Status(200, $"Device {id} released.");
			}));
			oApi.MapGet("/devices/{id}/public-info/", (string id) => WithDevice(id, oDevice =>
				Results.Json(new { was_owned = oDevice.WasOwned, is_free = oDevice.Owner == null, log = new { } })));
			foreach (string szKind in new[] { "access", "configuration", "lock" })
			{
				oApi.MapPut($"/devices/{{id}}/compute-{szKind}-token", (string id, HttpRequest oRequest) => WithUser(oRequest, id, (_, oDevice) => Token(oDevice)));
			}
			foreach (string szKind in new[] { "factory-access", "factory-configuration" })
			{
				oApi.MapPut($"/devices/{{id}}/compute-{szKind}-token", (string id) => WithDevice(id, Token));
			}
			oApi.MapPost("/devices/{id}/token/", (string id) => WithDevice(id, oDevice =>
				Results.Json(new { code = NewCode(16), expires = Expires(), device_id = oDevice.Id })));
			oApi.MapGet("/devices/{id}/update-fw-version/", (string id, string? id_token, HttpRequest oRequest) => WithDevice(id, oDevice =>
				string.IsNullOrEmpty(id_token) ? Status(401, "A gateway token is needed.")
					: Results.Json(new { download_url = $"{oRequest.Scheme}://{oRequest.Host}/firmware/{oDevice.Id}.bin", file_name = $"{oDevice.Id}.bin", private_key = NewCode(16) })));
			oApi.MapPut("/devices/{id}/check-synchronization", (string id, HttpRequest oRequest) => WithDevice(id, async oDevice =>
			{
				int nTimeId = (await Body(oRequest))["time_id"]?.GetValue<int>() ?? -1;
				return Results.Json(new { is_synchronized = oDevice.SynchronizationToken != null && nTimeId >= 0 });
			}));
			oApi.MapPut("/devices/{id}/devices-data/", (string id, HttpRequest oRequest) => WithDevice(id, async oDevice =>
			{
				oDevice.Data.Add((await Body(oRequest)).ToJsonString());
				return Status(200, $"{oDevice.Data.Count} data records for device {id}.");
			}));
			oApi.MapPost("/device-info/", async (HttpRequest oRequest) =>
			{
				string? szId = (await Body(oRequest))["device_id"]?.GetValue<string>();
				return szId == null ? Status(400, "device_id is missing.") : WithDevice(szId, oDevice => Status(201, $"Information on device {oDevice.Id} received."));
			});
			oApi.MapPut("/elog/", async (HttpRequest oRequest) =>
			{
				string szLog = (await Body(oRequest)).ToJsonString();
				lock (ms_oEncryptedLogs) ms_oEncryptedLogs.Add(szLog);
				return Status(200, $"{ms_oEncryptedLogs.Count} encrypted logs received.");
			});
			oApi.MapPost("/ownership-code/", (HttpRequest oRequest) => WithUser(oRequest, null, (szUser, _) =>
			{
				string szCode = NewCode(16);
				ms_oOwnershipCodes[szCode] = szUser;
				return Results.Json(new { code = szCode, expires = Expires() });
			}));
			oApi.MapGet("/profile/", (HttpRequest oRequest) => WithUser(oRequest, null, (_, _) => Results.Json(ms_oProfile)));
			oApi.MapPut("/profile/", (HttpRequest oRequest) => WithUser(oRequest, null, async (_, _) =>
			{
				foreach (var (szKey, oValue) in await Body(oRequest))
				{
					if (szKey != "id" && szKey != "email" && oValue != null) ms_oProfile[szKey] = oValue.DeepClone();
				}
				return Results.Json(ms_oProfile);
			}));
			oApi.MapPost("/synchronization-nonce/", () =>
			{
				string szNonce = NewCode(16);
				ms_oNonces[szNonce] = true;
				return Results.Json(new { nonce = szNonce, expires = Expires() });
			});
			oApi.MapPost("/synchronization-points/", async (HttpRequest oRequest) =>
			{
				JsonObject oBody = await Body(oRequest);
				string? szId = oBody["device_id"]?.GetValue<string>();
				if (szId == null || string.IsNullOrEmpty(oBody["synchronization_code"]?.GetValue<string>())) return Status(400, "device_id and synchronization_code are needed.");
				return WithDevice(szId, oDevice => Results.Json(new { device_id = szId, synchronization_token = oDevice.SynchronizationToken = NewCode(24) }));
			});
			oApi.MapPost("/server-code-request/", () => Results.Json(new { code = NewCode(16), expires = Expires() }));
		}

		/// <summary>
		/// Device IDs are the 12 hex digits of a device's address; a device is known from its first request on.
		/// </summary>
		private static IResult WithDevice(string szId, Func<CDevice, IResult> oReply) =>
			szId.Length == 12 && szId.All(Uri.IsHexDigit) ? oReply(ms_oDevices.GetOrAdd(szId.ToUpperInvariant(), s => new CDevice { Id = s })) : Status(404, $"Device {szId} not found.");

		private static async Task<IResult> WithDevice(string szId, Func<CDevice, Task<IResult>> oReply) =>
			szId.Length == 12 && szId.All(Uri.IsHexDigit) ? await oReply(ms_oDevices.GetOrAdd(szId.ToUpperInvariant(), s => new CDevice { Id = s })) : Status(404, $"Device {szId} not found.");

		private static IResult WithUser(HttpRequest oRequest, string? szId, Func<string, CDevice, IResult> oReply) =>
			SignInRoutes.UserOf(oRequest) is string szUser ? (szId == null ? oReply(szUser, null!) : WithDevice(szId, oDevice => oReply(szUser, oDevice))) : Status(401, "A live bearer token is needed.");

		private static async Task<IResult> WithUser(HttpRequest oRequest, string? szId, Func<string, CDevice, Task<IResult>> oReply) =>
			SignInRoutes.UserOf(oRequest) is string szUser ? (szId == null ? await oReply(szUser, null!) : await WithDevice(szId, oDevice => oReply(szUser, oDevice))) : Status(401, "A live bearer token is needed.");

		private static object Describe(CDevice oDevice) => new
		{
			id = oDevice.Id, name = oDevice.Name, owner = oDevice.Owner == null ? (int?)null : int.Parse(oDevice.Owner), is_active = true,
			creation_date = oDevice.Created.ToString("O"), modification_date = oDevice.Modified.ToString("O"), device_info = new { },
		};

		private static IResult Token(CDevice oDevice)
		{
			string szToken = NewCode(24);
			lock (oDevice.Tokens) oDevice.Tokens.Add(szToken);
			return Results.Json(new { device_id = oDevice.Id, token = szToken });
		}

		private static IResult Status(int nCode, string szDescription) =>
			Results.Json(new { status = new { code = nCode.ToString(), name = ((System.Net.HttpStatusCode)nCode).ToString(), description = szDescription } }, statusCode: nCode);

		private static async Task<JsonObject> Body(HttpRequest oRequest)
		{
			try
			{
				return await JsonSerializer.DeserializeAsync<JsonNode>(oRequest.Body) as JsonObject ?? [];
			}
			catch (JsonException)
			{
				return [];
			}
		}

		private static string NewCode(int nBytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(nBytes));

		private static string Expires() => DateTime.UtcNow.AddMinutes(10).ToString("O");
	}
}
