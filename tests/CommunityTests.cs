using System.Text;
using Advisories;
using App;
using App.Efb;
using App.Text;
using Xunit;

/// <summary>A simulator install made on this machine: its settings file, packages root and Community folder.</summary>
[Collection("program folders")]
public class CommunityTests : IDisposable
{
    /// <summary>
    /// A fresh random root per test, so installs never touch a real simulator.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly string community;
    readonly string userCfgFolder;

    /// <summary>
    /// The XDG variables redirect .NET folder lookups on Unix into root; the collection keeps tests
    /// that share these and the static installer state from running in parallel.
    /// </summary>
    public CommunityTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "local"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "roaming"));
        string packages = Path.Combine(root, "sim");
        community = Path.Combine(packages, StringTable.GetString2717());
        Directory.CreateDirectory(community);
        Directory.CreateDirectory(Path.Combine(packages, StringTable.GetString2718()));
        string userCfg = InstallLocator.EnumerateInstallCandidates().First().UserCfgPath;
        userCfgFolder = Path.GetDirectoryName(userCfg)!;
        Directory.CreateDirectory(userCfgFolder);
        File.WriteAllText(userCfg, $"{StringTable.GetString2716()} \"{packages}\"\n");
        AppHost.Folders = new FolderLayout(Path.Combine(root, "app"));
        Directory.CreateDirectory(Path.Combine(EfbInstaller.Source, "html"));
        File.WriteAllText(Path.Combine(EfbInstaller.Source, StringTable.PackageManifestFile()), $"{{\"{StringTable.PackageVersionField()}\": \"1.2.3\"}}");
        File.WriteAllText(Path.Combine(EfbInstaller.Source, "html", "index.html"), "<html/>");
        // Static choices left over from an earlier test would override the folder found here.
        EfbInstaller.PilotChoice = null;
        EfbInstaller.CommunityLocator.Remembered = null;
        EfbInstaller.RefreshCommunity();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        // Refresh after clearing the variables so no later test sees the deleted folder.
        EfbInstaller.RefreshCommunity();
        Directory.Delete(root, true);
    }

    [Fact]
    public void PackageIsInstalledIntoTheCommunityFolderFoundAndRemovedAgain()
    {
        Assert.Equal(community, EfbInstaller.Community);
        Assert.False(EfbInstaller.Installed);
        Assert.Null(EfbInstaller.InstalledVersion);
        string installed = Path.Combine(community, Path.GetFileName(EfbInstaller.Source));
        Assert.Equal(StringTable.PackageInstalled() + installed, EfbInstaller.Reinstall());
        Assert.True(File.Exists(Path.Combine(installed, "html", "index.html")));
        Assert.Equal("1.2.3", EfbInstaller.InstalledVersion);
        // Reinstall replaces the folder rather than copying over it, so leftover files go.
        File.WriteAllText(Path.Combine(installed, "stale.txt"), "");
        EfbInstaller.Reinstall();
        Assert.False(File.Exists(Path.Combine(installed, "stale.txt")));
        Assert.Equal(StringTable.PackageRemoved(), EfbInstaller.Uninstall(false));
        Assert.False(EfbInstaller.Installed);
        Assert.False(Directory.Exists(installed));
    }

    [Fact]
    public void PilotsOwnFolderWinsAndWithoutAnyFolderNothingIsInstalled()
    {
        string own = Path.Combine(root, "own");
        Directory.CreateDirectory(own);
        EfbInstaller.PilotChoice = own;
        EfbInstaller.RefreshCommunity();
        Assert.Equal(own, EfbInstaller.Community);
        // With no user config file and no remembered or chosen folder, no Community folder is
        // found.
        File.Delete(InstallLocator.EnumerateInstallCandidates().First().UserCfgPath);
        EfbInstaller.PilotChoice = null;
        EfbInstaller.CommunityLocator.Remembered = null;
        EfbInstaller.RefreshCommunity();
        Assert.Null(EfbInstaller.Community);
        Assert.Throws<InvalidOperationException>(() => EfbInstaller.Reinstall());
        // Writing the config then returns a message instead of throwing.
        Assert.Equal(StringTable.GetText106(), PilotConfig.WriteConfig(true));
    }

    [Fact]
    public void StartWithTheSimulatorIsWrittenIntoTheExeXmlAndTakenOutAgain()
    {
        string exeXml = Path.Combine(userCfgFolder, StringTable.GetString2723());
        Assert.Equal(exeXml, PilotConfig.ExeXmlPath);
        string original = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<SimBase.Document>\n\t<pP><pq>Other</pq><pp>C:\\other.exe</pp></pP>\n</SimBase.Document>";
        File.WriteAllBytes(exeXml, [0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes(original)]);
        Assert.False(PilotConfig.Enabled);
        Assert.Equal(StringTable.GetText110(), PilotConfig.WriteConfig(true));
        Assert.True(PilotConfig.Enabled);
        byte[] on = File.ReadAllBytes(exeXml);
        // The byte order mark must be kept after our entry is added.
        Assert.Equal([0xEF, 0xBB, 0xBF], on.Take(3));
        Assert.Contains("C:\\other.exe", Encoding.UTF8.GetString(on));
        Assert.Equal(StringTable.GetText109(), PilotConfig.WriteConfig(false));
        Assert.False(PilotConfig.Enabled);
        Assert.Contains("C:\\other.exe", File.ReadAllText(exeXml));
        // The backup holds the original text after its 3-byte byte order mark.
        Assert.Equal(original, Encoding.UTF8.GetString(File.ReadAllBytes(exeXml + StringTable.GetText107()).Skip(3).ToArray()));
    }

    [Fact]
    public void TheOtherCabinAddOnIsSwitchedOffOnceAskedAndNotAskedAgain()
    {
        // A scenery folder whose name holds the add-on's word is not the add-on: that holds its sound file.
        string scenery = Path.Combine(community, "airport-" + Aircraft.CabinSound.ConflictResolver.ConflictingModShort + "ville");
        Directory.CreateDirectory(scenery);
        string addon = Path.Combine(community, "x-" + Aircraft.CabinSound.ConflictResolver.ConflictingModShort + "-cabin");
        string sound = Path.Combine(addon, Aircraft.CabinSound.CabinSoundPatcher.SoundFilePath);
        Directory.CreateDirectory(Path.GetDirectoryName(sound)!);
        File.WriteAllText(sound, "<SoundInfo/>");
        Assert.Equal(addon, EfbInstaller.CabinAddon);
        var settings = new Settings();
        int asked = 0;
        // The prompt answers yes and counts the calls; the second resolve must neither ask nor
        // act.
        Assert.Equal(Aircraft.CabinSound.ConflictResolver.SwitchOffResult, EfbInstaller.ResolveCabinAddon(settings, false, (_, _) => ++asked > 0));
        Assert.False(Directory.Exists(addon));
        Assert.True(Directory.Exists(scenery));
        Assert.True(Directory.Exists(Path.Combine(Path.GetDirectoryName(community)!, StringTable.OffFolder(), Path.GetFileName(addon))));
        Assert.Equal(Aircraft.CabinSound.ConflictResolver.OwnCabinKey, settings.CabinRunBy);
        Assert.Null(EfbInstaller.ResolveCabinAddon(settings, false, (_, _) => ++asked > 0));
        Assert.Equal(1, asked);
    }
}
