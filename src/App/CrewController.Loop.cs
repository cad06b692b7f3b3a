using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;
using Advisories;
using Aircraft.CabinSound;
using App.Efb;
using App.Text;
using ZalmeVex.Core;

namespace App;

/// <summary>The crew controller's start, its main-loop step, the page actions and settings, and the status it publishes.</summary>
public sealed partial class CrewController
{
    private AircraftState? aircraft;
    private readonly PaxAmbience paxAmbience = new();
    private readonly CrewPaxAudio paxAudio = new();
    private readonly CabinSimulator cabinOutput = new();
    private readonly DialogueBuilder cabinAddonWatch = new();
    private int simCodesSent, compressionSent, compressionLogged, alertsClearedSeen;
    private readonly Dictionary<List<string>, List<string>> noticesSeen = new();
    private (PauseAtMode, string, int) armedPause;
    private MessageBuffer spokenLines = null!;
    private static readonly PropertyInfo[] settingProperties = typeof(Settings).GetProperties().Where(property => property.CanWrite).ToArray();
    private readonly Stopwatch replayClock = new();
    private ReadbackFormatter readback = new();
    private DateTime lastTick = DateTime.UtcNow;
    private DateTime lastPublished;
    private int linesShown;

    public CrewController(Settings settings, IBridge bridge, BridgeServer server, RoutingClient client, Action<string> log)
    {
        this.settings = settings;
        this.bridge = bridge;
        this.server = server;
        this.client = client;
        this.log = log;
        recordKeys = [];
        cabinEvents = new CabinAnnouncer();
        runways = new RunwayStore();
        procedures = new(StringComparer.OrdinalIgnoreCase);
        airportData = new(StringComparer.OrdinalIgnoreCase);
        transitions = new AltitudeParser();
        sessionClock = Stopwatch.StartNew();
        airportRequests = new(StringComparer.OrdinalIgnoreCase);
        board = new BriefingState { Version = UpdateChecker.Shown };
        replyWindow = new ReplyWindow();
        flightFeed = new FlightApi.MessageTracker();
        atisEntries = new();
        messages = new();
        voiceOrders = ChecklistText.BuildChecklist(FlightPhase.Unknown, true, ChecklistText.SortedPhraseList());
        announced = new();
        pendingCodes = new();
        commands = new();
        namesById = new();
        lastValues = new();
        mainThreadActions = new();
        reportedErrors = new();
        deviceList = new();
        inputDevices = new();
        scripts = new CruiseCheck();
        ecl = new EclTracker();
        pendingLines = new();
        pendingValues = new();
        noticeExpiry = new();
        seenKeys = new();
        enabled = settings.Enabled;
        stopped = !enabled;
        board.Disabled = board.Stopped = !enabled;
        (state, simState) = CreateState();
        if (settings.TabletAccess)
            mainThreadActions.Enqueue(RefreshTablet);
    }

    /// <summary>
    /// A fresh crew for a new flight, with the settings applied. The cursors into the crew's growing
    /// lists start again, so the new lists' first items are not skipped.
    /// </summary>
    private (CopilotSession, SimClock) CreateState()
    {
        var created = new CopilotSession(new PerformanceSettings(null, null, null, null, null, null, null), TransitionAltitudeInUse)
        {
            AirportApproaches = procedures,
            RunwayFinal = snapshot => runways.FindFinal(snapshot) != null,
            RunwayLinedUp = snapshot => runways.FindLinedUp(snapshot)?.Designation,
        };
        created.Callouts.TransitionLevel = created.Checklists.Context.TransitionLevel = TransitionLevelInUse;
        created.Steps.Mode = settings.StepMode;
        // The other cabin add-on runs the cabin while it stands in the Community folder.
        created.CabinAddon.Running = EfbInstaller.CabinAddon != null;
        ApplyCabinSettings(created);
        ApplyCrewSettings(created);
        readback = new ReadbackFormatter().CopyShownUuidFrom(readback);
        spokenLines = new MessageBuffer(created.Radio);
        commandsSent = stepsHandled = scenesHandled = writesHandled = 0;
        pauseIndex = linesShown = simCodesSent = compressionSent = compressionLogged = alertsClearedSeen = 0;
        noticesSeen.Clear();
        return (created, new SimClock());
    }

