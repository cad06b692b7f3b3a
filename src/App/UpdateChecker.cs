/*
 * Looks for a newer build by reading a version manifest through ReadManifestAsync and, when the
 * returned UpdateInfo allows it, downloads that build's installer into a folder the caller
 * supplies. CheckForUpdateAsync returns an UpdateResult, and its Info can be passed to
 * InstallUpdateAsync. InstallUpdateAsync streams the installer to a partial file, checks its size
 * and hash through UpdateInfo, and then renames it into place. Both methods turn failures into
 * returned messages instead of throwing. The version text shown to users depends on assembly
 * metadata read by TestOf.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Advisories;
using App.Text;

namespace App
{
	// Checks the published version manifest for a newer build and downloads its installer.
	public static partial class UpdateChecker
	{
		public const string CurrentVersion = "1.2.0.2";

		public const string ShortVersion = "1.2";

		public const string VersionManifestUrl = "https://downloads.example/releases/latest/version.json";

		/// <summary>
		/// This cap applies both to the advertised Content-Length and to the bytes actually read:
		/// 400 * 1024 * 1024 = 419,430,400 bytes, computed as a long.
		/// </summary>
		private const long MaxInstallerBytes = 400L * 1024 * 1024; // 400 MiB

		/// <summary>
		/// When the metadata value is non-empty, the result is that value plus the StringTable.JV()
		/// text; otherwise it is FormatVersionSuffix applied to the StringTable.GetText3() text.
		/// </summary>
		public static string Shown => TestOf is { Length: > 0 } run ? run + StringTable.JV() : UpdateInfo.FormatVersionSuffix(StringTable.GetText3());

		public static bool IsTest => TestOf is { Length: > 0 };

		// Value stamped onto the assembly as metadata, or null when the build is not stamped.
		private static string? TestOf =>
			typeof(UpdateChecker).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
				.OfType<AssemblyMetadataAttribute>()
				.FirstOrDefault(m => m.Key == StringTable.NU())?.Value;

		/// <summary>
		/// Blank or whitespace-only settings fall back to StringTable.Jv(); any other value is
		/// returned unchanged.
		/// </summary>
		public static string ResolveSetting(string fromSettings) => string.IsNullOrWhiteSpace(fromSettings) ? StringTable.Jv() : fromSettings;

		// Result of an update check.
		public sealed record UpdateResult(bool Available, string Message, string? Url, UpdateInfo? Info = null);

		// Checks the published manifest for a newer build. Returns quietly on any failure.
		public static async Task<UpdateResult> CheckForUpdateAsync(string url, string? currentVersion = null)
		{
			// A null currentVersion defaults to the same StringTable.GetText3() text that Shown
			// formats for builds without metadata.
			currentVersion ??= StringTable.GetText3();
			try
			{
				using HttpClient httpClient = new HttpClient
				{
					Timeout = TimeSpan.FromSeconds(10.0)
				};
				httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(StringTable.KL());
				(UpdateInfo? item, string? _) = await ReadManifestAsync(url, u => httpClient.GetStringAsync(u));
				// A null item from ReadManifestAsync gets the same message as any caught
				// exception.
				if (item == null)
				{
					return new UpdateResult(false, StringTable.Nu(), null);
				}
				// The update is reported as available only when MatchesVersion returns true; the
				// result then carries the manifest's page and the whole UpdateInfo.
				if (item.MatchesVersion(currentVersion))
				{
					return new UpdateResult(true, StringTable.GetText158() + UpdateInfo.FormatVersionSuffix(item.Version) + StringTable.Nv(), item.Page, item);
				}
				return new UpdateResult(false, StringTable.NV() + Shown + StringTable.GetText54(), null);
			}
			catch
			{
				// Any exception, including the ten-second timeout, becomes a not-available result,
				// so callers never see a throw.
				return new UpdateResult(false, StringTable.Nu(), null);
			}
		}

		// Downloads the installer to a temp file and verifies it. Returns the saved path on success, or an error message and a null path on failure.
		public static async Task<(string? path, string? error)> InstallUpdateAsync(UpdateInfo m, string n, Action<long, long?>? progress = null, Action<string>? log = null)
		{
			if (!m.CanInstall)
			{
				return (null, StringTable.NW());
			}
			try
			{
				Directory.CreateDirectory(n);
				// Leftover files from earlier runs are removed first; a file that cannot be
				// deleted is skipped so that cleanup never blocks the download.
				foreach (string file in Directory.GetFiles(n, StringTable.Nw()))
				{
					try
					{
						File.Delete(file);
					}
					catch { }
				}
				foreach (string file2 in Directory.GetFiles(n, StringTable.NX()))
				{
					try
					{
						File.Delete(file2);
					}
					catch { }
				}
				string installerPath = Path.Combine(n, StringTable.Nx() + m.Version + StringTable.NY());
				// The download goes to this partial path and is renamed to installerPath only
				// after the size and hash checks pass, so a half-written file never sits at the
				// final name.
				string partPath = installerPath + StringTable.Ny();
				using HttpClient httpClient = new HttpClient();
				// The limit is ten minutes here, against ten seconds for the manifest, because the
				// whole installer is streamed through this client.
				httpClient.Timeout = TimeSpan.FromMinutes(10.0);
				httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(StringTable.KL());
				using (HttpResponseMessage httpResponseMessage = await FetchAsync(httpClient, m.Installer, log))
				{
					// A non-success status is thrown so that the catch below can read the code
					// back from Data and pass it to FormatCountMessage.
					if (!httpResponseMessage.IsSuccessStatusCode) throw new HttpRequestException(httpResponseMessage.ReasonPhrase) { Data = { [nameof(HttpResponseMessage.StatusCode)] = (int)httpResponseMessage.StatusCode } };
					// The scheme is checked on the request as finally sent, so a redirect that
					// ends on plain HTTP is rejected.
					if (httpResponseMessage.RequestMessage?.RequestUri?.Scheme != Uri.UriSchemeHttps)
					{
						return (null, StringTable.NZ());
					}
					long? contentLength = httpResponseMessage.Content.Headers.ContentLength;
					// A missing Content-Length skips this check; the read loop below still
					// enforces the cap.
					if (contentLength.HasValue && contentLength.GetValueOrDefault() > MaxInstallerBytes)
					{
						return (null, StringTable.Nz());
					}
					using (FileStream fs = File.Create(partPath))
					{
						using (Stream stream = await httpResponseMessage.Content.ReadAsStreamAsync())
						{
							byte[] buffer = new byte[81920];
							long total = 0L;
							long? expected = httpResponseMessage.Content.Headers.ContentLength;
							// Zero is reported first so a listener learns the expected total,
							// which is null when the server sent no length.
							progress?.Invoke(0L, expected);
							int read;
							while ((read = await stream.ReadAsync(buffer)) > 0)
							{
								// The count is checked before writing, so the chunk that crosses
								// 419,430,400 bytes is never written; fs is closed first because
								// the open stream still holds the file being deleted.
								if ((total += read) > MaxInstallerBytes)
								{
									fs.Close();
									File.Delete(partPath);
									return (null, StringTable.Nz());
								}
								await fs.WriteAsync(buffer.AsMemory(0, read));
								progress?.Invoke(total, expected);
							}
						}
					}
				}
				if (!m.MatchesFileSize(partPath))
				{
					try
					{
						File.Delete(partPath);
					}
					catch
					{
					}
					return (null, StringTable.nA());
				}
				if (!m.VerifyHash(partPath))
				{
					try
					{
						File.Delete(partPath);
					}
					catch
					{
					}
					return (null, StringTable.na());
				}
				// Any installer of the same version already at the final name is overwritten.
				File.Move(partPath, installerPath, true);
				return (installerPath, null);
			}
			catch (Exception ex)
			{
				// This cleanup is best-effort; its errors are swallowed so the original exception
				// is still logged and reported.
				try
				{
					foreach (string file3 in Directory.GetFiles(n, StringTable.NX()))
					{
						File.Delete(file3);
					}
				}
				catch
				{
				}
				log?.Invoke(StringTable.nB() + ex.GetType().Name + StringTable.GetText18() + ex.Message
					+ (ex.InnerException == null
						? StringTable.GetText33()
						: StringTable.GetText100() + ex.InnerException.GetType().Name + StringTable.GetText18() + ex.InnerException.Message + StringTable.GetText54()));
				HttpRequestException? requestError = ex as HttpRequestException;
				// Only the status code set by the throw above is read back; for other exceptions
				// it stays null.
				int? statusCode = requestError?.Data[nameof(HttpResponseMessage.StatusCode)] as int?;
				return (null, UpdateInfo.FormatCountMessage(statusCode, requestError != null));
			}
		}

		public static bool OpenUrl(string program, string url, bool encode = true)
		{
			try
			{
				// With UseShellExecute the system resolves the program and its argument; any
				// failure to start returns false.
				Process.Start(new ProcessStartInfo(program, UpdateInfo.FormatLocation(url, encode)) { UseShellExecute = true });
				return true;
			}
			catch
			{
				return false;
			}
		}
	}
}
