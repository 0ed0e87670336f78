// Stand-in for the maker's log upload service: keeps each received zip under its own folder.
namespace Stubs.Server
{
	public static class ErrorLogRoutes
	{
		/// <summary>
		/// Software IDs are positive numbers; any other ID is unknown here.
		/// </summary>
		private static readonly string[] ms_aszRequiredFields = ["password", "app", "source", "nb_file"];

		public static void Map(WebApplication oApp, string szFolder)
		{
			oApp.MapPost("/softwares/{uid}/versions/{version}/error_log/", async (string uid, string version, HttpRequest oRequest) =>
			{
				if (!long.TryParse(uid, out long lUid) || lUid <= 0) return $"Error: software {uid} is unknown.";
				if (!oRequest.HasFormContentType) return "Error: a multipart form is expected.";
				IFormCollection oForm = await oRequest.ReadFormAsync();
				string? szMissing = ms_aszRequiredFields.FirstOrDefault(szField => !oForm.ContainsKey(szField));
				if (szMissing != null) return $"Error: field '{szMissing}' is missing.";
				IFormFile? oFile = oForm.Files["file"];
				if (oFile == null) return "Error: field 'file' is missing.";

				string szTarget = Path.Combine(szFolder, uid, version);
				Directory.CreateDirectory(szTarget);
				string szPath = Path.Combine(szTarget, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}_{Path.GetFileName(oFile.FileName)}");
				await using (FileStream oStream = File.Create(szPath)) await oFile.CopyToAsync(oStream);
				File.WriteAllText(szPath + ".txt", string.Join(Environment.NewLine, oForm.Select(oField => $"{oField.Key}={oField.Value}")));
				return $"Log {oFile.FileName} of {oForm["app"]} ({oFile.Length} bytes, {oForm["nb_file"]} file(s)) received as {szPath}.";
			}).DisableAntiforgery();
		}
	}
}