    /// <summary>One step of the main loop: the queued work, the hub's messages, then the crew on this sample.</summary>
    private void Tick()
    {
        while (mainThreadActions.TryDequeue(out Action? action))
            action();
        ProcessCommands();
        ProcessInbox();
        server.MaintainClients();
        while (messages.TryDequeue(out string? message))
            ShowNotice(message, StatusBuilder.NoticeLifetime.TotalSeconds);
        (bridge as SimulatorBridge)?.FlushQueue();
        if (bridge is ReplayBridge replay)
        {
            replayClock.Start();
            foreach (AircraftState sample in replay.Due(replayClock.Elapsed))
                foreach (string key in sample.GetVariableNames())
                    lastValues[key] = (++valueSequence, sample[key].ToString(CultureInfo.InvariantCulture));
        }
        DateTime now = DateTime.UtcNow;
        TimeSpan frame = now - lastTick;
        lastTick = now;
        aircraft = Snapshot(frame);
        // An older bridge sends no reply: its first values make the sim ready.
        if (aircraft != null)
            MarkSimReady();
        if (aircraft is { } snapshot && !stopped)
        {
            sessionTime = snapshot.TimeUtc;
            state.Advance(snapshot);
            phase = state.Phase.Phase;
            ShowCrewNotices(state.Fuel.Notices, state.Pauses.Notices, state.Alerts.Notices);
            if (!resumeOffered && state.Checklists.Context.Plan is { } plan)
                OfferSavePoint(snapshot, plan);
            if (lastRestored != null && settler.Update(snapshot))
            {
                state.RestoreState(lastRestored, snapshot);
                ResumeTrace(lastRestored);
                lastRestored = null;
            }
            for (; alertsClearedSeen < state.Alerts.Cleared.Count; alertsClearedSeen++)
                board.Notices.RemoveAll(new PrefixMatcher { Prefix = state.Alerts.Cleared[alertsClearedSeen] }.Matches);
            // The orders heard follow the phase and the mode: attended while the seat belt signs are on (the switch at 0, as the turbulence signs set it).
            var phaseState = (phase, snapshot.GetRoundedValue(StringTable.JN()) == 0);
            if (phaseState != lastPhaseState)
            {
                lastPhaseState = phaseState;
                voiceOrders = ChecklistText.BuildChecklist(phase, !phaseState.Item2, ChecklistText.SortedPhraseList());
            }
            WithRecorder(new EntryLogger { entry = snapshot }.WriteA);
            TraceFlight(snapshot);
            cabinOutput.Update(snapshot, phase, FlightPauseMonitor.GetSimTimeOfDay(snapshot).TotalHours);
            foreach (CrewPaxAudio.ClipRequest request in paxAudio.BuildClipRequests(snapshot, PaxSounds))
                Passengers?.PlayRandomPreset(request.Channel, request.ClipId.ToString(CultureInfo.InvariantCulture));
            Passengers?.SetGains(CrewPaxAudio.BuildChannelLevels(snapshot, PaxSounds, settings.PassengerVolume, stopped));
            var worker = new TickWorker { Owner = this, snapshot = snapshot };
            worker.SendFirstOfficerCommands();
            worker.PlayCabinSounds();
            worker.RunCabinOutput();
            cabinOutput.Commands.Clear();
            cabinOutput.Lines.Clear();
            cabinOutput.Announcements.Clear();
            cabinOutput.cueLog.Clear();
            cabinOutput.channelQueue.Clear();
            worker.LogWeights();
            worker.ResumeChecklists();
            worker.WatchCabinAddon();
            worker.UpdateAirports();
            worker.RunAttendant();
            worker.RunSteps();
            // The dashboard's plan and restock cards: no plan yet at the gate, the galley half empty.
            board.OfferSimBrief = phase == FlightPhase.AtGate && state.Checklists.Context.Plan == null;
            board.OfferRestock = cabinOutput.NeedsRestock(snapshot);
            // Each new pause is written to the recording and pauses the simulator.
            for (; pauseIndex < state.Pauses.Pauses.Count; pauseIndex++)
            {
                WithRecorder(new PauseLogger { Schedule = state.Pauses, Owner = this, snapshot = snapshot }.Write);
                Send(StringTable.PauseSimCommand());
            }
            // The aircraft's checklist card follows the crew: its state message tells which card is
            // shown, and the rows of what was read are ticked off on it.
            if (lastValues.TryGetValue(StringTable.GetText349(), out var card))
                readback.ApplyStateJson(card.Item2);
            if (settings.OpenChecklists)
                foreach (string json in readback.CollectReminders(state.Checklists, sessionTime))
                    server.SendToRole(StringTable.GetText229(), JsonSerializer.Serialize(new QuadMessage<string, string, string, bool>(StringTable.GetText348(), StringTable.GetText349(), json, false)));
            // The crew's lines wait while the radio is busy or the pilot speaks.
            for (; linesShown < state.Log.Lines.Count; linesShown++)
                if (!state.Log.Lines[linesShown].Silent)
                    spokenLines.AddMessages([state.Log.Lines[linesShown]]);
            board.Spoken.AddRange(spokenLines.Drain(snapshot));
            SaveFlightPoint(snapshot);
            // The pilot asked for a new flight: what was kept of this one is cleared and a fresh crew starts.
            if (state.WantsNewFlight)
            {
                ResetFlightData(true);
                ResetTransitions();
                (state, simState) = CreateState();
            }
            if (scripts.Running)
                RunScripts(false);
            ReadFlightFile();
            RequestWeather(false);
        }
        ExpireNotices();
        PublishStatus(false);
    }

