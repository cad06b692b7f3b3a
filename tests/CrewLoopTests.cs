using System.Reflection;
using System.Runtime.Serialization;
using System.Text.Json;
using Advisories;
using Aircraft.CabinSound;
using Commands;
using App;
using App.Efb;
using App.Text;
using ZalmeVex.Core;
using Xunit;

/// <summary>
/// The crew controller's loop with a hub made test-side. The hub's constructor makes its fields,
/// then throws when it adds the stand-in address prefix, so it is run on an uninitialized object and
/// the throw is caught: nothing listens, and the test puts the bridge's and the pages' messages in its
/// inbox. Each step of the loop is one simulator second (its last-step time is moved back a second),
/// and publishes the dashboard (its once-a-second limit is lifted). The dashboard shows the real
/// clock: the simulator clock's time format is a hidden string, which a time span cannot take.
/// </summary>
sealed class CrewLoop
{
    public readonly BridgeServer Hub = (BridgeServer)FormatterServices.GetUninitializedObject(typeof(BridgeServer));
    public readonly CrewController Crew;
    public readonly List<string> Log = new();
    public readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public CrewLoop(Settings? settings = null, Func<BridgeServer, IBridge>? bridge = null)
    {
        try { typeof(BridgeServer).GetConstructors()[0].Invoke(Hub, [Folder, 0]); } catch (TargetInvocationException) { }
        Directory.CreateDirectory(Folder);
        settings ??= new Settings();
        settings.Clock = "real";
        Crew = new CrewController(settings, bridge?.Invoke(Hub) ?? new SimulatorBridge(Hub), Hub, new RoutingClient(_ => { }), line => { lock (Log) Log.Add(line); })
        {
            SettingsPath = Path.Combine(Folder, "settings.json"),
            RecordingsFolder = Path.Combine(Folder, "recordings"),
        };
    }

