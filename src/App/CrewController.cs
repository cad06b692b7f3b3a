/*
 * Runs a simulator crew from a single loop. RunLoop calls Tick about every 250 ms. ProcessCommands
 * and ProcessInbox drain the thread-safe queues that other threads fill through QueueSimCommand,
 * EnqueueCommand and the bridge server. Background work (update install, weather, feed polling,
 * SimBrief, LAN helper, key capture) hands its results back as actions in mainThreadActions for
 * the loop to apply. Send refuses while stopped, so StopFlight and the loop's cleanup send their
 * restoring codes with SendAlways. Per-flight lists in the crew session are walked with integer
 * cursors so each item goes out once. ResumeFlight swaps in a whole new session, and weather
 * results notice the swap by reference.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Advisories;
using Aircraft.CabinSound;
using App.Efb;
using App.Text;
using Commands;
using Messages;
using ZalmeVex.Core;

namespace App;

public sealed partial class CrewController
{
    /// <summary>
    /// Settings are read throughout and written back by SaveSettings whenever the controller
    /// changes one, such as Enabled, TabletCode or Bindings.
    /// </summary>
    private readonly Settings settings;
    private readonly IBridge bridge;
    private readonly BridgeServer server;
    private readonly RoutingClient client;
    private readonly Action<string> log;                // status lines (desktop log, tablet log)
    private LogWriter? recorder;                 // present while a session is being recorded
    /// <summary>
    /// Handed to each new LogWriter when a recording starts, so a change here affects only
    /// recordings started afterwards.
    /// </summary>
    private IReadOnlyList<string> recordKeys;
    public IReadOnlyList<string> RecordKeys { get => recordKeys; set => recordKeys = value; }
    public string? SettingsPath { get; set; }    // null: do not save
    public string? RecordingsFolder { get; set; } // where new sessions are recorded, recordings for playback
    /// <summary>
    /// The live crew session. CreateState replaces it whole in ResumeFlight. Anything captured from
    /// an older session, like WeatherRefresher.State, is then compared against this field by
    /// reference.
    /// </summary>
    private CopilotSession state;
    /// <summary>
    /// Assigned together with state from CreateState, so the two are replaced as a pair.
    /// </summary>
    private SimClock simState;
    /// <summary>
    /// While Enabled is true it keeps cabin events back. Finish hands the kept ones out as codes,
    /// which StopFlight, RunLoop's cleanup and ApplyCabinSettings send with SendAlways.
    /// </summary>
    private readonly CabinAnnouncer cabinEvents;
    private readonly RunwayStore runways;
    /// <summary>
    /// Approach procedures keyed by the trimmed, upper-cased ident from a bridge reply. A reply
    /// with an empty list leaves the earlier entry in place.
    /// </summary>
    private readonly Dictionary<string, List<ApproachProcedure>> procedures;
    /// <summary>
    /// The first pair received for each airport is kept. ApplyDepartureAltitude reads Item1 as
    /// meters, and ApplyDestinationLevel passes the pair to ResolveAltitude as the known position.
    /// </summary>
    private readonly Dictionary<string, (double, double)> airportData;
    private readonly AltitudeParser transitions;
    private readonly Stopwatch sessionClock;
    /// <summary>
    /// The origin whose departure altitude was applied, or one that is to be skipped. A match with
    /// either stops ApplyDepartureAltitude. ResetTransitions clears both, and ResetTransitionLevel
    /// keeps them.
    /// </summary>
    private string? departureHandled, departureIgnored;
    /// <summary>
    /// Null means the settings value is in force. TransitionAltitudeInUse and TransitionLevelInUse
    /// fall back to settings through these.
    /// </summary>
    private double? transitionAltitudeOverride, transitionLevelOverride;
    /// <summary>
    /// True only during ApplyTransition's call into ApplySetting.
    /// </summary>
    private bool applyingInternally;
    private string? lastPlanRemark;
    private bool onFinal;
    /// <summary>
    /// UTC time of the last airport request per ident, for the 30-second limit in
    /// RequestAirportData. Entries are never removed here.
    /// </summary>
    private readonly Dictionary<string, DateTime> airportRequests;
    private readonly BriefingState board;
    private readonly ReplyWindow replyWindow;
    private readonly FlightApi.MessageTracker flightFeed;
    private SituationContext? flightFile;
    /// <summary>
    /// Cursors into the first officer's command list and the step action list. Each counts how many
    /// items were already consumed.
    /// </summary>
    private int commandsSent, stepsHandled;
    private int scenesHandled;
    private int auxIndex1;
    /// <summary>
    /// Index into the pause schedule whose reason PauseLogger writes to the recording.
    /// </summary>
    private int pauseIndex;
    private int auxIndex2;
    private int auxIndex3;
    private int auxIndex4;
    private FlightPhase phase;
    /// <summary>
    /// Earliest UTC times for the next weather fetch, feed poll and flight-file read. A default
    /// value lets the first check pass at once.
    /// </summary>
    private DateTime nextWeatherFetch;
    private DateTime nextFeedPoll;
    private DateTime nextFlightFileRead;
    private DateTime nextAuxCheck;
    private bool planChecked;
    private bool simReady;
    private readonly Dictionary<string, MetarReport> atisEntries;
    /// <summary>
    /// Filled by EnqueueMessage from any thread, including the update and community tasks.
    /// </summary>
    private readonly ConcurrentQueue<string> messages;
    /// <summary>
    /// Volatile because QueueSimCommand, the update task and status reads can run off the main
    /// loop.
    /// </summary>
    private volatile bool stopped;
    private volatile bool enabled;
    public Action? StateChanged;
    private volatile IReadOnlyList<string> voiceOrders;
    private (FlightPhase Phase, bool SeatbeltsOn) lastPhaseState;
    public volatile bool ReplyPending;
    private string? lastReply;
    private int auxCounter;
    private volatile bool cabinCheckBusy;
    private readonly HashSet<string> announced;
    private Action<string>? cabinCheck;
    /// <summary>
    /// Sim codes from other threads, sent by ProcessCommands through Send, which drops them if the
    /// flight stopped after they were queued.
    /// </summary>
    private readonly ConcurrentQueue<string> pendingCodes;
    private Func<bool>? cabinCheckRunning;
    /// <summary>
    /// A timeout request saved for later. ResumeFlight consumes it and sends 120000.
    /// </summary>
    private bool timeoutPending;
    /// <summary>
    /// Set by HandleUpdateInfo only for an installable update. InstallUpdate reads it once into a
    /// local so a concurrent change cannot split the install between two updates.
    /// </summary>
    private volatile UpdateInfo? pendingUpdate;
    /// <summary>
    /// Set before the install task starts and cleared on every failing or dry-run path, so a second
    /// InstallUpdate call returns while one is in flight.
    /// </summary>
    private volatile bool installing;
    private Action<string>? updateProblem;
    public volatile string? UpdateProgress;
    private bool updateDryRun;
    public volatile bool UpdateRestartPending;
    private Action<string>? updateWaiting;
    /// <summary>
    /// Control and crew commands with their spoken or typed text, drained in arrival order by
    /// ProcessCommands.
    /// </summary>
    private readonly ConcurrentQueue<(string Command, string Text)> commands;
    private Func<TimeSpan, Task<string?>>? captureBinding;
    private Action<bool>? voiceCommandsChanged;
    private PeerList? voice;
    private WaveOutPlayer? passengers;
    private Dictionary<int, string> namesById;
    private string? lastWeightLine;
    /// <summary>
    /// Last value per key with a global arrival number. For example, values for keys A, B, A get 1,
    /// 2, 3, so A's current entry (3) is newer than B's (2).
    /// </summary>
    private readonly Dictionary<string, (long, string)> lastValues;
    private long valueSequence;
    private DateTime? heldSince;
    private string? lastHeld;
    private bool holdNoted;
    private DateTime heldUntil;
    /// <summary>
    /// Work handed back by background tasks and Seek. Each action touches controller state and is
    /// meant to run on the main loop.
    /// </summary>
    private readonly ConcurrentQueue<Action> mainThreadActions;
    /// <summary>
    /// Handles of the running weather and feed tasks. ReadFlightFile checks feedTask so only one
    /// poll is in flight.
    /// </summary>
    private Task? weatherTask;
    private Task? feedTask;
    /// <summary>
    /// Set when weather should be fetched again: the flight file becomes ready, or weather results
    /// arrive for a session already replaced.
    /// </summary>
    private bool weatherDirty;
    /// <summary>
    /// Value and kind last taken from the flight file. Zero and null after a reset, so the next
    /// file value counts as new.
    /// </summary>
    private double lastFileTransition;
    private string? lastFileTransitionKind;
    private bool sayIntentionsReady;
    private string? lastPlanKey;
    private string? lastRoute;
    private bool checklistResumePending;
    private DateTime? auxSince;
    private DateTime timeoutRequestedAt;
    /// <summary>
    /// When not null, every value key seen in ProcessInbox is collected here.
    /// </summary>
    private HashSet<string>? seenKeys;
    /// <summary>
    /// Starts at DateTime's default, so the first RecordingsSummary call lists the folder.
    /// </summary>
    private DateTime recordingsListedAt;
    private string? recordingsSummary;
    /// <summary>
    /// Exception type plus message texts already logged by ProcessInbox, so a repeating failure is
    /// logged once per run.
    /// </summary>
    private readonly HashSet<string> reportedErrors;
    private const string SettingRejected = "That setting wasn't changed: the value isn't one Global Crew can use.";
    private List<string> deviceList;
    private List<string> inputDevices;
    private DateTime auxTime;
    private string? auxText;
    private int resumeTicks;
    private Task? communityTask;
    private string? runwaysAirport;
    private string? lastAirport;
    private TimeSpan sessionTime;
    private bool auxFlagA;
    private bool auxFlagB;
    private string? scriptValue;
    private readonly CruiseCheck scripts;
    private EclTracker ecl;
    private int writesHandled;
    private int auxIndex5;
    private bool auxFlagC;
    /// <summary>
    /// The saved flight that passed Validate in OfferSavePoint. It is the starting candidate for
    /// LatestSavePoint when restoring.
    /// </summary>
    private FlightBriefing? savePoint;
    /// <summary>
    /// The point last sent by RestoreSavePoint and when it was sent.
    /// </summary>
    private FlightBriefing? lastRestored;
    private DateTime restoredAt;
    // The first save comes SavePointMinutes after the start, so until then the flight saved before stays the one to restore.
    private DateTime savedAt = DateTime.UtcNow;
    // The simulator settling at a restored point, and whether the saved flight was offered this run.
    private readonly StateSettler settler = new();
    /// <summary>
    /// Set at the start of OfferSavePoint, before any reading, so a failed read still counts as
    /// offered.
    /// </summary>
    private bool resumeOffered;
    private readonly List<string> pendingLines;
    private bool auxFlagD;
    private DateTime? auxStamp;
    private bool auxFlagE;
    /// <summary>
    /// Queued timed integer values. StopFlight sends back only the last one, as a code, and empties
    /// the queue.
    /// </summary>
    private readonly Queue<(DateTime, int)> pendingValues;
    private DateTime auxTimeB;
    private bool? auxChoice;
    private DateTime auxTimeC;
    public const string ResumedNotice = "Picked up where the crew left off";
    /// <summary>
    /// How many lines of scripts.Log RunScripts has already forwarded.
    /// </summary>
    private int scriptLogRead;
    private bool auxFlagF;
    private string? capturingBinding;
    /// <summary>
    /// Expiry times for notices. ShowNotice sets them and ExpireNotices removes notices whose time
    /// has passed.
    /// </summary>
    private readonly Dictionary<string, DateTime> noticeExpiry;
    private string? tabletStatus;
    private string? lanStatus;
    /// <summary>
    /// Shown when the LAN server fails to start. The list is emptied once an address is found.
    /// </summary>
    private List<string> tabletAddresses = [];
    /// <summary>
    /// Cleared in AtisFetcher's finally block, so a failed community check does not leave it set.
    /// </summary>
    private volatile bool communityBusy;
    private DateTime auxTimeD;
    /// <summary>
    /// Both start at 0, so the first remark that parses both an optimum and a maximum of at least
    /// 1000 ft gets logged.
    /// </summary>
    private double lastOptAlt;
    private double lastMaxAlt;

    /// <summary>
    /// Twelve keys taken from the string table once, at type initialization.
    /// </summary>
    private static readonly string[] watchedKeys =
    {
        StringTable.GetText490(), StringTable.GetText437(), StringTable.GetText497(), StringTable.GetText481(),
        StringTable.GetText505(), StringTable.GetText510(), StringTable.GetText482(), StringTable.GetText438(),
        StringTable.GetText439(), StringTable.GetText483(), StringTable.GetText498(), StringTable.GetText455()
    };

    /// <summary>
    /// Built once from the checklist sections as plain lists and dictionaries. Each group carries
    /// its When value, its lines as trigger/action pairs and its Checks. The shape serializes
    /// straight to JSON and is held as object.
    /// </summary>
    private static readonly object checkGroups = ChecklistText.BuildSections()
        .Select(group => new Dictionary<string, object>
        {
            [StringTable.GetText1244()] = group.When,
            [StringTable.GetText1245()] = group.Lines.Select(line => new Dictionary<string, object>
            {
                [StringTable.GetText1247()] = line.Triggers,
                [StringTable.GetText1248()] = line.Does
            }).ToList(),
            [StringTable.GetText1246()] = group.Checks
        })
        .ToList();

    /// <summary>
    /// Seven procedure kinds. The first is the same string-table entry ProcessCommands sends for
    /// one of its three procedure commands.
    /// </summary>
    private static readonly string[] procedureKinds =
    {
        StringTable.GetText279(), StringTable.GetText798(), StringTable.GetText799(), StringTable.GetText800(),
        StringTable.GetText801(), StringTable.GetText802(), StringTable.GetText803()
    };

    /// <summary>
    /// A four-minute span.
    /// </summary>
    private static readonly TimeSpan staleAfter = TimeSpan.FromMinutes(4);

    /// <summary>
    /// Sets the transition level from the destination's ATIS or known position; the log line is
    /// written even when the level already matched.
    /// </summary>
    private void ApplyDestinationLevel()
    {
        // The checklist context holds both the briefing and the loaded plan. Each ident below
        // prefers the briefing over the plan.
        FlightProgress context = state.Checklists.Context;
        string? destination = (context.Briefing.Destination ?? context.Plan?.Destination)?.ToUpperInvariant();
        if (destination == null || stopped)
            return;
        // Item1 of a board ATIS entry is the report text. WeatherRefresher keeps these entries
        // current and removes one when no ATIS was found.
        string? atis = board.Atis.TryGetValue(destination, out var atisEntry) ? atisEntry.Item1 : null;
        (double, double)? position = airportData.TryGetValue(destination, out var known) ? known : null;
        // Returns early when no level can be worked out from ATIS or position. Item1 is the level
        // in feet and Item2 is the text logged beside the destination.
        if (transitions.ResolveAltitude(destination, atis, position) is not { } level)
            return;
        // Compared with the level in use, override or setting, so an unchanged level is not pushed
        // through ApplySetting again.
        if (level.Item1 != TransitionLevelInUse)
            ApplyTransition(StringTable.GetText220(), level.Item1);
        log(StringTable.GetText221() + destination + StringTable.GetText60() + level.Item2 + StringTable.GetText18()
            + level.Item1.ToString(StringTable.GetText222()) + StringTable.GetText223());
    }

    /// <summary>
    /// Applies the departure transition altitude once per origin, and only in the first phases
    /// (numeric value 3 or below).
    /// </summary>
    private void ApplyDepartureAltitude()
    {
        FlightProgress context = state.Checklists.Context;
        // Same precedence as the destination: briefing departure first, then the plan's origin,
        // upper-cased before comparing with the handled and ignored idents.
        string? origin = (context.Briefing.Departure ?? context.Plan?.Origin)?.ToUpperInvariant();
        if (origin == null || stopped || origin == departureHandled || departureIgnored == origin)
            return;
        // Phases are compared by their numeric value; reordering the enum changes which phases
        // still accept a departure altitude.
        if ((uint)phase > 3u)
            return;
        // An origin without airport data waits for RequestAirportData's answer and is retried on a
        // later call. It is not marked handled yet.
        if (!airportData.TryGetValue(origin, out var data) || AltitudeParser.MetersToRoundedFeet(data.Item1) is not double altitude)
            return;
        // Marked handled before applying, so a failing apply is not retried every tick for the
        // same origin.
        departureHandled = origin;
        // Example: airport data converts to 1,500 ft while 1,500 ft is already in use. Nothing is
        // applied, but the line below is still logged once.
        if (altitude != TransitionAltitudeInUse)
            ApplyTransition(StringTable.GetText224(), altitude);
        log(StringTable.GetText225() + origin + StringTable.GetText226() + altitude.ToString(StringTable.GetText222()) + StringTable.GetText223());
    }

    /// <summary>
    /// The override wins when set. Otherwise it is the user's setting.
    /// </summary>
    private double TransitionAltitudeInUse => transitionAltitudeOverride ?? settings.TransitionAltitude;

    private double TransitionLevelInUse => transitionLevelOverride ?? settings.TransitionLevel;

    /// <summary>
    /// The flag lets ApplySetting tell a value the crew derived from a value the user chose; it is
    /// reset in finally so an exception cannot leave it set.
    /// </summary>
    private void ApplyTransition(string key, double value)
    {
        // Set before the call, because ApplySetting reads the flag while it runs.
        applyingInternally = true;
        try
        {
            // The number is written with invariant culture so the JSON parser always sees a dot as
            // decimal separator.
            ApplySetting(key, JsonDocument.Parse(value.ToString(CultureInfo.InvariantCulture)).RootElement);
        }
        finally
        {
            applyingInternally = false;
        }
    }

    /// <summary>
    /// Clears every per-flight transition decision; the defaults are pushed back into the crew only
    /// when an override was in force.
    /// </summary>
    private void ResetTransitions()
    {
        // Clears both departure markers so the next origin, or the same one, is evaluated again by
        // ApplyDepartureAltitude.
        departureHandled = null;
        departureIgnored = null;
        // Forgets what the parser last resolved, so MatchesLast in ReadFlightFile no longer blocks
        // file values for the destination.
        transitions.Reset();
        lastFileTransition = 0;
        lastFileTransitionKind = null;
        if (transitionAltitudeOverride == null && transitionLevelOverride == null)
            return;
        // Reached only when at least one override was set. Both are cleared together even if only
        // one was active.
        transitionAltitudeOverride = transitionLevelOverride = null;
        // Each component keeps its own copy of the values, so the defaults are written into the
        // first officer (altitude only), the callouts and the checklist context.
        state.FirstOfficer.TransitionAltitude = settings.TransitionAltitude;
        state.Callouts.TransitionAltitude = settings.TransitionAltitude;
        state.Checklists.Context.TransitionAltitude = settings.TransitionAltitude;
        state.Callouts.TransitionLevel = settings.TransitionLevel;
        state.Checklists.Context.TransitionLevel = settings.TransitionLevel;
        log(StringTable.GetText227());
    }

    /// <summary>
    /// Like ResetTransitions but keeps the departure altitude and its override.
    /// </summary>
    private void ResetTransitionLevel()
    {
        // Only the destination side is reset. departureHandled and the altitude override stay, so
        // the departure value is not applied again.
        transitions.Reset();
        lastFileTransition = 0;
        lastFileTransitionKind = null;
        if (transitionLevelOverride == null)
            return;
        // Only the level's own consumers, callouts and checklist context, get the default back.
        transitionLevelOverride = null;
        state.Callouts.TransitionLevel = settings.TransitionLevel;
        state.Checklists.Context.TransitionLevel = settings.TransitionLevel;
        log(StringTable.GetText228());
    }

    private void RequestAirportData()
    {
        FlightProgress context = state.Checklists.Context;
        // Up to five idents from plan, briefing and active planned entry. Duplicates are allowed:
        // the first sets airportRequests, and the 30-second check then skips the rest in the same
        // pass.
        string?[] idents =
        {
            context.Plan?.Origin,
            context.Plan?.Destination,
            context.Briefing.Departure,
            context.Briefing.Destination,
            state.Planned.Active?.Item1
        };
        foreach (string? ident in idents)
        {
            // Only 3- or 4-letter idents are requested, and never for an airport whose runways are
            // already stored.
            if (ident == null || ident.Length < 3 || ident.Length > 4 || runways.Has(ident))
                continue;
            // Limits requests to one per ident every 30 seconds while the answer is pending.
            if (airportRequests.TryGetValue(ident, out DateTime last) && DateTime.UtcNow - last < TimeSpan.FromSeconds(30))
                continue;
            // Stamped before sending, so a send that fails still waits 30 seconds before the next
            // try.
            airportRequests[ident] = DateTime.UtcNow;
            server.SendToRole(StringTable.GetText229(),
                JsonSerializer.Serialize(new KeyValueMessage<string, string>(StringTable.GetText230(), ident.ToUpperInvariant())));
        }
    }

    public bool Stopped => stopped;

    public bool Enabled => enabled;

    /// <summary>
    /// Returns early only when both flags already agree with the request; otherwise the flight is
    /// stopped or resumed to match.
    /// </summary>
    public void SetEnabled(bool enable)
    {
        // Example: enabled true and stopped true with enable true passes this check and resumes
        // the flight. Enabled true and stopped false returns at once.
        if (enabled == enable && stopped == !enable)
            return;
        enabled = enable;
        // The choice is persisted and mirrored on the briefing board before anything else changes.
        settings.Enabled = enable;
        board.Disabled = !enable;
        SaveSettings();
        // Voice commands turn on only when enabling and the setting allows them. Disabling always
        // passes false.
        VoiceCommandsChanged?.Invoke(enable && settings.VoiceCommands);
        if (!enable)
        {
            // The recording is closed before the flight stops, so the stop itself is not written
            // to it.
            StopRecording();
            // When already stopped, StopFlight would return at once without publishing, so the
            // status is pushed here instead.
            if (!stopped)
            {
                StopFlight();
            }
            else
            {
                PublishStatus(true);
                StateChanged?.Invoke();
            }
            log(StringTable.GetText231());
            return;
        }
        // A stopped flight is resumed. A running one just republishes, since only the enabled flag
        // changed.
        if (stopped)
        {
            ResumeFlight();
        }
        else
        {
            PublishStatus(true);
            StateChanged?.Invoke();
        }
        // Recording starts only once the simulator reported ready. Otherwise MarkSimReady's path
        // is left to begin it.
        if (simReady)
            StartRecording();
        log(StringTable.GetText232());
    }

    /// <summary>
    /// Commands are dropped while stopped; SendAlways is the path that still works after a stop.
    /// </summary>
    private bool Send(string code)
    {
        // Returns false both when stopped and when the bridge refuses the code. Callers such as
        // SendFirstOfficerCommands log both cases as failures.
        return !stopped && bridge.SendCommand(code);
    }

    private void ApplyCabinSettings(CopilotSession? target = null)
    {
        bool cabin = settings.CabinSimulation;
        // With a target, the settings go to a session being prepared instead of the live one.
        CabinCallService attendant = (target ?? state).Attendant;
        attendant.Enabled = cabin;
        // With the cabin off, reports, music and events take fixed string-table values instead of
        // the user's choices.
        attendant.Reports = cabin ? settings.AttendantReports : StringTable.GetText233();
        attendant.RunsScenes = cabin && settings.AttendantRunsCabin;
        attendant.Music = cabin ? settings.AttendantMusic : StringTable.GetText46();
        // Random seat calls are forced off here whatever the settings say.
        attendant.RandomSeatCalls = false;
        attendant.Events = cabin ? settings.CabinEvents : StringTable.GetText46();
        attendant.SeriousEvents = settings.SeriousCabinEvents;
        // The cabin's two event levels are the medical case's two, in order.
        (target ?? state).Medical.Events = attendant.Events == StringTable.EventsOccasional() ? StringTable.EventsOn()
            : attendant.Events == StringTable.EventsFrequent() ? StringTable.EventsHigh() : attendant.Events;
        (target ?? state).Medical.SeriousEvents = settings.SeriousCabinEvents;
        // The cabin's own options follow the settings one to one; cabin life covers the lavatory
        // visits and the passengers' talk, and any stock choice but the default is unlimited.
        cabinOutput.Settings = new CabinSimulator.CabinOptions(cabin, settings.CabinMeals, settings.CabinLife, settings.CabinStock != StringTable.GetText291(),
            settings.CabinOrdersEach, settings.CabinFirstOrder, settings.CabinLively, settings.CabinBoardingSounds, settings.CabinLife, settings.CabinShades,
            settings.CabinNoises, settings.CabinBeltAnnouncements, settings.CabinLandingReaction, settings.CabinLamps, settings.CabinTables);
        // Silencing needs both the cabin on and its own setting.
        bool silence = cabin && settings.SilenceSayIntentionsCabin;
        // cabinEvents.Enabled holds events back while silenced; turning silence off releases the
        // held ones, but only for the live state, not a target being built.
        bool wasSilenced = cabinEvents.Enabled;
        cabinEvents.Enabled = silence;
        // Example: silence was on and is now turned off for the live session, so the held events
        // are sent. For a target being built, Enabled still changes but nothing is sent.
        if (wasSilenced && !silence && target is null)
        {
            foreach (FoCommand cabinEvent in cabinEvents.Finish(DateTime.UtcNow.TimeOfDay))
                SendAlways(cabinEvent.Code);
        }
    }

    private void ApplyCrewSettings(CopilotSession? target = null)
    {
        // The live session is the default target, as in ApplyCabinSettings.
        CopilotSession applied = target ?? state;
        applied.FirstOfficer.ApplyOptions(new ChecklistRunner.FlowOptions(settings.CopilotFlows, settings.FoExteriorLights, settings.FoWingLights,
            settings.FoTransponder, settings.FoAutobrake, settings.FoSigns, settings.FoAfterLanding));
        applied.Checklists.Context.FoHandlesWingLights = settings.FoWingLights;
        // The set is cleared and rebuilt, so a callout group turned back on drops out of it.
        HashSet<string> groupsOff = applied.Callouts.GroupsOff;
        groupsOff.Clear();
        if (!settings.CallTakeoff)
            groupsOff.Add(StringTable.GetText234());
        if (!settings.CallAltitude)
            groupsOff.Add(StringTable.GetText235());
        if (!settings.CallApproach)
            groupsOff.Add(StringTable.GetText236());
        if (!settings.CallLanding)
            groupsOff.Add(StringTable.GetText237());
        if (!settings.CallDeviation)
            groupsOff.Add(StringTable.GetText238());
        if (!settings.CallStableApproach)
            groupsOff.Add(StringTable.GetText239());
        applied.Checklists.Context.TakeoffBriefingLength = settings.BriefingTakeoff;
        applied.Checklists.Context.ApproachBriefingLength = settings.BriefingApproach;
        applied.Steps.Source = settings.StepSourceMode;
        applied.Steps.NoClimbWithinTodNm = settings.NoClimbWithinTodNm;
        applied.Compression.Enabled = settings.CompressionDrops;
        // A new crew is armed with the pause settings; the live one again when they change.
        var pause = (settings.PauseAtMode, settings.PauseAtValue, settings.PauseAtNm);
        // A new session always gets the pause armed. The live one is re-armed only when mode,
        // value or distance differ from what was armed before.
        if (target != null || pause != armedPause)
            applied.Pauses.ArmPause(pause.PauseAtMode, pause.PauseAtValue, pause.PauseAtNm);
        // Remembered in both cases, so the next call compares against the pause now armed.
        armedPause = pause;
        applied.Pauses.MinimumFuelLb = settings.MinimumFuelLb;
        applied.Pauses.OffTrackChecks = settings.OffTrackChecks;
        applied.PauseOnClimbAbort = settings.PauseOnClimbAbort;
        applied.FoStartsEngines = settings.FoStartsEngines;
        applied.FoRetractsFlaps = settings.FoRetractsFlaps;
        // The setting tells of the first leg; after it the crew knows the day has begun.
        if (applied.Legs == 0)
            applied.Checklists.Context.FirstFlightOfDay = settings.FirstFlightOfDay;
        applied.Checklists.Context.FoHandlesApu = settings.FoHandlesApu;
        applied.Checklists.Context.CruiseCheck = settings.CruiseCheck;
        // The checklist and the first officer share one speed setting.
        applied.Checklists.Speed = applied.FirstOfficer.Speed = settings.ChecklistSpeed;
        applied.Checklists.Tutorial = settings.TutorialMode;
        applied.Checklists.PilotAnswers = settings.AnswerChecklists;
        applied.Checklists.AnswerAllChecklists = settings.AnswerAllChecklists;
        applied.Checklists.BriefCopilotYourself = settings.BriefCopilotYourself;
        board.CrewNames = settings.CrewNames;
        // The clock shown is the simulator's by default, else the real one.
        board.RealClock = settings.Clock != StringTable.GetText229();
    }

    private string PaxSounds
    {
        get
        {
            // Off unless the cabin runs, passenger volume is nonzero and add-on sounds are not
            // off. One add-on choice passes through as is, and every other one maps to a single
            // fixed value.
            if (settings.CabinSimulation && settings.PassengerVolume != 0 && settings.CabinAddonSounds != StringTable.GetText46())
                return settings.CabinAddonSounds == StringTable.GetText240() ? StringTable.GetText240() : StringTable.GetText47();
            return StringTable.GetText46();
        }
    }

    public IReadOnlyList<string> VoiceOrders => voiceOrders;

    public Action<string>? CabinCheck { get => cabinCheck; set => cabinCheck = value; }

    /// <summary>
    /// Codes are queued here and sent from the main loop, so callers on other threads never touch
    /// the bridge.
    /// </summary>
    public bool QueueSimCommand(string code)
    {
        // Refused once stopped, so the caller learns the code will not be sent.
        if (stopped)
            return false;
        pendingCodes.Enqueue(code);
        return true;
    }

    public Func<bool>? CabinCheckRunning { get => cabinCheckRunning; set => cabinCheckRunning = value; }

    private bool SendAlways(string code)
    {
        // Bypasses the stopped flag. It is used for codes that restore the aircraft after a stop
        // or on shutdown.
        return bridge.SendCommand(code);
    }

    /// <summary>
    /// Order matters: pending codes are flushed and held autopilot and cabin state restored while
    /// sending is still possible, and only then is stopped set, after which Send refuses.
    /// </summary>
    public void StopFlight()
    {
        // A second stop does nothing and publishes no status.
        if (stopped)
            return;
        (bridge as SimulatorBridge)?.FlushQueue();
        ReleaseRadios();
        // Auto step climb is switched back on only when it was on before the crew held it.
        if (state.Steps.HoldingAutoStepClimb && state.Steps.AutoStepWasOn)
            SendAlways(StringTable.GetText241());
        // Steps are reset at the current session time, so step timing starts over on resume.
        state.Steps.Reset(sessionTime);
        foreach (FoCommand cabinEvent in cabinEvents.Finish(DateTime.UtcNow.TimeOfDay))
            SendAlways(cabinEvent.Code);
        if (pendingValues.Count > 0)
        {
            // Only the last queued value is restored; earlier ones were overwritten by it.
            SendAlways(pendingValues.Last().Item2 + StringTable.GetText242());
            pendingValues.Clear();
        }
        stopped = true;
        // Drops notices with a given prefix, the same prefix ResetFlightData removes.
        board.Notices.RemoveAll(notice => notice.StartsWith(StringTable.GetText785()));
        replyWindow.Close();
        board.Ptt = null;
        Voice?.Silence();
        // Voices and passenger audio are cut after stopped is set, so nothing new starts playing.
        Passengers?.StopAll();
        board.Stopped = true;
        log(StringTable.GetText243());
        PublishStatus(true);
        StateChanged?.Invoke();
    }

    /// <summary>
    /// A resume starts a fresh flight state and resets transitions, so progress from before the
    /// stop is not kept.
    /// </summary>
    public void ResumeFlight()
    {
        // Resuming a flight that is not stopped does nothing.
        if (!stopped)
            return;
        // Resuming also re-enables a disabled controller and saves that choice.
        bool wasDisabled = !enabled;
        if (wasDisabled)
        {
            enabled = true;
            settings.Enabled = true;
            board.Disabled = false;
            SaveSettings();
        }
        replyWindow.Close();
        board.Ptt = null;
        // Transition overrides are cleared before the new session is built. Otherwise its
        // components would start with the old values.
        ResetTransitions();
        (state, simState) = CreateState();
        // Counts ticks since this resume from zero.
        resumeTicks = 0;
        // A timeout request deferred while stopped is sent now, at 120,000 ms.
        if (timeoutPending)
        {
            timeoutPending = false;
            SendTimeout(120000);
        }
        board.Stopped = false;
        // Stopped is cleared last so no command is sent before the new state exists.
        stopped = false;
        // Voice commands are turned back on only after a disable. SetEnabled already told the
        // listener when it disabled them.
        if (wasDisabled && settings.VoiceCommands)
            VoiceCommandsChanged?.Invoke(true);
        log(StringTable.GetText244());
        PublishStatus(true);
        StateChanged?.Invoke();
    }

    public void EnqueueMessage(string message)
    {
        messages.Enqueue(message);
    }

    public string? UpdateVersion => pendingUpdate?.Version;

    public void HandleUpdateInfo(UpdateChecker.UpdateResult result)
    {
        // An installable update is stored and announced with its version label, and the rest of
        // the result is not used.
        UpdateInfo? info = result.Info;
        if (info != null && info.CanInstall)
        {
            pendingUpdate = info;
            EnqueueMessage(StringTable.GetText245() + UpdatePolicy.FormatSettingLabel(settings.UpdateWhenSimCloses, info.Version));
            return;
        }
        string message = result.Message;
        string? url = result.Url;
        // The result message gets a different suffix when a download URL came with it.
        EnqueueMessage(message + (!string.IsNullOrEmpty(url) ? StringTable.GetText246() : StringTable.GetText33()));
    }

    public string UpdateWhenSimCloses => settings.UpdateWhenSimCloses;

    public Action<string>? UpdateProblem { get => updateProblem; set => updateProblem = value; }

    public bool UpdateDryRun { get => updateDryRun; set => updateDryRun = value; }

    public Action<string>? UpdateWaiting { get => updateWaiting; set => updateWaiting = value; }

    /// <summary>
    /// Process handles are disposed at once; only the count is needed. Any failure counts as not
    /// running.
    /// </summary>
    private static bool SimRunning()
    {
        try
        {
            // Every process with the simulator's name counts. Handles are released before the
            // count is returned.
            Process[] processes = Process.GetProcessesByName(StringTable.GetText13());
            foreach (Process process in processes)
                process.Dispose();
            return processes.Length != 0;
        }
        catch
        {
            return false;
        }
    }

    private void InstallUpdate(bool runAfter = true)
    {
        // The volatile field is read once, so the checks and the install below all use the same
        // update.
        UpdateInfo? update = pendingUpdate;
        if (update == null || installing)
            return;
        // A dry run skips the simulator check so the download path can be exercised while the
        // simulator is open.
        if (!UpdateDryRun && SimRunning())
        {
            // The restart flag tells the host to install once the simulator closes. The earlier
            // update-available notice, built with the same prefix in HandleUpdateInfo, is replaced
            // by the waiting one.
            UpdateRestartPending = true;
            string wait = UpdatePolicy.FormatStatus(update.Version);
            log(StringTable.GetText247() + wait);
            board.Notices.RemoveAll(notice => notice.StartsWith(StringTable.GetText245()));
            // The waiting notice stays 10 seconds, and the start notice below 30.
            ShowNotice(wait, 10);
            UpdateWaiting?.Invoke(wait);
            return;
        }
        // Set on the calling thread before the task is queued, so a second call right away returns
        // at the guard.
        installing = true;
        log(StringTable.GetText248() + update.Version);
        ShowNotice(StringTable.GetText249() + update.Version + StringTable.GetText250(), 30);
        // Progress starts at 0 bytes with an unknown total.
        UpdateProgress = UpdatePolicy.FormatProgress(update.Version, 0L, null);
        Task.Run(async () =>
        {
            // Runs off the main loop; every field touched here is either volatile or only read by
            // the loop, and a failed or dry-run install always clears installing so a later
            // attempt can start.
            var (path, error) = await UpdateChecker.InstallUpdateAsync(update, AppHost.Folders.UpdateFolder,
                (done, total) =>
                {
                    string text = UpdatePolicy.FormatProgress(update.Version, done, total);
                    // Logs only when progress crosses a quarter of the total since the previous 80
                    // KiB chunk; for a 1,000,000-byte file, done 250,000 gives 1 while 169,080
                    // gives 0, so one line is written per quarter.
                    if (text != UpdateProgress && total is long size && size > 0 && done * 4L / size != (done - 81920L) * 4L / size)
                        log(StringTable.GetText1249() + text);
                    UpdateProgress = text;
                },
                text => log(StringTable.GetText1249() + text));
            // A null path means the download failed. The error goes to the log, the message queue
            // and the problem callback, and installing is cleared.
            if (path == null)
            {
                log(StringTable.GetText1249() + error);
                EnqueueMessage(error);
                installing = false;
                UpdateProgress = null;
                UpdateProblem?.Invoke(error);
                return;
            }
            log(StringTable.GetText1249() + Path.GetFileName(path) + StringTable.GetText1421());
            if (UpdateDryRun)
            {
                log(StringTable.GetText1422());
                UpdateProgress = null;
                installing = false;
                return;
            }
            // The simulator may have started while the download ran, so it is checked again before
            // launching the installer.
            if (SimRunning())
            {
                UpdateRestartPending = true;
                installing = false;
                UpdateProgress = null;
                string wait = UpdatePolicy.FormatStatus(update.Version);
                log(StringTable.GetText1423() + wait);
                EnqueueMessage(wait);
                UpdateWaiting?.Invoke(wait);
                return;
            }
            // The downloaded file is opened from the base folder, and runAfter is passed through.
            if (!UpdateChecker.OpenUrl(path, AppHost.Folders.Base, runAfter))
            {
                EnqueueMessage(StringTable.GetText1424());
                installing = false;
                UpdateProgress = null;
                UpdateProblem?.Invoke(StringTable.GetText1424());
                return;
            }
            // Exits only after the installer was started; every failure path above returns and
            // leaves the app running.
            Application.Exit();
        });
    }

    public void EnqueueCommand(string command, string text)
    {
        // Safe from any thread. ProcessCommands handles the item on the next drain.
        commands.Enqueue((command, text));
    }

    public Func<TimeSpan, Task<string?>>? CaptureBinding { get => captureBinding; set => captureBinding = value; }

    public Action<bool>? VoiceCommandsChanged { get => voiceCommandsChanged; set => voiceCommandsChanged = value; }

    public PeerList? Voice { get => voice; set => voice = value; }

    public WaveOutPlayer? Passengers
    {
        get => passengers;
        set
        {
            // A newly assigned player gets the crew output device at once, so it does not wait for
            // a settings change.
            passengers = value;
            if (value != null)
                value.Device = settings.CrewOutput;
        }
    }

    /// <summary>
    /// Runs on the main loop; pending sim codes go first, then control commands, which work even
    /// while stopped, then crew commands, which are ignored while stopped.
    /// </summary>
    private void ProcessCommands()
    {
        // Sent through Send, so codes queued just before a stop are dropped.
        while (pendingCodes.TryDequeue(out string? code))
            Send(code);

        while (commands.TryDequeue(out var item))
        {
            // Stop, resume, enable and disable are handled even while stopped, because they change
            // the stopped state itself.
            if (item.Command == StringTable.GetText251())
            {
                StopFlight();
            }
            else if (item.Command == StringTable.GetText252())
            {
                ResumeFlight();
            }
            else if (item.Command == StringTable.GetText253())
            {
                SetEnabled(true);
            }
            else if (item.Command == StringTable.GetText254())
            {
                SetEnabled(false);
            }
            else if (UpdatePolicy.IsKnownAnswer(item.Command))
            {
                HandleAction(item.Command, null, null, null);
            }
            else if (item.Command == StringTable.GetText205())
            {
                // Reports whether a client with a given role is connected. The log says whether
                // the broadcast went out and which state it carried.
                bool connected = server.HasClient(StringTable.GetText12());
                bool sent = server.BroadcastToHubs(JsonSerializer.Serialize(new BoolMessage<string, bool>(StringTable.GetText255(), connected)));
                log(sent
                    ? StringTable.GetText257() + (connected ? StringTable.GetText259() : StringTable.GetText258()) + StringTable.GetText54()
                    : StringTable.GetText256());
            }
            else if (!stopped)
            {
                string command = item.Command;
                if (command == StringTable.GetText195())
                {
                    // Only an ongoing main action is acted on. For pushback, boarding and every
                    // other action, a line saying why is logged instead.
                    MainAction action = StatusBuilder.MainActionFor(state, phase).Item1;
                    if (MainActionChecks.IsOngoingAction(action))
                        HandleAction(StringTable.GetText263(), null, null, null);
                    else
                        log(StringTable.GetText264() + (action == MainAction.Pushback ? StringTable.GetText267()
                            : action == MainAction.Boarding ? StringTable.GetText266() : StringTable.GetText265()));
                }
                else if (command == StringTable.GetText197())
                {
                    HandleAction(StringTable.GetText268(), null, null, null);
                }
                else if (command == StringTable.GetText201())
                {
                    HandleAction(StringTable.GetText269(), null, null, null);
                }
                else if (command == StringTable.GetText203())
                {
                    HandleAction(StringTable.GetText270(), null, null, null);
                }
                else if (command == StringTable.GetText199())
                {
                    // Toggles the step mode through ApplySetting with a JSON string value. The
                    // notice reads StepMode afterwards, so it shows the mode that resulted.
                    ApplySetting(StringTable.GetText199(), JsonDocument.Parse(JsonSerializer.Serialize(
                        settings.StepMode == StepMode.Off ? StringTable.GetText272() : StringTable.GetText271())).RootElement);
                    board.Notices.Add(settings.StepMode == StepMode.Off ? StringTable.GetText274() : StringTable.GetText273());
                }
                else if (command == StringTable.GetText211() || command == StringTable.GetText207() || command == StringTable.GetText209())
                {
                    // Each of three commands maps to one procedure kind, and the mapped kind is
                    // sent to one role.
                    server.SendToRole(StringTable.GetText275(), JsonSerializer.Serialize(new ProcedureMessage<string, string>(StringTable.GetText276(),
                        command == StringTable.GetText209() ? StringTable.GetText279()
                        : command == StringTable.GetText211() ? StringTable.GetText278() : StringTable.GetText277())));
                }
                else if (command == StringTable.GetText260())
                {
                    // A release clears the push-to-talk display only while it shows the talking
                    // state set below.
                    if (item.Text == StringTable.GetText280())
                    {
                        if (board.Ptt == StringTable.GetText281())
                            board.Ptt = null;
                    }
                    else
                    {
                        if (item.Text != StringTable.GetText46())
                            replyWindow.Begin();
                        // An empty text marks a short 3-second state; any other text opens the
                        // reply window for 30 seconds.
                        board.Ptt = item.Text == StringTable.GetText46() ? StringTable.GetText282() : StringTable.GetText281();
                        board.PttUntil = DateTime.UtcNow.AddSeconds(item.Text == StringTable.GetText46() ? 3 : 30);
                    }
                }
                else if (command == StringTable.GetText261())
                {
                    replyWindow.Close();
                    board.Ptt = null;
                }
                else if (command == StringTable.GetText262())
                {
                    if (aircraft != null)
                    {
                        // A known callout is used as is. Otherwise the heard words may become an
                        // answer.
                        CrewCommand? callout = ChecklistText.FindItem(item.Text);
                        if (callout == null)
                        {
                            string? heard = item.Text;
                            // Words that are not a known callout still count as an answer while
                            // the checklist waits for one, holds open, or expects exactly those
                            // words.
                            if (!string.IsNullOrEmpty(heard)
                                && (state.Checklists.AwaitingAnswer.HasValue || state.Checklists.OpenHold != null
                                    || state.Checklists.GetChallengeWords(aircraft).Contains(ChecklistText.NormalizeText(heard))))
                                callout = new AnswerCommand(ChecklistText.NormalizeText(heard));
                        }
                        // The reply window decides whether the answer is in time; once it expires
                        // a missing answer is passed to the checklist as null.
                        bool accepted = replyWindow.TryAccept(callout != null, DateTime.UtcNow, true);
                        log(StringTable.GetText283() + (item.Text ?? StringTable.GetText284())
                            + (callout != null && !accepted ? StringTable.GetText285() : StringTable.GetText33()));
                        // Every heard phrase goes into the radio history, whether or not it is
                        // accepted.
                        if (item.Text != null)
                            state.Radio.Record(item.Text, sessionTime);
                        // An accepted answer is shown for 3 seconds and executed. An expired
                        // window sends null, so the checklist treats the answer as missing.
                        if (accepted)
                        {
                            board.Ptt = item.Text;
                            board.PttUntil = DateTime.UtcNow.AddSeconds(3);
                            state.ExecuteCommand(callout, aircraft);
                        }
                        else if (replyWindow.Expired(DateTime.UtcNow))
                        {
                            board.Ptt = StringTable.GetText286();
                            board.PttUntil = DateTime.UtcNow.AddSeconds(3);
                            state.ExecuteCommand(null, aircraft);
                        }
                    }
                }
                // The status is published after every crew command, even one that changed nothing.
                PublishStatus(true);
            }
        }
    }

    /// <summary>
    /// Precedence: disabled, then connected states, then a rejected origin, then the bridge's own
    /// status.
    /// </summary>
    public string Status
    {
        get
        {
            // A disabled controller reports that first, even while connected.
            if (!enabled)
                return StringTable.GetText271();
            if (bridge.Connected)
            {
                if (!simReady)
                    return StringTable.GetText287();
                // A live bridge shows just the phase. A replay bridge puts its own status in front
                // of the phase.
                if (bridge is not ReplayBridge)
                    return StatusBuilder.PhaseLabel(phase);
                return bridge.Status + StringTable.GetText18() + StatusBuilder.PhaseLabel(phase);
            }
            // When not connected, a rejected client origin is reported in place of the bridge's
            // status.
            string? rejected = server.RejectedOrigin;
            if (rejected == null)
                return bridge.Status;
            return StringTable.GetText288() + rejected + StringTable.GetText289();
        }
    }

    private void SendTimeout(int? milliseconds)
    {
        // With a value, an integer message is sent. With null, a fixed text is sent as is.
        server.SendToRole(StringTable.GetText229(), milliseconds is int value
            ? JsonSerializer.Serialize(new IntMessage<string, int>(StringTable.GetText294(), value))
            : StringTable.GetText293());
    }

    private void ReleaseRadios()
    {
        // Reads the field into a local and checks for null, so it can be called before the first
        // session exists or from the loop's cleanup.
        CopilotSession current = state;
        if (current != null && current.Medical.HoldsRadios)
        {
            SendAlways(StringTable.GetText295());
            log(StringTable.GetText296());
        }
    }

    private void ResetFlightData(bool clearPlan, bool clearAltitudes = true)
    {
        // clearPlan drops the board's plan. The profile, airborne state, spoken lines and weather
        // overrides are always cleared.
        if (clearPlan)
            board.Plan = null;
        board.Profile.Clear();
        board.Airborne = null;
        board.Spoken.Clear();
        board.WeatherOverrides.Clear();
        // Optimum and maximum altitude are cleared together with lastPlanRemark, so the next
        // remark is parsed and shown again.
        if (clearAltitudes)
        {
            board.OptAltFt = null;
            board.MaxAltFt = null;
            lastPlanRemark = null;
        }
        pendingValues.Clear();
        // Clearing planChecked and lastPlanKey makes the next plan count as new.
        planChecked = false;
        lastPlanKey = null;
        board.Notices.RemoveAll(notice => notice.StartsWith(StringTable.GetText785()));
    }

    public async Task RunLoop(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            DateTime started = DateTime.UtcNow;
            try
            {
                // A failing tick is logged and the loop goes on, so one error does not end the
                // session.
                Tick();
            }
            catch (Exception ex)
            {
                log(StringTable.GetText302() + ex.GetType().Name + StringTable.GetText18() + ex.Message);
            }
            // Keeps a fixed 250 ms tick: the time Tick took is subtracted, and a tick that ran
            // longer starts the next one at once.
            TimeSpan wait = TimeSpan.FromMilliseconds(250) - (DateTime.UtcNow - started);
            if (wait > TimeSpan.Zero)
                await Task.Delay(wait, token).ContinueWith(_ => { });
        }
        // Cleanup sends its codes with SendAlways because the flight may already be stopped, where
        // Send would drop them.
        try
        {
            // Same release steps as StopFlight: held cabin events, auto step climb and radios.
            // They go through SendAlways because the flight may be stopped.
            foreach (FoCommand cabinEvent in cabinEvents.Finish(DateTime.UtcNow.TimeOfDay))
                SendAlways(cabinEvent.Code);
            if (state.Steps.HoldingAutoStepClimb && state.Steps.AutoStepWasOn)
                SendAlways(StringTable.GetText241());
            ReleaseRadios();
            // Gives queued outgoing messages up to one second to leave before the loop returns.
            server.WaitForDrain(TimeSpan.FromSeconds(1));
        }
        catch (Exception ex)
        {
            log(StringTable.GetText1310() + ex.Message);
        }
    }

    /// <summary>
    /// A recorder that throws once is dropped and disposed, so later ticks stop writing to it and
    /// the user gets one notice.
    /// </summary>
    private void WithRecorder(Action<LogWriter> action)
    {
        // Does nothing when no recording is running.
        LogWriter? current = recorder;
        if (current == null)
            return;
        try
        {
            action(current);
        }
        catch (Exception ex)
        {
            // Cleared before disposing so a failing Dispose still leaves no recorder behind.
            recorder = null;
            try
            {
                current.Dispose();
            }
            catch
            {
            }
            log(StringTable.GetText299() + ex.Message);
            board.Notices.Add(StringTable.GetText300());
        }
    }

    private void RequestLongTimeout()
    {
        // The request time is kept, and a 600 value is sent to the role.
        timeoutRequestedAt = DateTime.UtcNow;
        server.SendToRole(StringTable.GetText229(), JsonSerializer.Serialize(new TimeoutMessage<string, int>(StringTable.GetText301(), 600)));
    }

    private void MutePassengers()
    {
        // Three zero gains, one per passenger channel.
        Passengers?.SetGains(new double[3]);
    }

    private static string WithPrefix(bool primary, string text)
    {
        // Ordinal search for a marker. When found, the text before it is replaced by one of two
        // prefixes. When missing, the prefix goes in front of the whole text. Example: marker at
        // index 5 keeps characters 5 onward.
        int index = text.IndexOf(StringTable.GetText378(), StringComparison.Ordinal);
        return (primary ? StringTable.GetText380() : StringTable.GetText379()) + (index < 0 ? text : text.Substring(index));
    }

    /// <summary>
    /// The flight file is read at most every 10 seconds; a parse that yields null or fails keeps
    /// the previous plan.
    /// </summary>
    private void ReadFlightFile()
    {
        // With the option off, both ready flags drop at once and neither the file nor the feed is
        // read.
        if (!settings.SayIntentions)
        {
            state.Steps.SayIntentionsReady = false;
            sayIntentionsReady = false;
            return;
        }
        if (DateTime.UtcNow >= nextFlightFileRead)
        {
            // Scheduled before reading, so a missing or broken file is also retried only after 10
            // seconds.
            nextFlightFileRead = DateTime.UtcNow.AddSeconds(10);
            try
            {
                if (File.Exists(FlightApi.FlightFile))
                    flightFile = FlightApi.ParseFlightInfo(File.ReadAllText(FlightApi.FlightFile)) ?? flightFile;
            }
            catch (Exception)
            {
            }
            // Ready means the parsed file carries a key. A missing file never turns ready on.
            bool ready = flightFile?.HasKey ?? false;
            // Becoming ready marks the weather for refetch.
            if (ready && !sayIntentionsReady)
                weatherDirty = true;
            sayIntentionsReady = ready;
            state.Steps.SayIntentionsReady = ready;
            state.Steps.Callsign = flightFile?.Callsign;
            if (flightFile?.TransitionAltitudeFt is double altitude && !stopped)
            {
                // Whether the file value counts as transition altitude or level depends on the
                // current phase.
                string kind = SituationContext.TransitionKind(phase);
                FlightProgress context = state.Checklists.Context;
                // The file's value is ignored for the level once the destination's level is
                // resolved elsewhere, and is applied only when the value or its kind changed.
                bool resolved = kind == StringTable.GetText220()
                    && transitions.MatchesLast((context.Briefing.Destination ?? context.Plan?.Destination)?.ToUpperInvariant());
                if (!resolved && (altitude != lastFileTransition || kind != lastFileTransitionKind))
                {
                    lastFileTransition = altitude;
                    lastFileTransitionKind = kind;
                    // Example: the file says 18,000 while 18,000 is already in use. The value and
                    // kind are remembered but nothing is applied or logged, and the same value is
                    // not checked again.
                    if ((kind == StringTable.GetText224() ? TransitionAltitudeInUse : TransitionLevelInUse) != altitude)
                    {
                        ApplyTransition(kind, altitude);
                        log((kind == StringTable.GetText224() ? StringTable.GetText382() : StringTable.GetText381())
                            + StringTable.GetText383() + altitude.ToString(StringTable.GetText222()) + StringTable.GetText223());
                    }
                }
            }
        }
        // Polling is outside the 10-second block, so the feed is checked on every call once a key
        // is known.
        string? apiKey = flightFile?.ApiKey;
        // At most one feed poll runs at a time, at least 5 seconds apart; results are applied on
        // the main thread.
        if (apiKey == null || DateTime.UtcNow < nextFeedPoll || (feedTask != null && !feedTask.IsCompleted))
            return;
        nextFeedPoll = DateTime.UtcNow.AddSeconds(5);
        // The cursor is read on the main thread before the task starts, and the task asks only for
        // messages after it.
        long sinceId = flightFeed.SinceId;
        feedTask = Task.Run(async () =>
        {
            var feedMessages = await client.FetchRoutes(apiKey, sinceId);
            // A failed fetch returns null and queues nothing. The next poll, at least 5 seconds
            // later, asks again from the same cursor.
            if (feedMessages == null)
                return;
            mainThreadActions.Enqueue(new FlightFetchState { Owner = this, Messages = feedMessages }.Apply);
        });
    }

    private void StartRecording()
    {
        // A previous recorder is closed (removed if short) even when no new one will start.
        recorder?.DeleteIfShort();
        recorder = null;
        // Replays are never recorded; a recorder left from before is closed first in every case.
        if (!simReady || !settings.RecordFlights || bridge is ReplayBridge)
            return;
        try
        {
            // The name is a prefix, the UTC time and a suffix. A null RecordingsFolder makes
            // Path.Combine throw, and the catch below logs it.
            string path = Path.Combine(RecordingsFolder,
                StringTable.GetText390() + DateTime.UtcNow.ToString(StringTable.GetText391()) + StringTable.GetText392());
            recorder = new LogWriter(path, RecordKeys);
            log(StringTable.GetText393() + path);
        }
        catch (Exception ex)
        {
            log(StringTable.GetText394() + ex.Message + StringTable.GetText54());
        }
    }

    public void StopRecording()
    {
        // Short recordings are removed rather than kept.
        recorder?.DeleteIfShort();
        recorder = null;
    }

    private string? RecordingsSummary()
    {
        // The folder listing is cached for 30 seconds.
        if (DateTime.UtcNow - recordingsListedAt > TimeSpan.FromSeconds(30))
        {
            recordingsListedAt = DateTime.UtcNow;
            // Lists and describes the recordings folder. The text is reused until 30 seconds have
            // passed.
            recordingsSummary = FolderArchive.DescribeFolders(FolderArchive.ListFolders(RecordingsFolder));
        }
        return recordingsSummary;
    }

    /// <summary>
    /// Each message is handled in its own try so one bad message cannot stop the rest; each
    /// distinct error text is logged only once.
    /// </summary>
    private void ProcessInbox()
    {
        // Each item is a role and its JSON text. Messages from one role are handled inline, and
        // all others go to HandleAction.
        while (server.Inbox.TryDequeue(out var message))
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(message.Item2);
                JsonElement root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                    continue;

                // Null for a missing property or a non-string one, so a number in a string field
                // reads as absent.
                string? Read(string name)
                {
                    if (!root.TryGetProperty(name, out JsonElement property) || property.ValueKind != JsonValueKind.String)
                        return null;
                    return property.GetString();
                }

                if (message.Item1 == StringTable.GetText229())
                {
                    if (Read(StringTable.GetText395()) == StringTable.GetText396())
                    {
                        (bridge as SimulatorBridge)?.HandleReply(message.Item2);
                        // The bridge's reply tells that the simulator has an aircraft to read.
                        MarkSimReady();
                        continue;
                    }
                    if (Read(StringTable.GetText395()) == StringTable.GetText230())
                    {
                        string? ident = Read(StringTable.GetText397())?.Trim().ToUpperInvariant();
                        if (!string.IsNullOrEmpty(ident))
                        {
                            // Only a non-empty list replaces the stored one, and the approach
                            // selection is refreshed right after.
                            List<ApproachProcedure>? entries = ApproachProcedure.Parse(message.Item2);
                            if (entries != null && entries.Count > 0)
                            {
                                procedures[ident] = entries;
                                state.UpdateApproachSelection();
                            }
                        }
                        // The first position received for an airport is kept; later ones are
                        // ignored.
                        if (AltitudeParser.ParseNavDataJson(message.Item2) is { } airport && !airportData.ContainsKey(airport.Item1))
                        {
                            airportData[airport.Item1] = (airport.Item2, airport.Item3);
                            log(StringTable.GetText398() + airport.Item1 + StringTable.GetText399()
                                + airport.Item2.ToString(StringTable.GetText222()) + StringTable.GetText400()
                                + airport.Item3.ToString(StringTable.GetText222()) + StringTable.GetText401());
                        }
                        if (RunwayStore.Parse(message.Item2) is { } found)
                        {
                            // Runways are stored on every reply but logged only the first time an
                            // airport appears.
                            bool isNew = !runways.Has(found.Item1);
                            runways.Set(found.Item1, found.Item2);
                            if (isNew)
                            {
                                log(StringTable.GetText402() + found.Item1 + StringTable.GetText18() + string.Join(StringTable.GetText49(),
                                    found.Item2.Select(runway =>
                                        runway.Designation
                                        + ((runway.PrimarySide + runway.SecondarySide).Length == 0
                                            ? StringTable.GetText33()
                                            : StringTable.GetText100() + runway.PrimarySide + StringTable.GetText84() + runway.SecondarySide + StringTable.GetText54())
                                        + StringTable.GetText1231() + runway.Lat.ToString(StringTable.GetText1232())
                                        + StringTable.GetText49() + runway.Lon.ToString(StringTable.GetText1232())
                                        + StringTable.GetText49() + runway.DirectionTrue.ToString(StringTable.GetText1026())
                                        + StringTable.GetText1233() + runway.LengthM.ToString(StringTable.GetText222())
                                        + StringTable.GetText1234() + runway.WidthM.ToString(StringTable.GetText222())
                                        + StringTable.GetText1235())));
                            }
                        }
                        continue;
                    }
                    if (Read(StringTable.GetText395()) == StringTable.GetText403())
                    {
                        string? simCommand = Read(StringTable.GetText404());
                        if (simCommand != null)
                            (bridge as SimulatorBridge)?.QueueCommand(simCommand);
                        continue;
                    }
                    string? kind = Read(StringTable.GetText395());
                    if (kind == StringTable.GetText405() || kind == StringTable.GetText406())
                    {
                        // A missing or non-32-bit count reads as 0.
                        int first = root.TryGetProperty(StringTable.GetText407(), out JsonElement firstElement) && firstElement.TryGetInt32(out int firstValue) ? firstValue : 0;
                        int second = root.TryGetProperty(StringTable.GetText408(), out JsonElement secondElement) && secondElement.TryGetInt32(out int secondValue) ? secondValue : 0;
                        log(Read(StringTable.GetText395()) != StringTable.GetText406()
                            ? StringTable.GetText409() + first + StringTable.GetText410() + second + StringTable.GetText54()
                            : StringTable.GetText411() + first + StringTable.GetText412() + second + StringTable.GetText413()
                              + (second == 1 ? StringTable.GetText415() : StringTable.GetText414()) + StringTable.GetText54());
                        continue;
                    }
                    string? key = Read(StringTable.GetText416());
                    if (key != null && root.TryGetProperty(StringTable.GetText417(), out JsonElement raw))
                    {
                        // Values are dropped until the sim is ready, except for an older bridge.
                        if (!simReady && !server.OldBridge)
                            continue;
                        // Strings are unwrapped and anything else keeps its raw JSON. A number 5
                        // becomes "5", and a string "x" becomes x without quotes.
                        string value = raw.ValueKind == JsonValueKind.String ? raw.GetString() : raw.GetRawText();
                        // This key's value goes to the checklist tracker that EclAllows consults.
                        if (key == StringTable.GetText349())
                            ecl.Observe(value);
                        if (key == StringTable.GetText418())
                        {
                            value = ValueText.Normalize(value);
                            // A script value identical to the last one is skipped before it is
                            // recorded or applied.
                            if (value == scriptValue)
                                continue;
                            scriptValue = value;
                        }
                        // The sequence number orders values by arrival across keys.
                        lastValues[key] = (++valueSequence, value);
                        WithRecorder(r => r.WriteJsonRecord(sessionTime, key, value));
                        seenKeys?.Add(key);
                        // Only the presence of the property counts; its value is not read.
                        bool pushed = root.TryGetProperty(StringTable.GetText419(), out _);
                        if (key == StringTable.GetText337())
                        {
                            if (value != lastPlanRemark)
                            {
                                lastPlanRemark = value;
                                var (optimum, maximum) = StatusBuilder.ParseAltitudeLimits(value);
                                // The altitude change is logged only when optimum or maximum moved
                                // by 1000 ft or more; the board still takes each parsed value.
                                if (optimum is double opt && maximum is double max
                                    && (Math.Abs(opt - lastOptAlt) >= 1000 || Math.Abs(max - lastMaxAlt) >= 1000))
                                {
                                    lastOptAlt = opt;
                                    lastMaxAlt = max;
                                    log(StringTable.GetText420() + opt.ToString(StringTable.GetText222()) + StringTable.GetText421()
                                        + max.ToString(StringTable.GetText222()) + StringTable.GetText223());
                                }
                            }
                            // Parsed again outside the change check, so every remark updates the
                            // board. A missing limit keeps the board's previous value.
                            var (optAlt, maxAlt) = StatusBuilder.ParseAltitudeLimits(value);
                            board.OptAltFt = optAlt ?? board.OptAltFt;
                            board.MaxAltFt = maxAlt ?? board.MaxAltFt;
                        }
                        // Only values the bridge did not push are logged, cut to their first 300
                        // characters.
                        if (!pushed && (key == StringTable.GetText422() || key == StringTable.GetText423()))
                        {
                            log(StringTable.GetText424() + (key == StringTable.GetText422() ? StringTable.GetText425() : StringTable.GetText46())
                                + StringTable.GetText18() + (value.Length > 300 ? value.Substring(0, 300) : value));
                        }
                        // While stopped, the value is kept above but not passed into the session.
                        if (!stopped)
                        {
                            // Pushed values of this key take their own path into the state.
                            if (pushed && key == StringTable.GetText297())
                                state.PlanToAirport(value, sessionTime);
                            else
                                state.ReceiveFoJson(sessionTime, key, value);
                        }
                    }
                    continue;
                }
                HandleAction(Read(StringTable.GetText426()), Read(StringTable.GetText427()), Read(StringTable.GetText428()),
                    root.TryGetProperty(StringTable.GetText429(), out JsonElement arguments) ? (JsonElement?)arguments.Clone() : null);
            }
            catch (Exception ex)
            {
                // The key joins type and message, so the same exception text from a different type
                // is logged separately.
                if (reportedErrors.Add(ex.GetType().Name + StringTable.GetText430() + ex.Message))
                    log(StringTable.GetText431() + ex.GetType().Name + StringTable.GetText18() + ex.Message + StringTable.GetText54());
            }
        }
    }

    private string SavePointsFolder =>
        Path.Combine(Path.GetDirectoryName(SnapshotPath ?? AppHost.Folders.Session) ?? StringTable.GetText5(), StringTable.GetText582());

    private string? SnapshotPath
    {
        get
        {
            // The snapshot file sits next to the settings file. No settings path means no snapshot
            // path.
            string? path = SettingsPath;
            string? folder = path == null ? null : Path.GetDirectoryName(path);
            return folder == null ? null : Path.Combine(folder, StringTable.GetText583());
        }
    }

    private void DeleteSnapshot()
    {
        // Deletion failures are ignored, so a locked file stays behind without an error.
        try
        {
            string? path = SnapshotPath;
            if (path != null && File.Exists(path))
                File.Delete(path);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Looks at the current save and the three newest files by name, keeps those with the same
    /// title, and returns the newest one saved while airborne, or null.
    /// </summary>
    private FlightBriefing? LatestSavePoint(FlightBriefing? current)
    {
        var candidates = new List<FlightBriefing>();
        if (current != null)
            candidates.Add(current);
        if (Directory.Exists(SavePointsFolder))
        {
            string[] files;
            try
            {
                // A folder that cannot be listed counts as empty, so the current save alone is
                // considered.
                files = Directory.GetFiles(SavePointsFolder, StringTable.GetText592());
            }
            catch (Exception)
            {
                files = Array.Empty<string>();
            }
            // Sorted by file name in descending order, so name order decides which three files are
            // read.
            foreach (string file in files.OrderByDescending(file => file).Take(3))
            {
                try
                {
                    FlightBriefing? saved = JsonSerializer.Deserialize<FlightBriefing>(File.ReadAllText(file));
                    // With no current save any title matches.
                    if (saved != null && string.Equals(saved.Title, current?.Title ?? saved.Title, StringComparison.OrdinalIgnoreCase))
                        candidates.Add(saved);
                }
                catch (Exception)
                {
                }
            }
        }
        // Points saved on the ground never qualify. If every candidate is on the ground, the
        // result is null.
        return candidates.Where(point => !point.OnGround).OrderByDescending(point => point.SavedUtc).FirstOrDefault();
    }

    /// <summary>
    /// The three prefixes are the three outcomes OfferSavePoint writes, so the restore path can
    /// remove whichever offer is shown.
    /// </summary>
    private static bool IsSaveOffer(string notice) => notice.StartsWith(StringTable.GetText597()) || notice.StartsWith(StringTable.GetText596()) || notice.StartsWith(StringTable.GetText595());

    /// <summary>
    /// Once the simulator is ready with a plan, the flight saved before this start is offered: taken
    /// up here (vouched) or elsewhere, or the reason it cannot be resumed.
    /// </summary>
    private void OfferSavePoint(AircraftState snapshot, FlightPlan plan)
    {
        resumeOffered = true;
        FlightBriefing? saved;
        try
        {
            // A missing path or file gives null, which ends the offer quietly.
            saved = SnapshotPath is { } path && File.Exists(path) ? JsonSerializer.Deserialize<FlightBriefing>(File.ReadAllText(path)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            saved = null;
        }
        if (saved == null)
            return;
        // The route is origin and destination joined, so AAAA to BBBB gives AAAABBBB. Validate
        // returns whether to resume, whether it vouches for the save, and a reason otherwise.
        var (resume, vouched, reason) = saved.Validate(snapshot, string.Concat(plan.Origin, plan.Destination), DateTime.UtcNow);
        if (resume)
            savePoint = saved;
        // Each outcome gets its own prefix. A refused save shows its reason and is not kept as
        // savePoint.
        board.Notices.Add(resume ? (vouched ? StringTable.GetText595() : StringTable.GetText596()) + StatusFormatter.DescribeStatus(saved) : StringTable.GetText597() + reason);
    }

    public void Seek(TimeSpan time)
    {
        // Seeking is queued, so a call from the UI thread takes effect on the main loop.
        mainThreadActions.Enqueue(new SpanHolder { Owner = this, Time = time }.Apply);
    }

    private void RestoreSavePoint()
    {
        // The validated save point is the starting candidate, and newer airborne saves with its
        // title take precedence.
        FlightBriefing? point = LatestSavePoint(savePoint);
        if (point == null)
        {
            log(StringTable.GetText611());
            return;
        }
        // Payload slots are numbered from 1; negative values are left out.
        List<IndexedValue<int, double>>? payload = point.Payload?
            .Select((value, index) => new IndexedValue<int, double>(index + 1, value))
            .Where(entry => entry.Value >= 0)
            .ToList();
        server.SendToRole(StringTable.GetText229(), JsonSerializer.Serialize(
            new NineFieldRecord<string, double, double, double, double, double, double?, double?, List<IndexedValue<int, double>>>(
                StringTable.GetText612(), point.Lat, point.Lon,
                point.AltTrueFt ?? point.IndicatedAltitudeFt.GetValueOrDefault(),
                point.HdgTrue ?? point.MagneticHeading.GetValueOrDefault(),
                point.TrueAirspeedKt ?? point.IndicatedAirspeedKt.GetValueOrDefault(),
                point.FuelLeftGal, point.FuelRightGal, payload)));
        // The crew picks up where the save point left it once the simulator has settled there.
        settler.Reset();
        lastRestored = point;
        restoredAt = DateTime.UtcNow;
        // Any shown offer is removed before the restoring notice is added.
        board.Notices.RemoveAll(IsSaveOffer);
        board.Notices.Add(StringTable.GetText613() + StatusFormatter.DescribeStatus(point) + StringTable.GetText614());
        log(StringTable.GetText615() + StatusFormatter.DescribeStatus(point));
    }

    private void RunScripts(bool start)
    {
        // Starting and advancing both give steps that are sent in order to one role.
        foreach (CruiseCheck.CheckMessage step in start ? scripts.Start(scriptValue, DateTime.UtcNow) : scripts.Advance(scriptValue, DateTime.UtcNow))
        {
            server.SendToRole(StringTable.GetText229(), JsonSerializer.Serialize(
                new QuadMessage<string, string, string, bool>(StringTable.GetText348(), StringTable.GetText349(), step.Json, step.AsText)));
        }
        // Only new log lines are forwarded; scriptLogRead remembers how many were already read.
        while (scriptLogRead < scripts.Log.Count)
        {
            string line = scripts.Log[scriptLogRead];
            log(line);
            WithRecorder(r => r.WriteTextLine(sessionTime, StringTable.GetText1250(), StringTable.GetText683(), line));
            scriptLogRead++;
        }
        if (!scripts.Running)
        {
            // A finished script posts its result once. Any notice with a given prefix is removed
            // first, so only the latest result stays, and it is logged only on the start call.
            string? result = scripts.Result;
            if (result != null && !board.Notices.Contains(result))
            {
                board.Notices.RemoveAll(notice => notice.StartsWith(StringTable.GetText1237()));
                board.Notices.Add(result);
                if (start)
                    log(result);
                PublishStatus(true);
            }
        }
    }

    private void ShowNotice(string text, double seconds = 3)
    {
        // Added once, while the expiry is refreshed on every call.
        if (!board.Notices.Contains(text))
            board.Notices.Add(text);
        // Showing a notice again extends its expiry.
        noticeExpiry[text] = DateTime.UtcNow.AddSeconds(seconds);
        PublishStatus(true);
    }

    /// <summary>
    /// Timed notices with no expiry get the default lifetime; expired ones are removed, and a list
    /// copy is taken so removal does not disturb enumeration.
    /// </summary>
    private void ExpireNotices()
    {
        // Timed notices added elsewhere get a default lifetime the first time they are seen here.
        foreach (string notice in board.Notices)
        {
            if (StatusBuilder.IsTimedNotice(notice) && !noticeExpiry.ContainsKey(notice))
                noticeExpiry[notice] = DateTime.UtcNow + StatusBuilder.NoticeLifetime;
        }
        if (noticeExpiry.Count == 0)
            return;
        // Each expired notice is removed from both places and publishes status separately, so
        // several expiring together publish several times.
        foreach (string notice in noticeExpiry.Where(entry => DateTime.UtcNow >= entry.Value).Select(entry => entry.Key).ToList())
        {
            noticeExpiry.Remove(notice);
            board.Notices.Remove(notice);
            PublishStatus(true);
        }
    }

    private void StartTablet(bool newCode = false)
    {
        // A code that is not 6 characters long is replaced; a new code always differs from the old
        // one.
        if (newCode || settings.TabletCode.Length != 6)
        {
            string previousCode = settings.TabletCode;
            string code;
            do
            {
                code = DeviceAttach.GenerateCode();
            }
            while (code == previousCode);
            settings.TabletCode = code;
            SaveSettings();
        }
        // The tablet code is used as the server's access token.
        server.AccessToken = settings.TabletCode;
        // StartLan returns the address on success and null on failure.
        string? address = server.StartLan();
        string? previous = tabletStatus;
        tabletStatus = address == null ? StringTable.GetText425() : StringTable.GetText622() + address;
        if (tabletStatus != previous)
        {
            // When the server fails, local addresses are listed so the log can show them. On
            // success the list is emptied.
            tabletAddresses = address == null ? LocalAddresses() : [];
            log(address == null
                ? StringTable.GetText624() + string.Join(StringTable.GetText49(), tabletAddresses) + StringTable.GetText54()
                : StringTable.GetText623() + address + StringTable.GetText54());
        }
    }

    private void StopTablet()
    {
        server.StopLan();
        server.AccessToken = null;
        // Logged only when the status was not already off, so repeated stops log once.
        if (tabletStatus != StringTable.GetText46())
            log(StringTable.GetText625());
        tabletStatus = StringTable.GetText46();
    }

    private void OpenLanAccess()
    {
        // The status shows a pending state while the elevated helper runs.
        tabletStatus = StringTable.GetText626();
        lanStatus = StringTable.GetText33();
        string executable = Environment.ProcessPath ?? StringTable.GetText33();
        // Ports are the sequence derived from the configured port plus the server's current one,
        // without duplicates.
        List<int> ports = DeviceAttach.NextSequence(settings.Port).Append(server.Port).Distinct().ToList();
        Task.Run(() =>
        {
            string? error = null;
            try
            {
                // Started through the shell with an elevation verb and a hidden window. The task
                // waits up to 60 seconds for it to finish.
                var startInfo = new ProcessStartInfo(StringTable.GetText1299(), StringTable.GetText1300() + DeviceAttach.FormatMessage(executable, ports))
                {
                    UseShellExecute = true,
                    Verb = StringTable.GetText1301(),
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using (Process? process = Process.Start(startInfo))
                {
                    process?.WaitForExit(60000);
                }
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                error = StringTable.GetText1302();
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            mainThreadActions.Enqueue(() =>
            {
                // Status is set on the main thread after the helper ends, whether it succeeded or
                // not.
                tabletStatus = server.LanOn ? StringTable.GetText425() : StringTable.GetText46();
                lanStatus = error ?? StringTable.GetText920();
                log(error == null ? StringTable.GetText1304() : StringTable.GetText1303() + error + StringTable.GetText54());
                // If tablet access is wanted and the LAN server is still off, the tablet is
                // started again with the current code.
                if (settings.TabletAccess && !server.LanOn)
                    StartTablet(false);
                PublishStatus(true);
            });
        });
    }

    private List<string> LocalAddresses()
    {
        var found = new List<(string Address, bool HasGateway)>();
        try
        {
            // Interfaces that are down, loopback or tunnel are skipped.
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.OperationalStatus != OperationalStatus.Up
                    || networkInterface.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                    continue;
                IPInterfaceProperties properties = networkInterface.GetIPProperties();
                // An interface has a gateway when it lists an IPv4 gateway other than 0.0.0.0.
                bool hasGateway = properties.GatewayAddresses.Any(gateway =>
                    gateway.Address.AddressFamily == AddressFamily.InterNetwork && !gateway.Address.Equals(IPAddress.Any));
                foreach (UnicastIPAddressInformation unicast in properties.UnicastAddresses)
                {
                    // Only IPv4, non-loopback addresses are kept, and addresses starting with a
                    // given prefix are dropped. Enumeration errors leave whatever was found before
                    // them.
                    if (unicast.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(unicast.Address)
                        && !unicast.Address.ToString().StartsWith(StringTable.GetText627()))
                        found.Add((unicast.Address.ToString(), hasGateway));
                }
            }
        }
        catch (Exception)
        {
        }
        // Interfaces with an IPv4 gateway come first; at most three distinct URLs.
        return found.OrderByDescending(entry => entry.HasGateway).Select(TabletUrl).Distinct().Take(3).ToList();
    }

    private void SaveSettings()
    {
        // Without a settings path nothing is written. A failed save is logged and otherwise
        // ignored.
        string? path = SettingsPath;
        if (path == null)
            return;
        try
        {
            settings.Save(path);
        }
        catch (Exception ex)
        {
            log(StringTable.GetText578() + ex.Message);
        }
    }

    public void ApplyVoiceSettings()
    {
        // Does nothing until a voice player is assigned. Every voice setting is then copied over
        // at once.
        PeerList? current = Voice;
        if (current == null)
            return;
        current.Enabled = settings.VoiceCallouts;
        current.Volume = settings.CrewVolume;
        current.Device = settings.CrewOutput;
        current.AttendantVolume = settings.AttendantVolume;
        current.Headset = settings.HeadsetEffect;
        current.Voices[Speaker.Captain] = settings.CaptainVoice;
        current.Voices[Speaker.FirstOfficer] = settings.FirstOfficerVoice;
        current.Voices[Speaker.Attendant] = settings.AttendantVoice;
    }

    private void FetchSimBrief()
    {
        // The pilot ID is read on the calling thread, so a settings change during the fetch does
        // not affect this request.
        string pilotId = settings.SimBrief;
        Task.Run(async () =>
        {
            FlightPlan? plan = null;
            string message;
            try
            {
                (plan, message) = await client.FetchRoute(pilotId);
            }
            catch (Exception ex)
            {
                message = StringTable.GetText1358() + ex.Message;
            }
            mainThreadActions.Enqueue(() =>
            {
                log(message);
                // A plan that does not fit the aircraft is not applied; a notice is shown once
                // instead.
                if (plan != null && aircraft != null && !CopilotSession.PlanMatchesPosition(plan, aircraft))
                {
                    if (!board.Notices.Contains(StringTable.GetText1308()))
                        board.Notices.Add(StringTable.GetText1308());
                    log(StringTable.GetText1309());
                }
                else if (plan != null)
                {
                    // Applying clears the mismatch notice, installs the plan in context and board,
                    // and forces a weather fetch.
                    board.Notices.Remove(StringTable.GetText1308());
                    state.Checklists.Context.Plan = plan;
                    board.Plan = plan;
                    state.ApplyPlan();
                    RequestWeather(true);
                }
                else if (!board.Notices.Contains(message))
                {
                    board.Notices.Add(message);
                }
                PublishStatus(true);
            });
        });
    }

    private void RefreshTablet()
    {
        StartTablet(false);
    }

    private bool EclAllows(string key)
    {
        // With FollowEcl off every key is allowed, so the tracker is not consulted.
        return !settings.FollowEcl || ecl.Allows(key);
    }

    private string TabletUrl((string Address, bool HasGateway) entry)
    {
        // Uses the server's tablet port, not the configured port.
        return StringTable.GetText804() + entry.Address + StringTable.GetText805() + server.TabletPort;
    }

    private string[] BindingRow((string, string) row)
    {
        // Three columns: the action, its second field, and the bound key or a fallback text when
        // unbound.
        return new[] { row.Item1, row.Item2, settings.Bindings.TryGetValue(row.Item1, out string? bound) ? bound : StringTable.GetText33() };
    }

    private void LoadInputDevices()
    {
        // Devices are listed on the calling thread, and only the assignment of both lists is
        // queued for the main loop.
        List<string> devices = SpeechRecognizer.GetInputDeviceNames();
        List<string> outputs = PeerList.OutputDevices();
        mainThreadActions.Enqueue(() => (inputDevices, deviceList) = (devices, outputs));
    }

    private sealed partial class EntryLogger
    {
        /// <summary>
        /// Each writer records the same entry as a sample.
        /// </summary>
        internal void WriteA(LogWriter target)
        {
            target.WriteSample(entry);
        }

        internal void WriteB(LogWriter target)
        {
            target.WriteSample(entry);
        }

        internal void WriteC(LogWriter target)
        {
            target.WriteSample(entry);
        }

        internal void WriteD(LogWriter target)
        {
            target.WriteSample(entry);
        }
    }

    private sealed partial class PauseLogger
    {
        public FlightPauseMonitor Schedule = null!;
        public CrewController Owner = null!;

        internal void Write(LogWriter target)
        {
            // Writes the reason of the pause at pauseIndex, stamped with the snapshot's time.
            target.WriteTextLine(snapshot.TimeUtc, StringTable.GetText1250(), StringTable.GetText1251(), Schedule.Pauses[Owner.pauseIndex].Why);
        }
    }

    private sealed class PrefixMatcher
    {
        public string Prefix = null!;

        internal bool Matches(string text)
        {
            // StartsWith(string) compares with the current culture, unlike WithPrefix's ordinal
            // search.
            return text.StartsWith(Prefix);
        }
    }

    private sealed partial class TickWorker
    {
        public CrewController Owner = null!;

        internal void SendFirstOfficerCommands()
        {
            // The crew's own simulator codes (squawk, sim rate) are sent the same way, each once.
            for (List<string> codes = Owner.state.SimCodes; Owner.simCodesSent < codes.Count; Owner.simCodesSent++)
                Owner.Send(codes[Owner.simCodesSent]);
            for (List<string> codes = Owner.state.Compression.Codes; Owner.compressionSent < codes.Count; Owner.compressionSent++)
                Owner.Send(codes[Owner.compressionSent]);
            for (List<string> lines = Owner.state.Compression.Log; Owner.compressionLogged < lines.Count; Owner.compressionLogged++)
                Owner.log(lines[Owner.compressionLogged]);
            List<FoCommand> foCommands = Owner.state.FirstOfficer.Commands;
            // commandsSent is a cursor into a growing list, so each command is sent once even when
            // sending fails.
            while (Owner.commandsSent < foCommands.Count)
            {
                // An item the aircraft's checklist already shows done is left alone.
                if (!Owner.EclAllows(foCommands[Owner.commandsSent].Switch))
                {
                    Owner.commandsSent++;
                    continue;
                }
                // Send also fails while stopped, so commands produced then are consumed and logged
                // as failed, not sent later.
                if (!Owner.Send(foCommands[Owner.commandsSent].Code))
                {
                    Owner.log(StringTable.GetText1252() + foCommands[Owner.commandsSent].Text);
                }
                else
                {
                    string text = foCommands[Owner.commandsSent].Text;
                    // Only commands that were sent go into the recording.
                    Owner.WithRecorder(r => r.WriteTextLine(snapshot.TimeUtc, StringTable.GetText1287(), StringTable.GetText1288(), text));
                }
                Owner.commandsSent++;
            }
        }

        internal void PlayCabinSounds()
        {
            // Cabin events for this snapshot are sent, then at most one ambience sound.
            foreach (FoCommand cabinEvent in Owner.cabinEvents.EvaluateSnapshot(snapshot))
                Owner.Send(cabinEvent.Code);
            string? sound = Owner.paxAmbience.Next(snapshot, Owner.PaxSounds, Owner.state.CabinAddon.Running, Owner.sessionClock.Elapsed);
            if (sound != null)
                Owner.Send(sound);
        }

        internal void RunCabinOutput()
        {
            // Cabin commands are sent, its lines logged and its announcements handed to the
            // attendant as cue lines.
            foreach (string code in Owner.cabinOutput.Commands)
                Owner.Send(code);
            foreach (string line in Owner.cabinOutput.Lines)
                Owner.log(line);
            foreach (string announcement in Owner.cabinOutput.Announcements)
                Owner.state.Attendant.AddLineForCue(snapshot, announcement);
            // The cabin's sound cues and its passengers' clips play on the passengers' lanes, as
            // their clip requests do.
            foreach (string cue in Owner.cabinOutput.cueLog)
                Owner.Passengers?.PlayRandomPreset(CrewPaxAudio.Channel.Cabin, cue);
            foreach (var (channel, id) in Owner.cabinOutput.channelQueue)
                Owner.Passengers?.PlayRandomPreset(channel, id.ToString(CultureInfo.InvariantCulture));
        }

        internal void LogWeights()
        {
            // Nothing is logged without the first weight. The other two fall back to a placeholder
            // text when missing.
            if (!snapshot.Has(StringTable.GetText1260()))
                return;
            string line = StringTable.GetText1261() + snapshot[StringTable.GetText1260()].ToString(StringTable.GetText222())
                + StringTable.GetText1262()
                + (snapshot.Has(StringTable.GetText1263()) ? snapshot[StringTable.GetText1263()].ToString(StringTable.GetText222()) : StringTable.GetText1264())
                + StringTable.GetText1265()
                + (snapshot.Has(StringTable.GetText1266()) ? snapshot[StringTable.GetText1266()].ToString(StringTable.GetText222()) : StringTable.GetText1264());
            // The line is logged only when it differs from the last one.
            if (line != Owner.lastWeightLine)
            {
                Owner.lastWeightLine = line;
                Owner.log(StringTable.GetText1267() + line);
            }
        }

        internal void ResumeChecklists()
        {
            // Waits until a voice player exists and is idle. With no player, the resume stays
            // pending.
            if (Owner.checklistResumePending && Owner.Voice is { Idle: true })
            {
                Owner.checklistResumePending = false;
                Owner.state.Checklists.ExpireHoldWindow(snapshot.TimeUtc);
            }
        }

        internal void WatchCabinAddon()
        {
            foreach (string line in Owner.cabinAddonWatch.BuildLines(snapshot, Owner.state.CabinAddon.Running))
                Owner.log(line);
        }

        internal void UpdateAirports()
        {
            // Airport requests go first so their answers can feed the destination and departure
            // values on later calls.
            Owner.RequestAirportData();
            Owner.ApplyDestinationLevel();
            Owner.ApplyDepartureAltitude();
            Owner.state.Medical.TailNumber = (Owner.bridge as SimulatorBridge)?.Tail;
            Owner.state.Medical.SayIntentions = Owner.settings.SayIntentions;
            // Acts only on a change of the final-approach flag. Example: entering final with a
            // matching runway logs it and returns; entering without one logs nothing; leaving
            // final logs the exit line.
            if (Owner.state.OnFinal != Owner.onFinal)
            {
                Owner.onFinal = Owner.state.OnFinal;
                if (Owner.onFinal && Owner.runways.FindFinal(snapshot) is { } final)
                {
                    Owner.log(StringTable.GetText1268() + final.Item1.Designation + StringTable.GetText49()
                        + final.Item2.ToString(StringTable.GetText1026()) + StringTable.GetText1269());
                    return;
                }
                if (!Owner.onFinal)
                    Owner.log(StringTable.GetText1270());
            }
        }

        internal void RunAttendant()
        {
            var scenes = Owner.state.Attendant.Scenes;
            // scenesHandled and writesHandled work like commandsSent: each item is sent once in
            // order.
            while (Owner.scenesHandled < scenes.Count)
            {
                // Each scene is sent with a fixed suffix and logged by name.
                Owner.Send(scenes[Owner.scenesHandled].Scene + StringTable.GetText1271());
                Owner.log(StringTable.GetText1272() + scenes[Owner.scenesHandled].Name);
                Owner.scenesHandled++;
            }
            var writes = Owner.state.Attendant.Writes;
            while (Owner.writesHandled < writes.Count)
            {
                // A write is the value in invariant format, a separator, the variable name and a
                // closing text.
                Owner.Send(writes[Owner.writesHandled].Value.ToString(CultureInfo.InvariantCulture) + StringTable.GetText1204()
                    + writes[Owner.writesHandled].Lvar + StringTable.GetText54());
                // Writes with an empty description are sent but not logged.
                if (writes[Owner.writesHandled].What.Length > 0)
                    Owner.log(writes[Owner.writesHandled].What);
                Owner.writesHandled++;
            }
        }

        internal void RunSteps()
        {
            // stepsHandled advances for every step, including ones skipped because the flight is
            // stopped.
            for (List<TimedRecord> steps = Owner.state.Steps.Actions; Owner.stepsHandled < steps.Count; Owner.stepsHandled++)
            {
                switch (steps[Owner.stepsHandled])
                {
                    case StepClimbAction altitudeCall:
                        // The callouts are told of the new altitude even if Send refused it while
                        // stopped.
                        Owner.Send(altitudeCall.LevelFt + StringTable.GetText1273());
                        Owner.state.Callouts.MarkAircraftSetAltitude(altitudeCall.LevelFt, snapshot.TimeUtc);
                        Owner.log(StringTable.GetText1274() + altitudeCall.LevelFt);
                        break;
                    case StepCompleteAction:
                        Owner.Send(StringTable.GetText1275());
                        Owner.log(StringTable.GetText1276());
                        break;
                    case HoldAutoStepAction toggle:
                        Owner.Send((toggle.On ? 1 : 0) + StringTable.GetText1277());
                        Owner.log(StringTable.GetText1278() + (toggle.On ? StringTable.GetText425() : StringTable.GetText1279()));
                        break;
                    case ReadbackAction say:
                        string? apiKey = Owner.flightFile?.ApiKey;
                        // Readbacks need an API key from the flight file and a running flight.
                        // Otherwise they are skipped for good, since the cursor still advances.
                        if (apiKey == null || Owner.stopped)
                            break;
                        Owner.client.CheckReachable(apiKey, say.Words);
                        Owner.log(StringTable.GetText1280() + say.Words + StringTable.GetText75());
                        break;
                    case CpdlcAction text:
                        if (Owner.stopped)
                            break;
                        Owner.server.SendToRole(StringTable.GetText229(), JsonSerializer.Serialize(
                            new TripleMessage<string, string, string>(StringTable.GetText348(), StringTable.GetText1281(), text.Payload)));
                        // The level is logged in hundreds of feet, so 35,000 ft shows as 350
                        // before formatting.
                        Owner.log(StringTable.GetText1282() + (text.LevelFt / 100).ToString(StringTable.GetText1283()));
                        break;
                    case UplinkAction request:
                        if (Owner.stopped)
                            break;
                        Owner.server.SendToRole(StringTable.GetText229(), JsonSerializer.Serialize(
                            new TripleMessage<string, string, string>(StringTable.GetText348(), StringTable.GetText1284(), request.Payload)));
                        // The log line carries the request's response and sequence.
                        Owner.log(StringTable.GetText1285() + request.Response + StringTable.GetText1286() + request.Sequence);
                        break;
                }
            }
        }
    }

    private sealed partial class FlightFetchState
    {
        public CrewController Owner = null!;
        public List<FlightApi.PilotMessage> Messages = null!;
    }

    private sealed class WeatherRefresher
    {
        public CrewController Owner = null!;
        public List<string> Stations = null!;
        public bool WantRunways;
        public string? RunwayAirport;
        public string? RouteId;
        public bool UseAtis;
        public List<(string Role, string? Station)> Roles = null!;
        public FlightPlan? Plan;
        public CopilotSession State = null!;
        public FlightProgress Context = null!;

        internal string Override(string role, string fallback)
        {
            // A user-chosen station for the role overrides the fallback.
            return Owner.board.WeatherOverrides.TryGetValue(role, out string? chosen) ? chosen : fallback;
        }

        internal async Task RunAsync()
        {
            try
            {
                // Fetches run one after another. Runways, route text and the ATIS index are
                // fetched only when requested.
                List<(string, string, string)> reports = await Owner.client.FetchBatch(Stations);
                List<string>? runwayList = WantRunways ? await Owner.client.SearchNames(RunwayAirport) : null;
                string? routeText = RouteId != null ? await Owner.client.FetchRouteText(RouteId, Stations) : null;
                Dictionary<string, (string, string)>? atisIndex = UseAtis ? await Owner.client.LoadIndex() : null;
                var results = new List<(string Role, string Station, string Metar, string Taf, (string, string)? Atis)>();
                foreach (var (role, station) in Roles.Where(entry => entry.Station != null))
                {
                    var report = reports.FirstOrDefault(entry => entry.Item1 == station);
                    // An empty report falls back to the plan's own METAR for origin, destination
                    // or alternate, or to a fixed text for any other station.
                    if (string.IsNullOrEmpty(report.Item2) && Plan != null)
                    {
                        report.Item2 = station == Plan.Origin ? Plan.OriginMetar ?? StringTable.GetText33()
                            : station == Plan.Destination ? Plan.DestinationMetar ?? StringTable.GetText33()
                            : station == Plan.Alternate ? Plan.AlternateMetar ?? StringTable.GetText33()
                            : StringTable.GetText33();
                    }
                    (string, string)? atis = null;
                    // ATIS sources in order: the index, then the route text, then a per-station
                    // fetch. The last costs one extra request per station.
                    if (atisIndex != null && FeedParser.LookupAtis(atisIndex, station, role == StringTable.GetText385()) is { } indexed)
                    {
                        atis = (indexed.Item1, indexed.Item2 != null ? StringTable.GetText1426() + indexed.Item2 : StringTable.GetText1425());
                    }
                    else if (routeText != null && FeedParser.FindAtisText(routeText, station) is { } fromText)
                    {
                        atis = (fromText, StringTable.GetText500());
                    }
                    else if (await Owner.client.FetchPlace(station, role == StringTable.GetText385()) is { } fetched)
                    {
                        atis = (fetched.Item1, fetched.Item2 != null ? StringTable.GetText1428() + fetched.Item2 : StringTable.GetText1427());
                    }
                    // Missing METAR or TAF text becomes a fallback text, so the board entries are
                    // never null.
                    results.Add((role, station, report.Item2 ?? StringTable.GetText33(), report.Item3 ?? StringTable.GetText33(), atis));
                }
                Owner.mainThreadActions.Enqueue(() =>
                {
                    CrewController owner = Owner;
                    // Results for a state that was replaced meanwhile are dropped and the weather
                    // is marked for refetch.
                    if (State != owner.state)
                    {
                        owner.weatherDirty = true;
                        return;
                    }
                    // The board's runway list is replaced only when the search returned names.
                    if (runwayList != null && runwayList.Count > 0)
                    {
                        owner.runwaysAirport = RunwayAirport;
                        owner.board.Runways.Clear();
                        owner.board.Runways.AddRange(runwayList);
                    }
                    // An empty result or a missing runway list retries after 45 seconds.
                    if (results.All(result => string.IsNullOrEmpty(result.Metar)) || WantRunways && (runwayList == null || runwayList.Count <= 0))
                        owner.nextWeatherFetch = DateTime.UtcNow.AddSeconds(45);
                    owner.board.WeatherStatus = !results.All(result => string.IsNullOrEmpty(result.Metar))
                        ? StringTable.GetText1290() + owner.sessionTime.ToString(StringTable.GetText1291()) + StringTable.GetText392()
                        : StringTable.GetText1292();
                    owner.board.Weather.Clear();
                    foreach (var result in results)
                    {
                        owner.board.Weather.Add((result.Role, result.Station, result.Metar, result.Taf));
                        if (result.Atis is { } found)
                            owner.board.Atis[result.Station] = found;
                        else
                            owner.board.Atis.Remove(result.Station);
                        if (result.Role == StringTable.GetText385())
                            Context.DepartureAtisQnh = MetarReader.ParseAltimeter(result.Atis?.Item1!);
                        if (result.Role == StringTable.GetText386())
                            Context.DestinationAtisQnh = MetarReader.ParseAltimeter(result.Atis?.Item1!);
                        // An empty METAR leaves the earlier parsed report in context.
                        if (!string.IsNullOrEmpty(result.Metar))
                        {
                            MetarReport metar = MetarReader.ParseReport(result.Metar);
                            if (result.Role == StringTable.GetText385())
                                Context.DepartureMetar = metar;
                            if (result.Role == StringTable.GetText386())
                                Context.DestinationMetar = metar;
                        }
                    }
                    owner.PublishStatus(true);
                });
            }
            catch (Exception ex)
            {
                Owner.mainThreadActions.Enqueue(() =>
                {
                    // Any failure in the fetch chain is logged on the main loop and retried after
                    // 45 seconds.
                    Owner.log(StringTable.GetText1293() + ex.Message);
                    Owner.nextWeatherFetch = DateTime.UtcNow.AddSeconds(45);
                    Owner.board.WeatherStatus = StringTable.GetText1294();
                    Owner.PublishStatus(true);
                });
            }
        }
    }

    private sealed class PauseChecker
    {
        public JsonElement Value;
        public CrewController Owner = null!;

        internal bool IsTrue()
        {
            // Only a JSON true counts. The string "true" or a number does not.
            return Value.ValueKind == JsonValueKind.True;
        }

        internal bool IsPauseAirport((string, double, double) airport)
        {
            // An exact, case-sensitive match on the ident against the pause setting.
            return airport.Item1 == Owner.settings.PauseAtValue;
        }
    }

    private sealed partial class SpanHolder
    {
        public CrewController Owner = null!;
        public TimeSpan Time;
    }

    private sealed partial class AtisFetcher
    {
        public CrewController Owner = null!;

        internal async Task RunAsync()
        {
            try
            {
                try
                {
                    // The checker's own log lines go straight to the controller log, and the final
                    // message is queued.
                    CommunityCatalog.CommunityStatus status = await CommunityCatalog.CheckAsync(request, text => Owner.log(text));
                    Owner.EnqueueMessage(status.Message);
                }
                catch (Exception ex)
                {
                    Owner.log(StringTable.GetText1429() + ex.GetType().Name + StringTable.GetText18() + ex.Message);
                    Owner.EnqueueMessage(StringTable.GetText1430());
                }
            }
            finally
            {
                Owner.communityBusy = false;
            }
        }
    }

    private sealed partial class TimedLookup
    {
        public CrewController Owner = null!;
        public string Action = null!;

        /// <summary>
        /// The countdown text combines the time left with the prompt.
        /// </summary>
        internal string Describe(TimeSpan remaining)
        {
            return StatusBuilder.Countdown(remaining, prompt);
        }
    }

    private sealed class TimedRequest
    {
        public Func<TimeSpan, Task<string?>> Capture = null!;
        public TimedLookup Lookup = null!;

        internal async Task RunAsync()
        {
            string? binding = null;
            try
            {
                // Waits up to 10 seconds for a key. An error counts the same as no key.
                binding = await Capture(TimeSpan.FromSeconds(10));
            }
            catch (Exception)
            {
            }
            CrewController owner = Lookup.Owner;
            owner.mainThreadActions.Enqueue(() =>
            {
                // The capturing state is cleared whether or not a key was caught.
                owner.capturingBinding = null;
                if (binding != null)
                {
                    // A new dictionary is assigned so the settings object sees a change instead of
                    // an edit in place.
                    owner.settings.Bindings = new Dictionary<string, string>(owner.settings.Bindings) { [Lookup.Action] = binding };
                    owner.SaveSettings();
                    owner.log(StringTable.GetText1307() + Lookup.Action + StringTable.GetText580() + binding);
                }
                owner.PublishStatus(true);
            });
        }
    }

    private sealed class AltitudeLookup
    {
        public string Ident = null!;
        public CopilotSession State = null!;
        public TimedRequest Request = null!;

        internal async Task RunAsync()
        {
            (double, double, double?)? result = null;
            try
            {
                // A failed lookup leaves the result null. Either way the result is queued for the
                // main loop.
                result = await Request.Lookup.Owner.client.Geocode(Ident);
            }
            catch (Exception)
            {
            }
            Request.Lookup.Owner.mainThreadActions.Enqueue(new AltitudeResult { Result = result, Lookup = this }.Apply);
        }
    }

    private sealed partial class AltitudeResult
    {
        /// <summary>
        /// Null when the geocode lookup failed or found nothing.
        /// </summary>
        public (double, double, double?)? Result;
        public AltitudeLookup Lookup = null!;
    }
}