    /// <summary>
    /// While save points are on, the crew's state is saved every SavePointMinutes among the save
    /// points RestoreSavePoint looks through, named by the time after their file pattern.
    /// </summary>
    private void SaveFlightPoint(AircraftState snapshot)
    {
        // Replays are never saved, as they are never recorded.
        if (!settings.SavePoints || bridge is ReplayBridge || DateTime.UtcNow - savedAt < TimeSpan.FromMinutes(settings.SavePointMinutes))
            return;
        savedAt = DateTime.UtcNow;
        FlightPlan? plan = state.Checklists.Context.Plan;
        savePoint = state.CaptureFlightSnapshot(snapshot, string.Concat(plan?.Origin, plan?.Destination), savedAt);
        savePoint.Profile = FlightBriefing.ToSeries(board.Profile);
        savePoint.AirborneS = board.Airborne?.TotalSeconds;
        savePoint.Recording = recorder?.Folder;
        try
        {
            Directory.CreateDirectory(SavePointsFolder);
            string name = StringTable.GetText592().Replace("*", savedAt.ToString(StringTable.GetText391()));
            string json = JsonSerializer.Serialize(savePoint);
            File.WriteAllText(Path.Combine(SavePointsFolder, name), json);
            // The flight's snapshot, offered after a restart until forgotten; the one from before is
            // kept until it was offered.
            if (resumeOffered && SnapshotPath is { } snapshotPath)
                File.WriteAllText(snapshotPath, json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log(StringTable.SavePointFailed() + ex.Message);
        }
    }

    /// <summary>
    /// The Flight screen's trace: the first airborne sample's time, then while airborne a point each
    /// minute of sim time (altitude and the distance along the plan's route), the last day of them kept.
    /// </summary>
    private void TraceFlight(AircraftState snapshot)
    {
        if (snapshot.OnGround)
            return;
        board.Airborne ??= snapshot.TimeUtc;
        // A sample without an altitude gives no point: the dashboard cannot send a NaN.
        if (double.IsNaN(snapshot.Altitude) || board.Profile.Count > 0 && snapshot.TimeUtc - board.Profile[^1].Item1 < TimeSpan.FromMinutes(1))
            return;
        FlightPlan? plan = state.Checklists.Context.Plan ?? board.Plan;
        double along = plan != null && snapshot.HasValidValue(StringTable.oH()) && snapshot.HasValidValue(StringTable.oh())
            && NavMath.GetLegProgress(snapshot[StringTable.oH()], snapshot[StringTable.oh()], plan.RouteFixes) is { } progress ? progress.along : double.NaN;
        board.Profile.Add((snapshot.TimeUtc, snapshot.Altitude, along));
        if (board.Profile.Count > FlightBriefing.MinutesPerDay)
            board.Profile.RemoveAt(0);
    }

    /// <summary>
    /// A restored save point brings back its trace. Its recording, when it is another run's, still
    /// there and logging the same variables, is continued; otherwise this run's recording goes on.
    /// </summary>
    private void ResumeTrace(FlightBriefing point)
    {
        board.Profile.Clear();
        board.Profile.AddRange(FlightBriefing.FromSeries(point.Profile));
        board.Airborne = point.AirborneS is double seconds ? TimeSpan.FromSeconds(seconds) : null;
        if (recorder == null || point.Recording is not { } folder || folder == recorder.Folder || !Directory.Exists(folder))
            return;
        try
        {
            LogWriter resumed = LogWriter.OpenExisting(folder, RecordKeys);
            recorder.DeleteIfShort();
            recorder = resumed;
            log(StringTable.GetText393() + folder);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            log(ex.Message);
        }
    }

    /// <summary>The crew's own notices new since the last sample go to the dashboard.</summary>
    private void ShowCrewNotices(params List<string>[] lists)
    {
        foreach (List<string> list in lists)
        {
            List<string> seen = noticesSeen.TryGetValue(list, out List<string>? before) ? before : [];
            foreach (string notice in list.Except(seen).ToList())
                ShowNotice(notice, StatusBuilder.NoticeLifetime.TotalSeconds);
            noticesSeen[list] = [.. list];
        }
    }

    /// <summary>The simulator is ready: said once, and the recording starts.</summary>
    private void MarkSimReady()
    {
        if (simReady)
            return;
        simReady = true;
        log(StringTable.SimReady());
        StartRecording();
    }

    /// <summary>The aircraft as the values the hub last pushed describe it, at the simulator's time; null before any value came.</summary>
    private AircraftState? Snapshot(TimeSpan frame)
    {
        var values = new Dictionary<string, double>();
        foreach (var (key, (_, text)) in lastValues)
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                values[key] = value;
        if (values.Count == 0)
            return null;
        double Read(string key) => values.TryGetValue(key, out double value) ? value : double.NaN;
        TimeSpan time = simState.Advance(double.NaN, Read(StringTable.LoadString589()), Read(StringTable.LoadString12()), frame);
        return new AircraftState(time, values);
    }

    /// <summary>The page actions and the update commands, each to the method that does the work.</summary>
    private void HandleAction(string? action, string? a2, string? a3, JsonElement? args)
    {
        if (action == StringTable.GetText263())
            RunMainAction();
        else if (action == StringTable.aeY())
            InstallUpdate(true);
        else if (action == StringTable.aey())
            InstallUpdate(false);
        else if (action == StringTable.ActionSetting() && a2 != null && args is { } value)
            ApplySetting(a2, value);
        else if (action == StringTable.aHg())
            FetchSimBrief();
        else if (action == StringTable.ActionRestoreFlight())
            RestoreSavePoint();
        else if (action == StringTable.ActionForgetFlight())
        {
            DeleteSnapshot();
            board.Notices.RemoveAll(IsSaveOffer);
        }
        else if (action == StringTable.ActionCruiseCheck() && !scripts.Running)
            RunScripts(true);
        else if (action == StringTable.ActionSeek() && args is { ValueKind: JsonValueKind.Number } seconds)
            Seek(TimeSpan.FromSeconds(seconds.GetDouble()));
        else if (action == StringTable.ActionTabletCode())
            StartTablet(true);
        else if (action == StringTable.ActionLanAccess())
            OpenLanAccess();
        else if (action == StringTable.ActionMicrophones())
            Task.Run(LoadInputDevices);
        else if (action == StringTable.ActionDivert() && a2 != null && aircraft != null)
            _ = Task.Run(new AltitudeLookup { Ident = a2.Trim().ToUpperInvariant(), State = state, Request = new TimedRequest { Lookup = new TimedLookup { Owner = this } } }.RunAsync);
        else if (action == StringTable.ActionBinding() && a2 != null && CaptureBinding is { } capture && capturingBinding == null)
        {
            capturingBinding = a2;
            _ = Task.Run(new TimedRequest { Capture = capture, Lookup = new TimedLookup { Owner = this, Action = a2, prompt = a3 ?? a2 } }.RunAsync);
        }
        else if (action == StringTable.aHd() && aircraft != null)
        {
            // The medical card: the call when it is asked for, else the advice is put away.
            if (a2 == StringTable.aHF())
                state.Medical.ClearExpiredAdvice();
            else
                state.Medical.StartCall(aircraft);
        }
        else if (action == StringTable.aHP())
            state.SetApuForTakeoff(a2 == StringTable.aHA());
        else if (action == StringTable.Jq())
            state.SetPushbackWanted(a2 == StringTable.aHA());
        else if (action == StringTable.aIN() && aircraft != null)
            state.TryRequestEngineStart(aircraft);
        else if (action == StringTable.aHi() && aircraft != null)
            cabinOutput.RestockAll(aircraft);
        else if (action == StringTable.aHO())
        {
            // The first-flight question: the pilot's answer, known from then on.
            state.Checklists.Context.FirstFlightOfDay = a2 == StringTable.aHA();
            state.Checklists.Context.FirstFlightKnown = true;
        }
        else if (action == StringTable.mE() && aircraft != null)
            state.ReturnToTaxiOut(aircraft);
        else if (action == StringTable.aHy())
            state.MarkFlightClosed();
        else if (action == StringTable.ahA())
            SetEnabled(true);
        else if (action == StringTable.ahb())
            ResumeFlight();
        else if (action == StringTable.Mz() && aircraft != null)
            state.StartTerminating(aircraft);
        else if (action == StringTable.IM() && aircraft != null)
            state.EndTurnaround(aircraft);
        else if (action == StringTable.aIK() && aircraft != null)
            state.HandleApuStart(aircraft);
        else if (action == StringTable.aIO() && aircraft != null)
            state.BeginEngineStartWatch(aircraft);
        else if (action == StringTable.aIj())
            state.Checklists.RequestReadNow();
        else if (action == StringTable.ActionSetPhase() && aircraft != null && Enum.TryParse(a2, out FlightPhase chosen))
            state.UpdatePhaseChecklists(aircraft, chosen);
        else if (action == StringTable.ActionRestoreSkipped() && aircraft != null)
            state.ClearPauseNotices(aircraft);
        else if (action == StringTable.ActionCommunity() && a2 != null && !communityBusy)
        {
            communityBusy = true;
            communityTask = Task.Run(new AtisFetcher { Owner = this, request = a2 }.RunAsync);
        }
        else
            log(StringTable.ActionUnknown() + action);
        PublishStatus(true);
    }

    /// <summary>The action the dashboard's main button offers now.</summary>
    private void RunMainAction()
    {
        if (aircraft is not { } snapshot)
            return;
        switch (StatusBuilder.MainActionFor(state, phase).Action)
        {
            case MainAction.Confirm:
                state.Checklists.RequestConfirm();
                state.Checklists.HoldChecklist();
                break;
            case MainAction.StartApu:
                state.HandleApuStart(snapshot);
                break;
            case MainAction.Cleared:
                state.Steps.ClearCurrentLevel(snapshot);
                break;
            case MainAction.Terminating:
                state.StartTerminating(snapshot);
                break;
            case MainAction.NextFlight:
                state.RequestNextFlight();
                break;
            case MainAction.LineUp:
                state.FirstOfficer.TurnOnRunwayLights(snapshot);
                break;
            case MainAction.Standby:
                state.Checklists.BeginReadAloud(snapshot);
                break;
            case MainAction.Continue:
                state.Checklists.EndReadAloud(snapshot);
                break;
            case MainAction.BriefTakeoff:
                state.Checklists.Brief(StringTable.LoadString81(), snapshot);
                break;
            case MainAction.BriefApproach:
                state.Checklists.Brief(StringTable.LoadString199(), snapshot);
                break;
            case MainAction.LoadSimBrief:
                FetchSimBrief();
                break;
            case MainAction.StartCheck:
                state.LogUnplannedChecklist(snapshot);
                break;
        }
    }

    /// <summary>
    /// Sets one setting from the panel's JSON, saves the settings and hands the change on to the
    /// crew. The transition keys the crew sets itself are overrides for this flight only. A value
    /// the setting cannot take is refused.
    /// </summary>
    private void ApplySetting(string key, JsonElement value)
    {
        try
        {
            if (key == StringTable.GetText224() || key == StringTable.GetText220())
            {
                double feet = value.GetDouble();
                bool altitude = key == StringTable.GetText224();
                if (applyingInternally)
                {
                    if (altitude)
                        transitionAltitudeOverride = feet;
                    else
                        transitionLevelOverride = feet;
                }
                else if (altitude)
                    settings.TransitionAltitude = feet;
                else
                    settings.TransitionLevel = feet;
                if (altitude)
                    state.FirstOfficer.TransitionAltitude = state.Callouts.TransitionAltitude = state.Checklists.Context.TransitionAltitude = TransitionAltitudeInUse;
                else
                    state.Callouts.TransitionLevel = state.Checklists.Context.TransitionLevel = TransitionLevelInUse;
            }
            else
            {
                PropertyInfo property = typeof(Settings).GetProperty(key) is { CanWrite: true } found ? found : throw new ArgumentException(key);
                property.SetValue(settings, JsonSerializer.Deserialize(value.GetRawText(), property.PropertyType));
                ApplyCabinSettings();
                ApplyCrewSettings();
                ApplyVoiceSettings();
                state.Steps.Mode = settings.StepMode;
                if (key == nameof(Settings.TabletAccess))
                {
                    if (settings.TabletAccess)
                        StartTablet(false);
                    else
                        StopTablet();
                }
            }
            if (!applyingInternally)
                SaveSettings();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or JsonException or FormatException or NotSupportedException)
        {
            log(SettingRejected + StringTable.GetText18() + key);
            ShowNotice(SettingRejected, 10);
        }
    }

    /// <summary>The dashboard to the pages: at once when forced, else at most once a second. New pages get it as their landing page.</summary>
    private void PublishStatus(bool force)
    {
        if (!force && DateTime.UtcNow - lastPublished < TimeSpan.FromSeconds(1))
            return;
        lastPublished = DateTime.UtcNow;
        // The pages see each setting under the name they change it by.
        foreach (PropertyInfo property in settingProperties)
            board.Settings[property.Name] = property.GetValue(settings);
        Dictionary<string, object> status = StatusBuilder.BuildDashboardState(state, aircraft!, phase, board);
        // Beside the dashboard the pages get the sound devices, the spoken-order help and the recordings.
        status[StringTable.OutputDevicesField()] = deviceList;
        status[StringTable.InputDevicesField()] = inputDevices;
        status[StringTable.VoiceHelpField()] = checkGroups;
        status[StringTable.RecordingsField()] = RecordingsSummary()!;
        status[StringTable.TabletStatusField()] = tabletStatus!;
        status[StringTable.LanStatusField()] = lanStatus!;
        status[StringTable.TabletAddressesField()] = tabletAddresses;
        string json = JsonSerializer.Serialize(status);
        if (server != null)
        {
            server.LandingPage = json;
            server.SendToRole(StringTable.GetText275(), json);
        }
        StateChanged?.Invoke();
    }

    /// <summary>Fetches the weather of the flight's airports, one fetch at a time: when forced, when marked stale, or when the last fetch is old.</summary>
    private void RequestWeather(bool force)
    {
        if (weatherTask is { IsCompleted: false } || !force && !weatherDirty && DateTime.UtcNow < nextWeatherFetch)
            return;
        FlightProgress context = state.Checklists.Context;
        FlightPlan? plan = context.Plan;
        List<(string Role, string? Station)> roles =
        [
            (StringTable.GetText385(), context.Briefing.Departure ?? plan?.Origin),
            (StringTable.GetText386(), context.Briefing.Destination ?? plan?.Destination),
            (StringTable.AlternateRole(), plan?.Alternate),
        ];
        if (roles.All(role => role.Station == null))
            return;
        weatherDirty = false;
        nextWeatherFetch = DateTime.UtcNow.AddMinutes(10);
        string? destination = roles[1].Station;
        var refresher = new WeatherRefresher
        {
            Owner = this,
            Stations = roles.Where(role => role.Station != null).Select(role => role.Station!).Distinct().ToList(),
            WantRunways = destination != null && destination != runwaysAirport,
            RunwayAirport = destination,
            RouteId = flightFile?.ApiKey,
            UseAtis = settings.VatsimAtis,
            Roles = roles,
            Plan = plan,
            State = state,
            Context = context,
        };
        weatherTask = Task.Run(refresher.RunAsync);
    }

    private sealed partial class TickWorker
    {
        public AircraftState snapshot = null!;
    }

    private sealed partial class PauseLogger
    {
        public AircraftState snapshot = null!;
    }

    private sealed partial class EntryLogger
    {
        public AircraftState entry = null!;
    }

    private sealed partial class AtisFetcher
    {
        public string request = null!;
    }

    private sealed partial class TimedLookup
    {
        public string prompt = null!;
    }

    private sealed partial class FlightFetchState
    {
        /// <summary>The radio service's new messages for this flight reach the crew as clearances; the first batch only marks what was there already.</summary>
        internal void Apply()
        {
            if (!Owner.flightFeed.Primed)
            {
                Owner.flightFeed.MarkSeen(Messages);
                return;
            }
            foreach (string said in Owner.flightFeed.CollectNewMessages(Messages, Owner.sessionClock.Elapsed.TotalSeconds))
                Owner.state.SayClearance(said, Owner.sessionTime);
        }
    }

    private sealed partial class SpanHolder
    {
        internal void Apply() => (Owner.bridge as ReplayBridge)?.Seek(Time, Owner.replayClock.Elapsed);
    }

    private sealed partial class AltitudeResult
    {
        /// <summary>The airport looked up becomes the divert airport, with its position when one was found.</summary>
        internal void Apply()
        {
            CrewController owner = Lookup.Request.Lookup.Owner;
            Lookup.State.StartDivert(Lookup.Ident, Result?.Item1, Result?.Item2, owner.sessionTime);
            owner.PublishStatus(true);
        }
    }

    /// <summary>The passengers' ambience: nothing is known of what it sent, so it sends nothing.</summary>
    private sealed class PaxAmbience
    {
        internal string? Next(AircraftState snapshot, string sounds, bool addonRunning, TimeSpan elapsed) => null;
    }
}
