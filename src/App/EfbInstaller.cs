using System.IO;
using System.Text.Json;
using Advisories;
using Aircraft.CabinSound;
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

	/// <summary>The other cabin add-on's folder in the Community folder: named with its short word and not with this program's cabin key, and holding its sound file; null when there is none.</summary>
	public static string? CabinAddon => Community is { } community && Directory.Exists(community)
		? Directory.GetDirectories(community).FirstOrDefault(folder =>
			Path.GetFileName(folder).IndexOf(ConflictResolver.ConflictingModShort, StringComparison.OrdinalIgnoreCase) >= 0
			&& Path.GetFileName(folder).IndexOf(ConflictResolver.OwnCabinKey, StringComparison.OrdinalIgnoreCase) < 0
			&& File.Exists(Path.Combine(folder, CabinSoundPatcher.SoundFilePath)))
		: null;

	/// <summary>
	/// Settles the other cabin add-on against the program's own cabin, as the settings and the pilot
	/// decide: asks once (<paramref name="switchOff"/> gets the title and the question), keeps the
	/// answer in the settings, parks the add-on's folder beside the Community folder, or takes this
	/// program's old link out of its sound file. <paramref name="seen"/> once it was settled this run.
	/// Returns the result to tell, or null when nothing was done.
	/// </summary>
	public static string? ResolveCabinAddon(Settings settings, bool seen, Func<string, string, bool> switchOff)
	{
		string? addon = CabinAddon;
		bool asked = settings.CabinRunBy == ConflictResolver.OwnCabinKey || settings.CabinRunBy == ConflictResolver.ConflictingModShort;
		switch (ConflictResolver.DecideStep(settings.CabinAddonLink, addon != null, asked, settings.CabinRunByFor == ConflictResolver.AnyKey,
			ConflictResolver.ConflictingModShort, settings.CabinRunByFor!, seen))
		{
			case ConflictResolver.Step.Unlink:
				string sound = Path.Combine(addon!, CabinSoundPatcher.SoundFilePath);
				if (!File.Exists(sound) || !ClipInjector.HasBlock(File.ReadAllText(sound)))
				{
					return null;
				}
				File.WriteAllText(sound, ClipInjector.RemoveBlock(File.ReadAllText(sound)));
				return ConflictResolver.UnlinkedResult;
			case ConflictResolver.Step.Ask:
				bool off = switchOff(ConflictResolver.ConflictTitle, ConflictResolver.ConflictBody);
				settings.CabinRunBy = off ? ConflictResolver.OwnCabinKey : ConflictResolver.ConflictingModShort;
				settings.CabinRunByFor = Path.GetFileName(addon);
				if (!off)
				{
					return ConflictResolver.KeepResult;
				}
				goto case ConflictResolver.Step.Park;
			case ConflictResolver.Step.Park:
				string parked = ConflictResolver.FindFreeFolder(Community!, Path.GetFileName(addon), Directory.Exists);
				Directory.CreateDirectory(Path.GetDirectoryName(parked)!);
				Directory.Move(addon!, parked);
				return ConflictResolver.SwitchOffResult;
			default:
				return null;
		}
	}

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
