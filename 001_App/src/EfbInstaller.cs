using System.IO;
using System.Text.Json;
using Advisories;
using App.Text;

namespace App;

/// <summary>
/// The program's add-on package and the simulator's Community folder: where that folder is, and
/// installing or removing there the package the program ships in its EFB folder.
/// </summary>
public static class EfbInstaller
{
	/// <summary>The Community folder the pilot picked; null lets the simulator's settings tell.</summary>
	public static string? PilotChoice { get; set; }

	/// <summary>The Community folder found, looked up again now and then and remembered across starts.</summary>
	public static RefreshingCache CommunityLocator { get; } = new(() => InstallLocator.FindCommunityPath(PilotChoice), Directory.Exists);

	public static string? Community => CommunityLocator.GetValue(DateTime.UtcNow);

	/// <summary>The package folder the program ships.</summary>
	public static string Source => AppHost.Folders.Efb;

	private static string? Target => Community is { } community ? Path.Combine(community, Path.GetFileName(Source)) : null;

	public static bool Installed => Target is { } target && Directory.Exists(target);

	/// <summary>The version in the installed package's manifest; null when none is installed or it cannot be read.</summary>
	public static string? InstalledVersion
	{
		get
		{
			try
			{
				string? path = Target is { } target ? Path.Combine(target, StringTable.PackageManifestFile()) : null;
				if (path == null || !File.Exists(path))
				{
					return null;
				}
				using JsonDocument manifest = JsonDocument.Parse(File.ReadAllText(path));
				return manifest.RootElement.TryGetProperty(StringTable.PackageVersionField(), out JsonElement version) ? version.GetString() : null;
			}
			catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException)
			{
				return null;
			}
		}
	}

	public static void RefreshCommunity() => CommunityLocator.Invalidate();

	/// <summary>Puts the shipped package in the Community folder, replacing an installed one.</summary>
	public static string Reinstall()
	{
		string target = Target ?? throw new InvalidOperationException(StringTable.NoCommunityFolder());
		if (!Directory.Exists(Source))
		{
			throw new DirectoryNotFoundException(StringTable.PackageMissing() + Source);
		}
		Uninstall(true);
		foreach (string file in Directory.GetFiles(Source, "*", SearchOption.AllDirectories))
		{
			string copy = Path.Combine(target, file.Substring(Source.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
			Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
			File.Copy(file, copy, true);
		}
		return StringTable.PackageInstalled() + target;
	}

	/// <summary>Takes the package out of the Community folder; <paramref name="reinstalling"/> when a fresh copy follows.</summary>
	public static string Uninstall(bool reinstalling)
	{
		if (Target is { } target && Directory.Exists(target))
		{
			Directory.Delete(target, true);
		}
		return reinstalling ? StringTable.GetText33() : StringTable.PackageRemoved();
	}
}