    public void Step(int seconds = 1)
    {
        for (int i = 0; i < seconds; i++)
        {
            typeof(CrewController).GetField("lastTick", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(Crew, DateTime.UtcNow.AddSeconds(-1));
            typeof(CrewController).GetField("lastPublished", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(Crew, DateTime.MinValue);
            // A step that throws is logged and the next one goes on, as the program's loop does.
            try { typeof(CrewController).GetMethod("Tick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(Crew, null); }
            catch (TargetInvocationException e) { lock (Log) Log.Add(e.InnerException!.Message); }
        }
    }

    /// <summary>The crew's session, read to see what it did.</summary>
    public CopilotSession State => (CopilotSession)typeof(CrewController).GetField("state", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Crew)!;

    /// <summary>A spoken order as voice control hands it on: push-to-talk down, then the phrase heard.</summary>
    public void Say(string phrase)
    {
        Crew.EnqueueCommand(StringTable.GetText260(), StringTable.IL());
        Crew.EnqueueCommand(StringTable.GetText262(), phrase);
    }

    public void FromBridge(string json) => Hub.Inbox.Enqueue((StringTable.GetText229(), json));

    /// <summary>The bridge's reply, which tells that the simulator is ready.</summary>
    public void Reply() => FromBridge($"{{\"{StringTable.GetText395()}\": \"{StringTable.GetText396()}\"}}");

    public void Values(params (string Key, double Value)[] values)
    {
        foreach (var (key, value) in values)
            FromBridge($"{{\"{StringTable.GetText416()}\": \"{key}\", \"{StringTable.GetText417()}\": {value}}}");
    }

    /// <summary>A page's action, as the pages send it.</summary>
    public void Action(string action, string? a2 = null, object? args = null) =>
        Hub.Inbox.Enqueue((StringTable.GetText275(), JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            [StringTable.GetText426()] = action, [StringTable.GetText427()] = a2, [StringTable.GetText429()] = args,
        })));

    public void Setting(string name, object value) => Action(StringTable.ActionSetting(), name, value);

    /// <summary>A parked aircraft at the gate, battery on, engines off.</summary>
    public static readonly (string, double)[] AtGate =
    [
        (StringTable.LoadString5(), 1), (StringTable.LoadString17(), 1), (StringTable.LoadString1463(), 2), (StringTable.LoadString3(), 100),
        (StringTable.LoadString0(), 0), (StringTable.LoadString1(), 0), (StringTable.LoadString18(), 0), (StringTable.LoadString19(), 0),
        (StringTable.LoadString20(), 0), (StringTable.LoadString30(), 0),
    ];
}

/// <summary>A simulator connection that keeps the codes the crew sends.</summary>
sealed class RecordingBridge : IBridge
{
    public readonly List<string> Sent = new();
    public bool SendCommand(string code) { Sent.Add(code); return true; }
    public bool Connected => true;
    public string Status => "recording";
}

[Collection("program folders")]
public class CrewLoopTests
{
    [Fact]
    public void ANamedBridgesReplyMakesTheCrewReadyAndItsValuesAreRead()
    {
        var loop = new CrewLoop();
        loop.Crew.RecordKeys = [StringTable.LoadString3()];
        loop.Values(CrewLoop.AtGate);
        loop.Step(2);
        Assert.DoesNotContain(StringTable.SimReady(), loop.Log);
        loop.Reply();
        loop.Values((StringTable.LoadString3(), 1234));
        loop.Step(2);
        Assert.Single(loop.Log, StringTable.SimReady());
        string recording = Assert.Single(Directory.GetDirectories(loop.Crew.RecordingsFolder!));
        Assert.Contains(",1234", File.ReadAllText(Path.Combine(recording, "data.csv")));
    }

    [Fact]
    public void SettingsFromThePagesReachTheCrewAndAreShownBack()
    {
        bool Awaits(bool answer)
        {
            var loop = new CrewLoop();
            loop.Setting(nameof(Settings.AnswerChecklists), answer);
            loop.Setting(nameof(Settings.AnswerAllChecklists), true);
            loop.Reply();
            loop.Values(CrewLoop.AtGate);
            bool awaiting = false;
            for (int second = 0; second < 120 && !awaiting; second++)
            {
                loop.Step();
                awaiting = loop.Hub.LandingPage.Contains(StringTable.aHC());
            }
            Assert.Contains($"\"{nameof(Settings.AnswerChecklists)}\":{(answer ? "true" : "false")}", loop.Hub.LandingPage);
            return awaiting;
        }
        Assert.True(Awaits(true));
        Assert.False(Awaits(false));
    }

    [Fact]
    public void SpokenOrdersOfEachKindAreCarriedOut()
    {
        var loop = new CrewLoop();
        loop.Reply();
        loop.Values(CrewLoop.AtGate);
        loop.Step();
        string id = loop.State.Checklists.View!.Id;
        Assert.Equal(ChecklistStage.Offered, loop.State.Checklists.View.Stage);
        // Confirmed at once, before the first officer would take it as confirmed.
        loop.Say(StringTable.GetString3272());
        loop.Step();
        Assert.Equal(ChecklistStage.Reading, loop.State.Checklists.View!.Stage);
        loop.Say(StringTable.LoadString1931());
        loop.Step();
        Assert.True(loop.State.Checklists.OnStandby);
        loop.Say(StringTable.GetString3276());
        loop.Step();
        Assert.False(loop.State.Checklists.OnStandby);
        loop.Say(StringTable.LoadString48());
        loop.Step();
        Assert.Contains(loop.State.Log.Lines, line => line.Id == StringTable.LoadString1490() && line.Text == StringTable.LoadString1491());
        for (int second = 0; second < 120 && !loop.State.Checklists.Outcome.ContainsKey(id); second++)
            loop.Step();
        Assert.Equal(ChecklistStage.Complete, loop.State.Checklists.Outcome[id]);
        // Gear orders are listened for only once the seat belt signs are on (the switch at 0), the
        // advisory checklists only while they are off.
        string climb = ChecklistText.GetNameVariants(ChecklistRules.ClimbChecklist).First();
        loop.Values((StringTable.JN(), 1));
        loop.Step();
        Assert.DoesNotContain(StringTable.LoadString48().ToLowerInvariant(), loop.Crew.VoiceOrders);
        Assert.Contains(climb, loop.Crew.VoiceOrders);
        loop.Values((StringTable.JN(), 0));
        loop.Step();
        Assert.Contains(StringTable.LoadString48().ToLowerInvariant(), loop.Crew.VoiceOrders);
        Assert.DoesNotContain(climb, loop.Crew.VoiceOrders);
    }

    [Fact]
    public void TheCabinAddOnWatchLogsAChangeAndTheCrewsFuelNoticeReachesTheDashboard()
    {
        var loop = new CrewLoop();
        loop.Reply();
        loop.Values((StringTable.LoadString5(), 0), (StringTable.LoadString3(), 35000), (Var.Latitude, 10), (Var.Longitude, 10.01), (Var.OverFuelQuantity, 9100),
            (StringTable.LoadString247(), 1));
        loop.Step();
        // The plan would come from the flight planner; here it is handed to the crew directly.
        loop.State.Checklists.Context.Plan = new FlightPlan
        {
            Fixes = [new PlanFix("AAA", 10, 10, 35000, "", null, false, 9000, null, null), new PlanFix("BBB", 10, 11, 35000, "", null, false, 8000, null, 7800)],
        };
        loop.State.CabinAddon.Running = true;
        loop.Step();
        loop.Values((Var.Longitude, 11.0), (Var.OverFuelQuantity, 7000), (StringTable.LoadString247(), 3));
        loop.Step();
        Assert.Contains(loop.Log, line => line.StartsWith(StringTable.LoadString334()));
        Assert.Contains("below minimum required at BBB", loop.Hub.LandingPage);
    }
}

/// <summary>The programmed pause, armed from the settings as the crew applies them, on a made flight through the crew loop.</summary>
[Collection("program folders")]
public class CrewPauseTests
{
    readonly RecordingBridge bridge = new();

    CrewLoop Cruising(string mode, string value, int nm = 100)
    {
        var loop = new CrewLoop(new Settings { PauseAt = mode, PauseAtValue = value, PauseAtNm = nm }, _ => bridge);
        loop.Reply();
        loop.Values((StringTable.LoadString5(), 0), (StringTable.LoadString3(), 35000), (StringTable.LoadString4(), 0), (StringTable.LoadString0(), 250),
            (StringTable.LoadString1(), 450), (Var.Latitude, 10), (Var.Longitude, 10));
        loop.Step();
        // The plan would come from the flight planner; here it is handed to the crew as the program hands it on.
        loop.State.Checklists.Context.Plan = new FlightPlan { Destination = "DEST", DestinationLat = 10, DestinationLon = 12 };
        loop.State.ApplyPlan();
        return loop;
    }

    [Fact]
    public void AFlightCrossingTheDistanceFromTheAirportIsPausedOnce()
    {
        var loop = Cruising("Airport", "dest", 60);
        foreach (double lon in new[] { 10.9, 11.0, 11.1, 11.2 })
        {
            loop.Values((Var.Longitude, lon));
            loop.Step();
        }
        var pause = Assert.Single(loop.State.Pauses.Pauses);
        Assert.StartsWith(StringTable.DistancePausePrefix(), pause.Why);
        Assert.Single(bridge.Sent, StringTable.PauseSimCommand());
        Assert.Contains(StringTable.PausedPrefix(), loop.Hub.LandingPage);
    }

    [Fact]
    public void TheZuluTimeSetPausesWhenTheSimulatorClockPassesIt()
    {
        var loop = Cruising("Zulu", "1200z");
        foreach (double seconds in new[] { 43190, 43195, 43201, 43210 })
        {
            loop.Values((StringTable.SimTimeKey(), seconds));
            loop.Step();
        }
        Assert.StartsWith(StringTable.ZuluPausePrefix(), Assert.Single(loop.State.Pauses.Pauses).Why);
    }

    [Fact]
    public void AWaypointNotInThePlanIsToldOnceAndNothingPauses()
    {
        var loop = Cruising("Waypoint", "nope");
        loop.Step(3);
        Assert.Single(loop.State.Pauses.Notices, notice => notice.StartsWith(StringTable.WaypointNotFoundPrefix()));
        Assert.Contains(StringTable.WaypointNotFoundPrefix() + "NOPE", loop.Hub.LandingPage);
        Assert.Empty(loop.State.Pauses.Pauses);
    }
}

/// <summary>The crew loop's own pieces: codes to the simulator, save points, and a recorded flight played back.</summary>
[Collection("program folders")]
public class CrewLoopPartsTests
{
    [Fact]
    public void EachAirportIsGivenTheAtisForItsEndOfTheFlight()
    {
        var loop = new CrewLoop(new Settings { VatsimAtis = true });
        // The ATIS index's address is a hidden string, which cannot be fetched here: the index is put
        // in the crew's client's cache, where a fetch leaves it.
        string Key(string code, string end) => code + StringTable.LoadString275() + end + StringTable.agd();
        var index = new Dictionary<string, (string?, string?)>
        {
            [Key("LFPG", StringTable.Ya())] = ("LFPG departure", null), [Key("LFPG", StringTable.agD())] = ("LFPG arrival", null),
            [Key("EGLL", StringTable.Ya())] = ("EGLL departure", null), [Key("EGLL", StringTable.agD())] = ("EGLL arrival", null),
        };
        object Field(object owner, string name) => owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;
        object client = Field(loop.Crew, "client");
        typeof(RoutingClient).GetField("indexCache", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(client, index);
        typeof(RoutingClient).GetField("indexCachedAt", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(client, DateTime.UtcNow);
        loop.Reply();
        loop.Values(CrewLoop.AtGate);
        // Empty reports keep the weather's status line off the clock's time format, a hidden string.
        loop.State.Checklists.Context.Plan = new FlightPlan { Origin = "LFPG", Destination = "EGLL", OriginMetar = "", DestinationMetar = "" };
        var atis = ((BriefingState)Field(loop.Crew, "board")).Atis;
        for (int i = 0; i < 100 && atis.Count < 2; i++) { loop.Step(); Thread.Sleep(20); }
        Assert.Equal("LFPG departure", atis["LFPG"].MetarHuman);
        Assert.Equal("EGLL arrival", atis["EGLL"].MetarHuman);
    }

    [Fact]
    public void ASquawkOrderSendsItsCodeToTheSimulator()
    {
        var bridge = new RecordingBridge();
        var loop = new CrewLoop(bridge: _ => bridge);
        loop.Reply();
        loop.Values(CrewLoop.AtGate);
        loop.Step();
        // With the stand-in strings the spoken digits do not match the grammar (the names are not
        // lower case), so the order is handed to the crew as the recognizer would make it.
        loop.State.ExecuteCommand(new SquawkCommand("1200"), loop.State.LastState!);
        loop.Step();
        Assert.Contains("4608" + StringTable.LoadString1502(), bridge.Sent);
    }

    [Fact]
    public void AFlightSavedBeforeARestartIsOfferedAndRestoredAndAnotherPlansIsRefused()
    {
        (string, double)[] cruising = [(StringTable.LoadString5(), 0), (StringTable.LoadString3(), 35000), (StringTable.LoadString1522(), 10), (StringTable.LoadString1523(), 10)];
        CrewLoop Flying(string origin, int saveMinutes, string? snapshot = null, double lon = 10)
        {
            var loop = new CrewLoop(new Settings { SavePoints = true, SavePointMinutes = saveMinutes });
            if (snapshot != null)
                File.Copy(snapshot, Path.Combine(loop.Folder, StringTable.GetText583()));
            loop.Reply();
            loop.Values(cruising);
            loop.Values((StringTable.LoadString1523(), lon));
            // The plan would come from the flight planner; here it is handed to the crew directly.
            loop.State.Checklists.Context.Plan = new FlightPlan { Origin = origin, Destination = "BBB" };
            loop.Step();
            return loop;
        }
        var before = Flying("AAA", 0);
        string saved = Path.Combine(before.Folder, StringTable.GetText583());
        Assert.Contains("35000", File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(before.Folder, StringTable.GetText582())))));
        // Restarted with another plan, the saved flight is refused with its reason.
        Assert.Contains(StringTable.GetText597() + StringTable.LoadString2313(), Flying("CCC", 10, saved).Hub.LandingPage);
        // Far from the saved point, the airborne flight is offered to be taken up there.
        Assert.Contains(StringTable.GetText596(), Flying("AAA", 10, saved, lon: 12).Hub.LandingPage);
        // With this plan, at the saved point, it is offered, and restored once the simulator has settled.
        var after = Flying("AAA", 10, saved);
        Assert.Contains(StringTable.GetText595(), after.Hub.LandingPage);
        after.Action(StringTable.ActionRestoreFlight());
        // (The first step throws, at the weather's time format with the stand-in strings.)
        after.Step(2);
        Assert.DoesNotContain(StringTable.GetText595(), after.Hub.LandingPage);
        Assert.DoesNotContain(after.State.Journal, entry => entry.Text == StringTable.LoadString1552());
        after.Values(("BRAKE PARKING INDICATOR", 2));
        after.Step(6);
        Assert.Contains(after.State.Journal, entry => entry.Text == StringTable.LoadString1552());
    }

    [Fact]
    public void AClimbIsTracedOnTheFlightScreenAndARestoredSavePointKeepsItsTraceAndRecording()
    {
        // Climbing at 16 times the sim rate, each step is 16 sim seconds: the trace takes a point a
        // minute. The position is given under the dashboard's names and under the save point's.
        var plan = new FlightPlan { Origin = "AAA", Destination = "BBB", Fixes =
            [new PlanFix("AAA", 10, 9.5, 0, "", null, false, null, 0, null), new PlanFix("BBB", 10, 11, 35000, "", null, false, null, 3600, null)] };
        CrewLoop Flying(int saveMinutes)
        {
            var loop = new CrewLoop(new Settings { SavePoints = true, SavePointMinutes = saveMinutes });
            loop.Reply();
            loop.Values((StringTable.LoadString5(), 0), (StringTable.LoadString3(), 8000), (StringTable.oH(), 10), (StringTable.oh(), 10),
                (StringTable.LoadString1522(), 10), (StringTable.LoadString1523(), 10), (StringTable.LoadString12(), 16));
            loop.State.Checklists.Context.Plan = plan;
            return loop;
        }
        JsonElement Page(CrewLoop loop, string field) => JsonDocument.Parse(loop.Hub.LandingPage).RootElement.GetProperty(field);
        var before = Flying(0);
        before.Step(LogWriter.ShortRunRowLimit + 2);
        JsonElement trace = Page(before, StringTable.ahg());
        Assert.Equal(31, trace.GetArrayLength());
        Assert.Equal(31, Page(before, StringTable.ahV()).GetProperty(StringTable.aIu()).GetArrayLength());
        Assert.Equal(2, Page(before, StringTable.ahu()).GetArrayLength());
        string data = Path.Combine(Assert.Single(Directory.GetDirectories(before.Crew.RecordingsFolder!)), "data.csv");
        int rows = File.ReadAllLines(data).Length;
        // The first run ends, its recording long enough to be kept. Restarted, the saved flight is
        // restored once the simulator has settled there.
        before.Crew.StopRecording();
        var after = Flying(10);
        File.Copy(Path.Combine(before.Folder, StringTable.GetText583()), Path.Combine(after.Folder, StringTable.GetText583()));
        after.Step();
        after.Action(StringTable.ActionRestoreFlight());
        // (The first step throws, at the weather's time format with the stand-in strings.)
        after.Step(2);
        after.Values(("BRAKE PARKING INDICATOR", 2));
        after.Step(6);
        Assert.Contains(after.State.Journal, entry => entry.Text == StringTable.LoadString1552());
        Assert.Equal(trace.ToString(), Page(after, StringTable.ahg()).ToString());
        // The same recording went on: the resumed log counts as long and is kept.
        after.Crew.StopRecording();
        Assert.True(File.ReadAllLines(data).Length > rows);
    }

    [Fact]
    public void AShortRecordingIsDeletedWhenItEndsAndALongOneIsKept()
    {
        string Recorded(int seconds)
        {
            var loop = new CrewLoop();
            loop.Reply();
            loop.Values(CrewLoop.AtGate);
            loop.Step(seconds);
            string folder = Assert.Single(Directory.GetDirectories(loop.Crew.RecordingsFolder!));
            loop.Crew.SetEnabled(false);
            return folder;
        }
        Assert.False(Directory.Exists(Recorded(5)));
        Assert.True(Directory.Exists(Recorded(LogWriter.ShortRunRowLimit + 1)));
    }

    [Fact]
    public void TheDashboardsRestockAndResumeButtonsReachTheCrew()
    {
        var bridge = new RecordingBridge();
        var loop = new CrewLoop(new Settings { CabinStock = StringTable.GetText291() }, _ => bridge);
        loop.Reply();
        loop.Values(CrewLoop.AtGate);
        // With a plan (handed to the crew directly) the plan card gives way to the restock card,
        // offered once every galley slot is used up; its button restocks.
        loop.State.Checklists.Context.Plan = new FlightPlan();
        foreach (bool food in new[] { true, false })
            for (int item = 1; item <= 12; item++)
                loop.Values((Aircraft.CabinSound.CabinSimulator.ComposeSlotKey(food, item), 2));
        loop.Step();
        Assert.Contains($"\"{StringTable.aHi()}\"", loop.Hub.LandingPage);
        loop.Action(StringTable.aHi());
        loop.Step();
        Assert.Contains(bridge.Sent, code => code.Contains(Aircraft.CabinSound.CabinSimulator.ComposeSlotKey(true, 12)));
        Assert.Contains(StringTable.LoadString668(), loop.Log);
        // The stopped notice's button resumes the crew.
        loop.Crew.EnqueueCommand(StringTable.GetText251(), null!);
        loop.Step();
        Assert.True(loop.Crew.Stopped);
        Assert.Contains($"\"{StringTable.ahb()}\"", loop.Hub.LandingPage);
        loop.Action(StringTable.ahb());
        loop.Step();
        Assert.False(loop.Crew.Stopped);
    }

    [Fact]
    public void ARecordedFlightIsPlayedBackThroughTheCrew()
    {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        using (var log = new LogWriter(folder, [StringTable.LoadString3(), StringTable.LoadString5()]))
            for (int second = 0; second < 3; second++)
                log.WriteSample(new AircraftState(TimeSpan.FromSeconds(100 + second), new Dictionary<string, double> { [StringTable.LoadString3()] = 5000 + second, [StringTable.LoadString5()] = 0 }));
        // The writer names its file in plain text, the reader by a hidden string (see CrewToolsTests).
        File.Copy(Path.Combine(folder, "data.csv"), Path.Combine(folder, StringTable.LoadString242()));
        // The bridge the start makes when it is given a recording folder.
        var loop = new CrewLoop(bridge: _ => new ReplayBridge(folder));
        loop.Step();
        Assert.Equal(5000, loop.State.LastState![StringTable.LoadString3()]);
        loop.Action(StringTable.ActionSeek(), null, 2);
        loop.Step(2);
        Assert.StartsWith(StringTable.ReplayStatus(), loop.Crew.Status);
        Assert.Equal(5002, loop.State.LastState![StringTable.LoadString3()]);
        // A played-back flight is not recorded again.
        Assert.False(Directory.Exists(loop.Crew.RecordingsFolder));
    }
}
