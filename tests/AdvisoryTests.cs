using Advisories;
using Aircraft.CabinSound;
using App.Efb;
using App.Text;
using ZalmeVex.Core;
using Xunit;

public class PairingTests
{
    [Fact]
    public void PairingCodeMatchesOnlyTheSameCode()
    {
        string code = DeviceAttach.GenerateCode();
        // The check is not symmetric: a trailing space on the first argument still matches, but on
        // the second it does not. Two empty codes never match.
        Assert.True(DeviceAttach.SecureEquals(code + " ", code));
        Assert.False(DeviceAttach.SecureEquals(code, code + " "));
        Assert.False(DeviceAttach.SecureEquals("", ""));
        Assert.False(DeviceAttach.SecureEquals(code, "x" + code));
    }

    [Fact]
    public void TenAttemptsInAMinuteLockOutUntilTheWindowEnds()
    {
        // Nine attempts within ten seconds stay under the limit and the tenth trips it. Limits are
        // kept per key, and the lock ends exactly one minute after the first attempt.
        var limiter = new DeviceAttach.AttemptLimiter();
        var start = new DateTime(2026, 1, 1, 12, 0, 0);
        for (int i = 0; i < 9; i++) limiter.RecordAttempt("tablet", start.AddSeconds(i));
        Assert.False(limiter.IsLimited("tablet", start.AddSeconds(10)));
        limiter.RecordAttempt("tablet", start.AddSeconds(10));
        Assert.True(limiter.IsLimited("tablet", start.AddSeconds(30)));
        Assert.False(limiter.IsLimited("other", start.AddSeconds(30)));
        Assert.False(limiter.IsLimited("tablet", start.AddMinutes(1)));
    }
}

public class CountdownTests
{
    [Fact]
    public void CountdownCarriesRoundedSecondsIntoMinutes()
    {
        string sep = App.Text.StringTable.LoadString868(), format = App.Text.StringTable.LoadString90();
        // 119.2 s must show as 2 and 0, not 1 and 59, so the fraction is taken up and a full 60
        // carries into the minutes. 64.5 s shows as 1 and 5.
        Assert.Equal("2" + sep + 0.ToString(format), IsiAlignmentTracker.FormatCountdown(TimeSpan.FromSeconds(119.2)));
        Assert.Equal("1" + sep + 5.ToString(format), IsiAlignmentTracker.FormatCountdown(TimeSpan.FromSeconds(64.5)));
    }
}

