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
				bool enabled;
				try
				{
					string? path = ExeXmlPath;
					// A missing path, missing file or any read or decode failure all count as not
					// active.
					enabled = path != null && File.Exists(path) && RouteStep.has_active_entry(DecodeConfigBytes(File.ReadAllBytes(path)).Item1);
				}
				catch (Exception)
				{
					enabled = false;
				}
				EnabledCache = (DateTime.UtcNow, enabled, null);
				return enabled;
			}
		}
	}

	public static (string? Content, Encoding Encoding, bool Bom) DecodeConfigBytes(byte[] bytes)
	{
		return RouteStep.decode(bytes);
	}

	public static string? ApplyPilotPath()
	{
		string? configPath = ExeXmlPath;
		if (configPath == null || !File.Exists(configPath))
		{
			return null;
		}
		string exePath = ExePath;
		// In test mode the external path is never rewritten.
		if (UpdateChecker.IsTest)
		{
			return null;
		}
		Version? version = GetFileVersion(exePath);
		if (version == null || !RouteStep.supported(version) || IsInsideMarkedFolder(exePath))
		{
			return null;
		}
		string? entry = RouteStep.find_entry_path(DecodeConfigBytes(File.ReadAllBytes(configPath)).Item1);
		if (entry == null)
		{
			return null;
		}
		// Surrounding whitespace and quotes are removed and environment variables expanded before
		// the path is checked.
		string entryPath = Environment.ExpandEnvironmentVariables(entry.Trim().Trim('"'));
		try
		{
			// Only fully qualified paths are normalised; a path that fails normalisation keeps its
			// expanded form.
			if (entryPath.Length > 0 && Path.IsPathRooted(entryPath))
			{
				entryPath = Path.GetFullPath(entryPath);
			}
		}
		catch (Exception)
		{
		}
		// The configured executable's version is passed to RouteStep.is_foreign only when the
		// configured path exists, otherwise null.
		bool entryExists = entryPath.Length > 0 && Path.IsPathRooted(entryPath) && File.Exists(entryPath);
		if (!RouteStep.is_foreign(entryPath, exePath, entryExists, entryExists ? GetFileVersion(entryPath) : null, GetFileVersion(exePath)))
		{
			return null;
		}
		WriteConfig(enable: true);
		return $"{StringTable.GetText98()}{(entryPath.Length == 0 ? StringTable.GetText99() : entryPath)}{StringTable.GetText100()}{(entryPath.Length == 0 ? StringTable.GetText103() : entryExists ? StringTable.GetText102() : StringTable.GetText101())}{StringTable.GetText104()}{exePath}";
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
			string? path = ExeXmlPath;
			if (path == null)
			{
				return StringTable.GetText106();
			}
			string? content = null;
			// Defaults to UTF-8 without a BOM when no file exists yet; an existing file keeps its
			// own encoding and BOM setting.
			Encoding encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
			bool bom = false;
			if (File.Exists(path))
			{
				(content, encoding, bom) = DecodeConfigBytes(File.ReadAllBytes(path));
				string backupPath = path + StringTable.GetText107();
				// The backup is written only once, so it keeps the first version seen and later
				// writes never replace it.
				if (!File.Exists(backupPath))
				{
					File.Copy(path, backupPath);
				}
			}
			string updated = (enable ? RouteStep.install_or_update(content, ExePath) : RouteStep.remove_ours(content));
			string sidePath = path + StringTable.GetText108();
			// Writing to a side file and then moving it over the target means the config is
			// replaced whole and a failed write leaves the old file intact.
			File.WriteAllBytes(sidePath, RouteStep.encode(updated, encoding, bom));
			File.Move(sidePath, path, overwrite: true);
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
