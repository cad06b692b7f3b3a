using System.Text.Json;
using Aircraft.CabinSound;
using App;
using App.Efb;
using App.Text;
using Xunit;

/// <summary>The crew controller without its hub, which the stand-in strings cannot make; commands go to a recording bridge.</summary>
[Collection("program folders")]
public class CrewControllerTests
{
    /// <summary>
    /// Each call gets its own random temp folder, so settings written by one test never reach
    /// another. The third constructor argument is null, so only members that leave it untouched can
    /// be called here.
    /// </summary>
    static (CrewController, RecordingBridge, string) Make()
    {
        string settingsPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
        var bridge = new RecordingBridge();
        // SettingsPath points at the temp file so that what SetEnabled saves can be read back with
        // Settings.Load.
        var crew = new CrewController(new Settings(), bridge, null!, new RoutingClient(_ => { }), _ => { }) { SettingsPath = settingsPath };
        return (crew, bridge, settingsPath);
    }

    [Fact]
    public void DisablingStopsTheFlightAndSavesItAndEnablingStartsAFreshOne()
    {
        var (crew, _, settingsPath) = Make();
        Assert.True(crew.Enabled);
        Assert.False(crew.Stopped);
        Assert.Equal(StringTable.GetText287(), crew.Status);
        int changes = 0;
        crew.StateChanged = () => changes++;
        // Disabling both stops the flight and persists Enabled = false. Enabling clears Stopped
        // and persists true again.
        crew.SetEnabled(false);
        Assert.True(crew.Stopped);
        Assert.False(Settings.Load(settingsPath).Enabled);
        Assert.Equal(StringTable.GetText271(), crew.Status);
        crew.SetEnabled(true);
        Assert.False(crew.Stopped);
        Assert.True(Settings.Load(settingsPath).Enabled);
        // At least one StateChanged per SetEnabled call. ">=" tolerates extra notifications.
        Assert.True(changes >= 2);
    }

    [Fact]
    public void AStoppedFlightSendsNothingUntilResumed()
    {
        var (crew, bridge, _) = Make();
        crew.StopFlight();
        // While stopped, QueueSimCommand refuses the command and returns false. After ResumeFlight
        // the same command is accepted and shows up in VoiceOrders.
        Assert.False(crew.QueueSimCommand("code"));
        crew.ResumeFlight();
        Assert.True(crew.QueueSimCommand("code"));
        Assert.NotEmpty(crew.VoiceOrders);
    }

    [Fact]
    public void VoiceSettingsReachTheCrewVoices()
    {
        var settings = new Settings { CrewVolume = 40, AttendantVolume = 70, HeadsetEffect = false, CaptainVoice = "deep" };
        // Voice is given a fresh PeerList so ApplyVoiceSettings has a target whose values can be
        // read back.
        var crew = new CrewController(settings, new RecordingBridge(), null!, new RoutingClient(_ => { }), _ => { }) { Voice = new PeerList() };
        crew.ApplyVoiceSettings();
        Assert.Equal(40, crew.Voice.Volume);
        Assert.Equal(70, crew.Voice.AttendantVolume);
        Assert.False(crew.Voice.Headset);
        Assert.Equal("deep", crew.Voice.Voices[ZalmeVex.Core.Speaker.Captain]);
    }

    [Fact]
    public void AnInstallableUpdateWaitsAndOthersAreOnlyReported()
    {
        var (crew, _, _) = Make();
        // A result without update info leaves UpdateVersion null. Only a result carrying
        // UpdateInfo sets it.
        crew.HandleUpdateInfo(new App.UpdateChecker.UpdateResult(false, "up to date", null));
        Assert.Null(crew.UpdateVersion);
        var info = new Advisories.UpdateInfo("2.0.0", null, "https://example.org/setup" + StringTable.aeh(), StringTable.aeI(), null);
        crew.HandleUpdateInfo(new App.UpdateChecker.UpdateResult(true, "new", null, info));
        Assert.Equal("2.0.0", crew.UpdateVersion);
    }
}