public class UpdateManifestTests
{
    static string TempFile(byte[] bytes)
    {
        // GetTempFileName creates the file. The test deletes it at the end.
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public void DownloadedInstallerIsCheckedBySizeAndHash()
    {
        byte[] bytes = [1, 2, 3, 4, 5];
        string path = TempFile(bytes);
        // The expected hash is lower-case hex with no dashes.
        string hash = BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        var info = new UpdateInfo("1.2.0", null, "https://example.org/setup" + App.Text.StringTable.aeh(), hash, null) { Size = 5 };
        Assert.True(info.MatchesFileSize(path));
        Assert.True(info.VerifyHash(path));
        Assert.False((info with { Size = 6 }).MatchesFileSize(path));
        Assert.False((info with { Sha256 = new string('0', 64) }).VerifyHash(path));
        Assert.False(info.VerifyHash(path + ".missing"));
        // With no Size set the size check passes, but a missing file always fails the hash check.
        Assert.True((info with { Size = null }).MatchesFileSize(path));
        File.Delete(path);
    }

    [Fact]
    public void OnlyAnHttpsInstallerOfTheExpectedKindWithAHashCanBeInstalled()
    {
        var info = new UpdateInfo("1.2.0", null, "https://example.org/setup" + App.Text.StringTable.aeh(), App.Text.StringTable.aeI(), null);
        Assert.True(info.CanInstall);
        // An http URL, another file kind or a missing hash each make the installer refused.
        Assert.False((info with { Installer = "http://example.org/setup" + App.Text.StringTable.aeh() }).CanInstall);
        Assert.False((info with { Installer = "https://example.org/setup.zip" }).CanInstall);
        Assert.False((info with { Sha256 = null }).CanInstall);
    }

    [Fact]
    public void ManifestWithoutAReadableVersionIsRefused()
    {
        // Text that is not JSON, an array, or an object without a version field all give null.
        Assert.Null(UpdateInfo.ParseJson("not json"));
        Assert.Null(UpdateInfo.ParseJson("[]"));
        Assert.Null(UpdateInfo.ParseJson($"{{\"{App.Text.StringTable.aef()}\": \"https://example.org\"}}"));
    }

    [Fact]
    public void ReleaseNotesSplitIntoVersionsAndSections()
    {
        string h = App.Text.StringTable.aek(), bullet = App.Text.StringTable.ael();
        // An indented line continues the bullet above it, and a blank line ends a version.
        // Whitespace-only input gives no entries.
        var entries = UpdateInfo.ParseChangelog($"{h} 1.2\n{bullet} first\n  continued\n{bullet} second\n\n{h} 1.1\n{bullet} fix");
        Assert.Equal(["1.2", "1.1"], entries.Select(e => e.Label));
        var items = Assert.Single(entries[0].Groups).Items;
        Assert.Equal(2, items.Count);
        Assert.EndsWith("continued", items[0]);
        Assert.Empty(UpdateInfo.ParseChangelog("  "));
    }

    [Fact]
    public void UpdateStepFollowsTheSetting()
    {
        // Under QH, a missing version means quit and a known version means install. LoadString165
        // quits unless the third argument is true. An unknown setting asks the user.
        Assert.Equal(UpdatePolicy.Step.Quit, UpdatePolicy.ChooseStep(App.Text.StringTable.QH(), null));
        Assert.Equal(UpdatePolicy.Step.Install, UpdatePolicy.ChooseStep(App.Text.StringTable.QH(), "1.2"));
        Assert.Equal(UpdatePolicy.Step.Quit, UpdatePolicy.ChooseStep(App.Text.StringTable.LoadString165(), "1.2"));
        Assert.Equal(UpdatePolicy.Step.Ask, UpdatePolicy.ChooseStep("unknown", "1.2"));
        Assert.Equal(UpdatePolicy.Step.Install, UpdatePolicy.ChooseStep(App.Text.StringTable.LoadString165(), "1.2", true));
    }
}

public class InstallLocatorTests
{
    [Fact]
    public void InstallAndCommunityFolderAreFoundFromTheSimulatorConfig()
    {
        // Both subfolders must exist. Once the second one is removed, the install is no longer
        // found.
        string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(Path.Combine(root, App.Text.StringTable.GetString2717()));
        Directory.CreateDirectory(Path.Combine(root, App.Text.StringTable.GetString2719()));
        var store = InstallLocator.EnumerateInstallCandidates().First();
        // Only the first candidate's config file returns content; every other path reads as
        // absent.
        string? Read(string path) => path == store.UserCfgPath ? $"other line\r\n{App.Text.StringTable.GetString2716()} \"{root}\"\r\n" : null;
        var install = Assert.Single(InstallLocator.FindInstalls(Read, Directory.Exists));
        Assert.Equal(Path.Combine(root, App.Text.StringTable.GetString2717()), install.Community);
        Assert.True(install.FromUserCfg);
        Assert.Equal(install.Community, InstallLocator.ChooseCommunityPath([install], ZalmeVex.Core.SimEdition.Unknown, null, Directory.Exists));
        // An explicit path given as the third argument wins over the found community folder.
        Assert.Equal(root, InstallLocator.ChooseCommunityPath([install], ZalmeVex.Core.SimEdition.Unknown, root, Directory.Exists));
        Directory.Delete(Path.Combine(root, App.Text.StringTable.GetString2719()));
        Assert.Empty(InstallLocator.FindInstalls(Read, Directory.Exists));
        Directory.Delete(root, true);
    }
}

public class HandshakeTests
{
    [Fact]
    public void RequestHeadIsParsedIntoPathQueryAndHeaders()
    {
        string version = App.Text.StringTable.aCa();
        // A repeated query key keeps its first value. Both + and %20 decode to spaces, and header
        // names match without regard to case.
        var request = DeviceAttach.ParseRequest($"GET /a%20b?x=1&x=2&y=c+d {version}1.1\r\n{App.Text.StringTable.GetString3784()}: {App.Text.StringTable.GetString3785()}\r\nHost: here\r\n\r\n");
        Assert.NotNull(request);
        Assert.Equal("/a b", request.Path);
        Assert.Equal("1", request.Query["x"]);
        Assert.Equal("c d", request.Query["y"]);
        Assert.Equal("here", request.GetHeader("HOST"));
        Assert.True(request.IsWebSocket);
        // A path without a leading slash, or any protocol but the expected one, gives null.
        Assert.Null(DeviceAttach.ParseRequest($"GET a {version}1.1"));
        Assert.Null(DeviceAttach.ParseRequest("GET / FTP/1.0"));
    }

