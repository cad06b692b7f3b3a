using System.Net.Http;
using Advisories;
using App.Text;

namespace App
{
	public static partial class UpdateChecker
	{
		/// <summary>The version manifest at <paramref name="url"/> (the default feed when it is blank), read with <paramref name="get"/>; null with the reason when the address is not a web address or the manifest cannot be read.</summary>
		internal static async Task<(UpdateInfo? Info, string? Problem)> ReadManifestAsync(string url, Func<string, Task<string>> get)
		{
			url = ResolveSetting(url);
			if (!UpdateInfo.IsHttpUrl(url))
			{
				return (null, StringTable.ManifestAddressRefused());
			}
			return UpdateInfo.ParseJson(await get(url)) is { } info ? (info, null) : (null, StringTable.Nu());
		}

		/// <summary>Starts the download: answers once the headers are in, so the body can be streamed and measured.</summary>
		private static Task<HttpResponseMessage> FetchAsync(HttpClient client, string? url, Action<string>? log)
		{
			log?.Invoke(StringTable.DownloadStarting() + url);
			return client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
		}
	}
}
