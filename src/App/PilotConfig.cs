using System.Diagnostics;
using System.Reflection;
using System.Text;
using Advisories;
using Aircraft.CabinSound;
using App.Text;

namespace App;

public static class PilotConfig
{
	private static readonly object SyncRoot = new object();

	private static (DateTime CheckedAt, bool Enabled, string? Note) EnabledCache;

	static PilotConfig()
	{
		Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
	}

	public static string? ExeXmlPath => InstallLocator.FindUserConfigPath(EfbInstaller.PilotChoice);

	private static string ExePath => Assembly.GetEntryAssembly()?.Location ?? Path.Combine(AppContext.BaseDirectory, StringTable.GetText97());

	/// <summary>Whether Crew is active in the sim right now (cached for 10 seconds).</summary>
	public static bool Enabled
	{
		get
		{
			lock (SyncRoot)
			{
				// Results are reused for 10 seconds to avoid re-reading the file on every query;
				// WriteConfig resets the cache so a change shows up at once.
				if (DateTime.UtcNow - EnabledCache.CheckedAt < TimeSpan.FromSeconds(10.0))
				{
					return EnabledCache.Enabled;
				}
				bool flag;
				try
				{
					string? text = ExeXmlPath;
					// A missing path, missing file or any read or decode failure all count as not
					// active.
					flag = text != null && File.Exists(text) && RouteStep.has_active_entry(DecodeConfigBytes(File.ReadAllBytes(text)).Item1);
				}
				catch (Exception)
				{
					flag = false;
				}
				EnabledCache = (DateTime.UtcNow, flag, null);
				return flag;
			}
		}
	}

	public static (string? Content, Encoding Encoding, bool Bom) DecodeConfigBytes(byte[] bytes)
	{
		return RouteStep.decode(bytes);
	}

	public static string? ApplyPilotPath()
	{
		string? text = ExeXmlPath;
		if (text == null || !File.Exists(text))
		{
			return null;
		}
		string text2 = ExePath;
		// In test mode the external path is never rewritten.
		if (UpdateChecker.IsTest)
		{
			return null;
		}
		Version? version = GetFileVersion(text2);
		if (version == null || !RouteStep.supported(version) || IsInsideMarkedFolder(text2))
		{
			return null;
		}
		string? s = RouteStep.find_entry_path(DecodeConfigBytes(File.ReadAllBytes(text)).Item1);
		if (s == null)
		{
			return null;
		}
		// Surrounding whitespace and quotes are removed and environment variables expanded before
		// the path is checked.
		string s2 = Environment.ExpandEnvironmentVariables(s.Trim().Trim('"'));
		try
		{
			// Only fully qualified paths are normalised; a path that fails normalisation keeps its
			// expanded form.
			if (s2.Length > 0 && Path.IsPathRooted(s2))
			{
				s2 = Path.GetFullPath(s2);
			}
		}
		catch (Exception)
		{
		}
		// The current executable's version is passed to ConfigCodec only when the configured path
		// exists, otherwise null.
		bool flag = s2.Length > 0 && Path.IsPathRooted(s2) && File.Exists(s2);
		if (!RouteStep.is_foreign(s2, text2, flag, flag ? GetFileVersion(s2) : null, GetFileVersion(text2)))
		{
			return null;
		}
		WriteConfig(enable: true);
		return $"{StringTable.GetText98()}{(s2.Length == 0 ? StringTable.GetText99() : s2)}{StringTable.GetText100()}{(s2.Length == 0 ? StringTable.GetText103() : flag ? StringTable.GetText102() : StringTable.GetText101())}{StringTable.GetText104()}{text2}";
	}

	private static bool IsInsideMarkedFolder(string path)
	{
		try
		{
			// Walks from the executable's folder up to the drive root; finding the marker file in
			// any ancestor suppresses the rewrite.
			for (DirectoryInfo? directoryInfo = new FileInfo(path).Directory; directoryInfo != null; directoryInfo = directoryInfo.Parent)
			{
				if (File.Exists(Path.Combine(directoryInfo.FullName, StringTable.GetText105())))
				{
					return true;
				}
			}
		}
		catch (Exception)
		{
		}
		return false;
	}

	/// <summary>
	/// Idempotent set-to-target (not toggle). At most one backup of the original file is kept.
	/// </summary>
	public static string WriteConfig(bool enable)
	{
		lock (SyncRoot)
		{
			string? text = ExeXmlPath;
			if (text == null)
			{
				return StringTable.GetText106();
			}
			string? content = null;
			// Defaults to UTF-8 without a BOM when no file exists yet; an existing file keeps its
			// own encoding and BOM setting.
			Encoding encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
			bool flag = false;
			if (File.Exists(text))
			{
				var (content2, encoding2, flag2) = DecodeConfigBytes(File.ReadAllBytes(text));
				content = content2;
				encoding = encoding2;
				flag = flag2;
				string text2 = text + StringTable.GetText107();
				// The backup is written only once, so it keeps the first version seen and later
				// writes never replace it.
				if (!File.Exists(text2))
				{
					File.Copy(text, text2);
				}
			}
			string text3 = (enable ? RouteStep.install_or_update(content, ExePath) : RouteStep.remove_ours(content));
			string text4 = text + StringTable.GetText108();
			// Writing to a side file and then moving it over the target means the config is
			// replaced whole and a failed write leaves the old file intact.
			File.WriteAllBytes(text4, RouteStep.encode(text3, encoding, flag));
			File.Move(text4, text, overwrite: true);
			EnabledCache = default((DateTime, bool, string?));
			return enable ? StringTable.GetText110() : StringTable.GetText109();
		}
	}

	internal static Version? GetFileVersion(string path)
	{
		try
		{
			return Version.TryParse(FileVersionInfo.GetVersionInfo(path).FileVersion, out var result) ? result : null;
		}
		catch (Exception)
		{
			return null;
		}
	}
}