    [Fact]
    public void OnlyThePagesOwnOriginMayWrite()
    {
        // An empty origin is allowed, and host and port compare without regard to case.
        // NextSequence gives the five ports that follow the one given.
        Assert.True(DeviceAttach.IsAllowedOrigin("", "localhost:8080"));
        Assert.True(DeviceAttach.IsAllowedOrigin(App.Text.StringTable.abx() + "LOCALHOST:8080", "localhost:8080"));
        Assert.False(DeviceAttach.IsAllowedOrigin(App.Text.StringTable.abx() + "evil:8080", "localhost:8080"));
        Assert.Equal([8081, 8082, 8083, 8084, 8085], DeviceAttach.NextSequence(8080));
    }
}

public class FeedTests
{
    [Fact]
    public void AirportCoordinatesAreReadFromTheFeed()
    {
        // A coordinate written as a string is accepted. A missing field, malformed JSON or an
        // empty array gives null.
        var json = $"[{{\"{App.Text.StringTable.oH()}\": 49.01, \"{App.Text.StringTable.oh()}\": \"2.55\", \"{App.Text.StringTable.agA()}\": 392}}]";
        Assert.Equal((49.01, 2.55, (double?)392), FeedParser.ParseCoordinates(json));
        Assert.Null(FeedParser.ParseCoordinates($"{{\"{App.Text.StringTable.oH()}\": 49}}"));
        Assert.Null(FeedParser.ParseCoordinates("{"));
        Assert.Null(FeedParser.ParseCoordinates("[]"));
    }

    [Fact]
    public void AtisStationsAreListedAndLookedUpByAirport()
    {
        string T(Func<string> name) => name();
        // Station codes are upper-cased. Parts are trimmed, blank parts dropped and the rest
        // joined by a space, and a station with no parts is left out.
        var json = $"{{\"{T(App.Text.StringTable.agb)}\": [{{\"{T(App.Text.StringTable.vN)}\": \"lfpg\", \"{T(App.Text.StringTable.agC)}\": [\" A \", \" \", \"B\"], \"{T(App.Text.StringTable.agc)}\": \"K\"}}, {{\"{T(App.Text.StringTable.vN)}\": \"LFPO\", \"{T(App.Text.StringTable.agC)}\": []}}]}}";
        var list = FeedParser.ParseAtisDirectory(json);
        Assert.Equal(("A B", (string?)"K"), list["LFPG"]);
        Assert.False(list.ContainsKey("LFPO"));
        string plain = "LFPG" + App.Text.StringTable.agd();
        var withPlain = new Dictionary<string, (string, string?)> { [plain] = ("plain", null) };
        // The airport is trimmed and upper-cased before lookup. With the flag true, a departure
        // entry is preferred over the plain one.
        Assert.Equal(("plain", (string?)null), FeedParser.LookupAtis(withPlain, " lfpg ", true));
        string departure = "LFPG" + App.Text.StringTable.LoadString275() + App.Text.StringTable.Ya() + App.Text.StringTable.agd();
        withPlain[departure] = ("dep", "D");
        Assert.Equal(("dep", (string?)"D"), FeedParser.LookupAtis(withPlain, "LFPG", true));
        Assert.Null(FeedParser.LookupAtis(withPlain, "EGLL", true));
        Assert.Empty(FeedParser.ParseAtisDirectory("nope"));
    }