public class CrewToolsTests
{
    [Fact]
    public void RecordedFlightIsPlayedBackAsItsTimeComes()
    {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        using (var log = new LogWriter(folder, ["ALT"]))
            for (int second = 0; second < 5; second++)
                log.WriteSample(new AircraftState(TimeSpan.FromSeconds(100 + second), new Dictionary<string, double> { ["ALT"] = 1000 + second }));
        // The writer names its file in plain text, the reader by a hidden string; with the stand-in
        // strings the two names differ, so the file is put under the reader's name as well.
        File.Copy(Path.Combine(folder, "data.csv"), Path.Combine(folder, StringTable.LoadString242()));
        // The log starts at 100 s, but Due takes time since the start of the replay. So 1.5 s
        // covers the samples at 100 and 101 s (ALT 1000 and 1001).
        var replay = new ReplayBridge(folder);
        Assert.True(replay.Connected);
        // A replay bridge reports every command as sent, so callers need no separate replay
        // branch.
        Assert.True(replay.SendCommand("ignored"));
        Assert.Equal([1000, 1001], replay.Due(TimeSpan.FromSeconds(1.5)).Select(s => s["ALT"]));
        // Samples already handed out are not returned again.
        Assert.Empty(replay.Due(TimeSpan.FromSeconds(1.6)));
        // After seeking 4 s into the recording at replay time 2 s, Due(2) yields only the sample
        // at 104 s, and the recording is then finished.
        replay.Seek(TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(2));
        Assert.Equal([1004], replay.Due(TimeSpan.FromSeconds(2)).Select(s => s["ALT"]));
        Assert.True(replay.Finished);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void RunwaysOfAnAirportMessageGiveTheFinalTheAircraftIsOn()
    {
        string Runway(string name, double lat, double lon, double heading) =>
            $"{{\"{StringTable.RunwayNameField()}\": \"{name}\", \"{StringTable.RunwayLatField()}\": {lat}, \"{StringTable.RunwayLonField()}\": {lon}, \"{StringTable.RunwayHeadingField()}\": {heading}}}";
        // The third runway is an empty object and must be dropped. The airport ident comes back
        // upper-cased.
        string json = $"{{\"{StringTable.GetText397()}\": \"lfpg\", \"{StringTable.RunwaysField()}\": [{Runway("09L", 49.0, 2.5, 90)}, {Runway("27R", 49.0, 2.6, 270)}, {{}}]}}";
        var (ident, list) = RunwayStore.Parse(json)!.Value;
        Assert.Equal("LFPG", ident);
        Assert.Equal(2, list.Count);
        var store = new RunwayStore();
        store.Set(ident, list);
        Assert.True(store.Has("lfpg"));
        AircraftState At(double lon, double heading) => new(TimeSpan.Zero, new Dictionary<string, double>
        {
            [StringTable.LoadString1522()] = 49.0, [StringTable.LoadString1523()] = lon, [StringTable.LoadString1549()] = heading,
        });
        // At 49° latitude, 0.1° of longitude is about 0.1 × 60 × cos 49° ≈ 3.9 nm. An aircraft
        // there on heading 88 is therefore about 4 nm out on the 09L final.
        var final = store.FindFinal(At(2.4, 88));
        Assert.Equal("09L", final!.Value.Item1.Designation);
        Assert.InRange(final.Value.Item2, 3.5, 4.5);
        // Facing the opposite way from 09L matches no final.
        Assert.Null(store.FindFinal(At(2.4, 270)));
        // At longitude 1.5 the aircraft is about 39 nm out, and no final is reported.
        Assert.Null(store.FindFinal(At(1.5, 90)));
        Assert.Null(RunwayStore.Parse("{}"));
    }

    [Fact]
    public void SpokenAnswersAreTakenOnlyWhileTheReplyWindowIsOpen()
    {
        var window = new ReplyWindow();
        var now = DateTime.UtcNow;
        // Before Begin, nothing is accepted and nothing expires.
        Assert.False(window.TryAccept(true, now, true));
        Assert.False(window.Expired(now));
        window.Begin();
        // A false first argument is refused even while the window is open.
        Assert.False(window.TryAccept(false, now, true));
        Assert.True(window.TryAccept(true, now.AddSeconds(10), true));
        // After the answer at 10 s, a second one at 11 s is refused.
        Assert.False(window.TryAccept(true, now.AddSeconds(11), true));
        window.Begin();
        Assert.True(window.Expired(now.AddSeconds(40)));
        Assert.False(window.TryAccept(true, now.AddSeconds(40), false));
    }

    [Fact]
    public void AnItemTheChecklistShowsAtItsTargetIsLeftAlone()
    {
        var ecl = new EclTracker();
        Assert.True(ecl.Allows("item"));
        ecl.Observe($"{{\"{StringTable.Po()}\": [{{\"{StringTable.PP()}\": \"item\", \"{StringTable.PQ()}\": {{\"{StateJson.TestItem}\": 2}}}}, {{\"{StringTable.PP()}\": \"other\", \"{StringTable.PQ()}\": {{\"{StateJson.TestItem}\": 1}}}}]}}");
        // The two items differ only in their StateJson.TestItem value. After the message, "item"
        // is no longer allowed and "other" still is.
        Assert.False(ecl.Allows("item"));
        Assert.True(ecl.Allows("other"));
    }
}