    [Fact]
    public void TransitionAltitudeComesFromNavdataWhenNoLevelIsGiven()
    {
        // 3000 m is 9842.5 ft, which rounds to 9800. 1000 m is 3280.8 ft, which gives 3300. 500 m
        // gives null.
        Assert.Equal(9800, AltitudeParser.MetersToRoundedFeet(3000));
        Assert.Null(AltitudeParser.MetersToRoundedFeet(500));
        Assert.Equal(3300, AltitudeParser.PickValidAltitude(1000, 9000));
        var nav = AltitudeParser.ParseNavDataJson($"{{\"{App.Text.StringTable.vb()}\": \" lfpg \", \"{App.Text.StringTable.acD()}\": 1000}}");
        // The ident is trimmed and upper-cased. Without the altitude field the result is null.
        Assert.Equal(("LFPG", 1000d, 0d), nav);
        Assert.Null(AltitudeParser.ParseNavDataJson($"{{\"{App.Text.StringTable.vb()}\": \"LFPG\"}}"));
        var parser = new AltitudeParser();
        // Each airport answers only once, so a repeat for LFPG gives null while EGLL still
        // answers.
        Assert.Equal((3300d, App.Text.StringTable.acE()), parser.ResolveAltitude("LFPG", "", (1000, 0)));
        Assert.Null(parser.ResolveAltitude("LFPG", "", (1000, 0)));
        Assert.NotNull(parser.ResolveAltitude("EGLL", "", (1000, 0)));
    }
}

public class CacheTests
{
    [Fact]
    public void FoundValueIsKeptAndRememberedWhenTheLookupFails()
    {
        // The first lookup is kept for ten seconds. At 11 s the new lookup fails, so the last
        // found value is returned and FromMemory is set.
        var answers = new Queue<string?>(["C:\\Community", null]);
        int lookups = 0;
        var cache = new RefreshingCache(() => { lookups++; return answers.Dequeue(); }, path => path.Length > 0);
        var now = new DateTime(2026, 1, 1);
        Assert.Equal("C:\\Community", cache.GetValue(now));
        Assert.Equal("C:\\Community", cache.GetValue(now.AddSeconds(5)));
        Assert.Equal(1, lookups);
        Assert.Equal("C:\\Community", cache.GetValue(now.AddSeconds(11)));
        Assert.True(cache.FromMemory);
        Assert.Equal(2, lookups);
    }

    [Fact]
    public void PendingCodesAreHandedOutOnlyAfterARemovalAndAtMostFourTimes()
    {
        // A code added before any Remove is discarded. After a Remove, a new code is not ready at
        // 1 s. Between 2 and 10 s it is handed out three times with one log line, and then nothing
        // is left waiting.
        var store = new PendingCodeStore();
        var t = new DateTime(2026, 1, 1);
        store.Add("a", "payload", "label", t);
        Assert.Empty(store.TakeReady(t.AddSeconds(3), false));
        Assert.Empty(store.TakeReady(t.AddSeconds(11), false));
        Assert.Equal(0, store.Waiting);
        store.Remove("none");
        store.Add("b", "payload", "label", t);
        Assert.Empty(store.TakeReady(t.AddSeconds(1), false));
        var log = new List<string>();
        int handed = 0;
        for (int i = 1; i <= 5; i++) handed += store.TakeReady(t.AddSeconds(2 * i), false, log.Add).Count;
        Assert.Equal(3, handed);
        Assert.Single(log);
        Assert.Equal(0, store.Waiting);
    }
}

public class LandingBriefingTests
{
    [Fact]
    public void EachHeardCalloutIsSaidOnceUntilReset()
    {
        var wind = new MetarReport { Valid = true, WindDirection = 270, WindSpeedKt = 20 };
        var progress = new FlightProgress { DepartureMetar = wind, DestinationMetar = wind };
        progress.Briefing.TakeoffRunway = "24";
        progress.Briefing.Approach = "ILS RWY 24";
        var heard = new[] { StringTable.LoadString1424(), StringTable.LoadString723(), StringTable.LoadString1584() }
            .Select(id => new CalloutMessage(TimeSpan.Zero, Speaker.FirstOfficer, id, "")).ToList();
        var briefing = new LandingBriefing();
        // Each call feeds one second of cruise with the LoadString5 reading at 0. After five
        // seconds the four lines appear in order, and after Reset a single call repeats all four.
        void Airborne(int second) => briefing.CheckBriefing(new AircraftState(TimeSpan.FromSeconds(second),
            new Dictionary<string, double> { [StringTable.LoadString5()] = 0 }), FlightPhase.Cruise, progress, null, null, heard);
        for (int second = 0; second < 5; second++) Airborne(second);
        string[] ids = [StringTable.GetString2728(), StringTable.GetString2731(), StringTable.GetString2732(), StringTable.GetString2733()];
        Assert.Equal(ids, briefing.Lines.Select(l => l.Id));
        briefing.Reset();
        Airborne(5);
        Assert.Equal(ids.Concat(ids), briefing.Lines.Select(l => l.Id));
    }
}
