/*
 * Drives the checklist sequence tick by tick. Update copies cockpit observations into Context
 * (runway occupancy, tests, brakes, reversers, trim). It then either leaves the active run open
 * during takeoff roll or landing, or lets AdvanceChecklists pick the next due checklist and
 * StepChecklist move it from Flow to Offered to Reading. Deferred open items are serviced when
 * nothing is active, when the active run is offered but unconfirmed, or when it is paused in the
 * air. Lines and Events accumulate. Update returns the lines added during its call, or an empty
 * list when it stops early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Advisories;
using App.Efb;
using App.Text;
using ZalmeVex.Core;

namespace Aircraft.CabinSound;

/// <summary>
/// Runs the checklists as they come due: offers each one, reads its items, keeps deferred
/// items open and tracks the cockpit tests the checks depend on.
/// </summary>
public sealed partial class ChecklistEngine
{
    public const string SkippedPrefix = "Skipped: ";
    private const string StallProtectFailCas = "cas-flt_ctrl-caution-stall-protect-fail";

    /// <summary>
    /// Pace divides this by SpeedScale: 3 s / 1.5 = 2 s at speed 1.
    /// </summary>
    public static readonly TimeSpan basePace = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan shortPause = TimeSpan.FromSeconds(1.5);
    public static readonly TimeSpan longPause = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan runwayLeaveDelay = TimeSpan.FromSeconds(3);
    /// <summary>
    /// ObserveCasMessage matches these as substrings of incoming text.
    /// </summary>
    private static readonly string[] stallCasMessages = { StringTable.LoadString934(), StringTable.LoadString935(), StringTable.LoadString863() };
    public static readonly TimeSpan skipWindow = TimeSpan.FromSeconds(5);

    private readonly ChecklistRunner runner;
    /// <summary>
    /// Deferred items that outlive their run, serviced by ServiceOpenItems.
    /// </summary>
    private readonly List<OpenItem> openItems = new();
    /// <summary>
    /// Set by the first Update or by RestoreOutcomes. The first Update in the air rewinds to the
    /// checklist due now.
    /// </summary>
    private bool initialized;
    private ActiveChecklist active;
    /// <summary>
    /// Position in AllChecklists where AdvanceChecklists starts its search when no main run is
    /// active.
    /// </summary>
    private int nextIndex;
    private bool confirmRequested;
    private bool holdRequested;
    /// <summary>
    /// Events count at the last clear. Challenge de-duplication only searches events after it.
    /// </summary>
    private int eventMark;
    private bool readNowRequested;
    private OpenItem heldItem;
    /// <summary>
    /// NaN disables the turn-off test in Update.
    /// </summary>
    private double runwayHeading = double.NaN;
    private TimeSpan? offRunwaySince;
    /// <summary>
    /// Last rounded selector position. 0 disables the position-left test.
    /// </summary>
    private int lastTestSelector;
    private bool selectorUntouched = true;
    private TimeSpan? lastHoldAt;
    private double? lastStabTrim;
    private TimeSpan? briefingStartedAt;
    /// <summary>
    /// Time of the current Update, compared by LastSpokenIndex.
    /// </summary>
    private TimeSpan tickTime;
    private TimeSpan? radioBusySince;
    private string pendingChallenge;
    private List<string> briefingLines = new();
    /// <summary>
    /// MinValue means no briefing is holding up open items.
    /// </summary>
    private TimeSpan briefingUntil = TimeSpan.MinValue;
    private string openHold;

    public ChecklistEngine(ChecklistRunner runner, FlightProgress context = null)
    {
        this.runner = runner;
        Context = context ?? new FlightProgress();
    }

    public double Speed { get; set; } = 1;

    /// <summary>
    /// Up to 0.75 gives 1. Between 0.75 and 1 it rises linearly (0.9 gives 1.3). From 1 on it is
    /// the speed clamped to 1..2 times 1.5, so 1 gives 1.5 and 2 or more gives 3.
    /// </summary>
    public static double SpeedScale(double speed)
    {
        if (speed <= 0.75) return 1;
        if (speed < 1) return 1 + (speed - 0.75) * 2;
        return Math.Clamp(speed, 1, 2) * 1.5;
    }

    private double ActiveSpeed => Tutorial ? 1 : SpeedScale(Speed);

    public TimeSpan Pace => Tutorial ? Pacing.TutorialPace : TimeSpan.FromSeconds(basePace.TotalSeconds / SpeedScale(Speed));

    public bool Tutorial { get; set; }

    /// <summary>
    /// Thresholds compare the raw Speed, not SpeedScale.
    /// </summary>
    public TimeSpan ItemGap
    {
        get
        {
            if (Tutorial) return TimeSpan.FromSeconds(1.5);
            if (Speed <= 0.75) return TimeSpan.FromSeconds(1.2);
            if (Speed <= 1) return TimeSpan.FromSeconds(0.75);
            if (Speed <= 1.5) return TimeSpan.FromSeconds(0.45);
            return TimeSpan.FromSeconds(0.25);
        }
    }

    /// <summary>
    /// Never shorter than Pace: an estimated 1.2 s item still takes 2 s at speed 1.
    /// </summary>
    public TimeSpan ItemDuration(string challenge, string response)
    {
        var duration = ReadbackFormatter.EstimateDelay(challenge, response) + ItemGap;
        return duration > Pace ? duration : Pace;
    }

    /// <summary>
    /// How long a line takes to read aloud, from its word count.
    /// </summary>
    public static TimeSpan EstimateReadTime(string line) => TimeSpan.FromSeconds(0.3 + 0.33 * line.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries).Length);

    /// <summary>
    /// EstimateReadTime splits on spaces and commas, so ten words take 0.3 + 3.3 = 3.6 s. Divided
    /// by ActiveSpeed 1.5 at speed 1, that gives 2.4 s.
    /// </summary>
    private TimeSpan ScaledReadTime(string line) => TimeSpan.FromSeconds(EstimateReadTime(line).TotalSeconds / ActiveSpeed);

    /// <summary>
    /// Keyed by checklist id, a separator and item index. Reset clears it.
    /// </summary>
    public Dictionary<string, TimeSpan> SaidAt { get; } = new();

    public FlightProgress Context { get; }

    /// <summary>
    /// With a value, offered checklists confirm after this long and the name is announced on offer.
    /// Null waits for RequestConfirm and announces the name when reading starts.
    /// </summary>
    public TimeSpan? AutoConfirm { get; set; } = TimeSpan.FromSeconds(4);

    public TimeSpan? AcceptHoldsAfter { get; set; }

    public bool AssumeFoSwitchesMove { get; set; }

    public List<CalloutMessage> Lines { get; } = new();

    public List<Reminder> Events { get; } = new();

    /// <summary>
    /// A checklist with any entry is never offered again by AdvanceChecklists.
    /// </summary>
    public Dictionary<string, ChecklistStage> Outcome { get; } = new();

    /// <summary>
    /// Lasts one tick; ClearRequests resets it at the end of Update.
    /// </summary>
    public void RequestConfirm() => confirmRequested = true;

    /// <summary>
    /// Asked before reading an offered, confirmed checklist. Null counts as ready.
    /// </summary>
    public Func<string, bool> ReadyToRead { get; set; }

    /// <summary>
    /// Id of a checklist that is confirmed, not blocked and waiting only to be read; otherwise
    /// null.
    /// </summary>
    public string WaitingToRead
    {
        get
        {
            var run = active;
            if (run == null || run.Stage != ChecklistStage.Offered || !run.Confirmed || run.BlockedMessage != null) return null;
            return run.Checklist.Id;
        }
    }

    public string BlockedText
    {
        get
        {
            var run = active;
            if (run == null || run.Stage != ChecklistStage.Offered || !run.Confirmed) return null;
            return run.BlockedMessage;
        }
    }

    public void RequestReadNow() => readNowRequested = true;

    /// <summary>
    /// While an item awaits an answer, this marks it challenged, which hides it from WaitingItem
    /// and AwaitingAnswer. Otherwise it raises a one-tick hold request that ServiceOpenItems and
    /// TrySkipCurrent act on.
    /// </summary>
    public void HoldChecklist()
    {
        var run = active;
        if (run != null && run.Awaiting && run.WaitingMessage == null)
        {
            run.Challenged = true;
            return;
        }
        holdRequested = true;
    }

    public bool PilotAnswers { get; set; }

    public bool AnswerAllChecklists { get; set; }

    public bool BriefCopilotYourself { get; set; }

    public (string, string)? AwaitingAnswer
    {
        get
        {
            var run = active;
            // Null once the item is challenged, waiting on a message or past the last item.
            if (run == null || !run.Awaiting || run.Challenged || run.WaitingMessage != null || run.Cursor >= run.Checklist.Items.Length) return null;
            return (run.Checklist.Items[run.Cursor].Challenge, run.Checklist.Items[run.Cursor].Response);
        }
    }

    public string VerifyWaitingItem(AircraftState state)
    {
        if (state == null) return null;
        var item = WaitingItem;
        // Skipped for first-officer items when their switches are assumed to move.
        if (item == null || item.Verify == null || (AssumeFoSwitchesMove && item.Check == ItemCheck.Fo)) return null;
        return item.Verify(state, Context);
    }

    private ChecklistChallenge WaitingItem
    {
        get
        {
            var run = active;
            if (run == null || !run.Awaiting || run.Challenged || run.WaitingMessage != null || run.Cursor >= run.Checklist.Items.Length) return null;
            return run.Checklist.Items[run.Cursor];
        }
    }

    private ChecklistChallenge HeldOpenItem
    {
        get
        {
            if (OpenHold == null) return null;
            var held = heldItem;
            // The index guard returns null for an out-of-range item.
            if (held == null || held.ItemIndex >= held.Checklist.Items.Length) return null;
            return held.Checklist.Items[held.ItemIndex];
        }
    }

    public Checklist View
    {
        get
        {
            if (active != null)
                return new Checklist(active.Checklist.Id, active.Checklist.Name, active.Stage, active.Checklist.Items.Select(ItemRow).ToList(), active.HoldNote, LastSpokenIndex());
            return null;
        }
    }

    /// <summary>
    /// Answered items show a fixed table string. Otherwise the response SpeakItem recorded is
    /// shown, falling back to the listed response. The length check guards a short ItemStates
    /// array.
    /// </summary>
    private (string, string, ItemState) ItemRow(ChecklistChallenge item, int index)
    {
        return (item.Challenge,
            active.ItemsAnswered.Contains(index) ? StringTable.LoadString936() : active.Answers.TryGetValue(index, out var answer) ? answer : item.Response,
            active.ItemStates.Length > index ? active.ItemStates[index] : default);
    }

    /// <summary>
    /// Searches from the end for the highest Done item whose recorded time is later than the
    /// current tick.
    /// </summary>
    private int? LastSpokenIndex()
    {
        var run = active;
        if (run == null) return null;
        for (int i = run.Checklist.Items.Length - 1; i >= 0; i--)
        {
            if (run.ItemStates.Length > i && run.ItemStates[i] == ItemState.Done
                && SaidAt.TryGetValue($"{run.Checklist.Id}{StringTable.LoadString868()}{i}", out var said) && said > tickTime)
                return i;
        }
        return null;
    }

    /// <summary>
    /// Lists resolved items too, with challenge and response joined by a table separator.
    /// </summary>
    public IReadOnlyList<ChecklistItem> OpenItems => openItems
        .Select(item => new ChecklistItem(item.Checklist.Id, item.ItemIndex, item.Checklist.Items[item.ItemIndex].Challenge + StringTable.LoadString98() + item.Checklist.Items[item.ItemIndex].Response, false, item.Resolved))
        .ToList();

    public string HoldText => active?.HoldNote;

    /// <summary>
    /// Returns false when not reading or already on standby. The reminder names the current
    /// challenge, or a table string past the last item.
    /// </summary>
    public bool BeginReadAloud(AircraftState state)
    {
        var run = active;
        if (run == null || run.Stage != ChecklistStage.Reading || run.Standby) return false;
        run.Standby = true;
        Events.Add(new Reminder(state.TimeUtc, run.Checklist.Id, StringTable.LoadString869(),
            run.Cursor < run.Checklist.Items.Length ? StringTable.LoadString871() + run.Checklist.Items[run.Cursor].Challenge : StringTable.LoadString870()));
        return true;
    }

    public bool EndReadAloud(AircraftState state)
    {
        var run = active;
        if (run == null || !run.Standby) return false;
        run.Standby = false;
        // Leaving standby keeps at least one second before the next item.
        if (run.HoldUntil < state.TimeUtc + TimeSpan.FromSeconds(1)) run.HoldUntil = state.TimeUtc + TimeSpan.FromSeconds(1);
        Events.Add(new Reminder(state.TimeUtc, run.Checklist.Id, StringTable.LoadString872(),
            run.Cursor < run.Checklist.Items.Length ? run.Checklist.Items[run.Cursor].Challenge : StringTable.LoadString873()));
        return true;
    }

    public bool OnStandby => active != null && active.Standby;

    public string WaitingText
    {
        get
        {
            var run = active;
            if (run == null || run.Stage != ChecklistStage.Reading) return null;
            return run.WaitingMessage;
        }
    }

    public List<CalloutMessage> Update(AircraftState state, FlightPhase phase)
    {
        int from = Lines.Count;
        tickTime = state.TimeUtc;
        ArmDescentItem(state, phase);

        // OnRunwaySince keeps the first tick on the runway until the aircraft leaves it.
        if (state.OnGround && state.OnRunway) Context.OnRunwaySince ??= state.TimeUtc;
        else Context.OnRunwaySince = null;

        if (state.BothEnginesRunning) Context.EnginesHaveRun = true;

        // Both engines running in preflight, with a certain checklist active or done, restarts the
        // sequence from another checklist.
        if (phase == FlightPhase.Preflight && state.OnGround && state.BothEnginesRunning)
        {
            if (active?.Checklist.Id == StringTable.LoadString874() || Outcome.ContainsKey(StringTable.LoadString874()))
                ClearFromChecklist(StringTable.LoadString875(), state, StringTable.LoadString876());
        }

        // After two minutes, ExpireHoldWindow can no longer cut a briefing short.
        if (briefingStartedAt is { } started && state.TimeUtc - started > TimeSpan.FromMinutes(2)) briefingStartedAt = null;

        // A reading below 95, or a missing one, clears the timestamp.
        if (state.Has(StringTable.LoadString877()) && state[StringTable.LoadString877()] >= 95) Context.ApuAtSpeedSince ??= state.TimeUtc;
        else Context.ApuAtSpeedSince = null;

        if (state.Has(StringTable.LoadString878()))
        {
            // Trim counts as moved on a change over 0.005 between ticks.
            if (lastStabTrim is { } trim && Math.Abs(state[StringTable.LoadString878()] - trim) > 0.005) Context.StabTrimMovedAt = state.TimeUtc;
            lastStabTrim = state[StringTable.LoadString878()];
        }

        if (state.Has(StringTable.LoadString879()))
        {
            // The fire test is done on the falling edge: a value above 0.5 followed by one at or
            // below it.
            bool fireTest = state[StringTable.LoadString879()] > 0.5;
            if (Context.FireTestRunning && !fireTest) Context.FireTestDone = true;
            Context.FireTestRunning = fireTest;
        }

        if (state.GetInt(StringTable.LoadString880()) == 0) Context.ApuBleedOffSince ??= state.TimeUtc;
        else Context.ApuBleedOffSince = null;

        // Brake and reverser checks reset when the engines stop. On the ground with both engines
        // running, moving at 1 or more with two readings above 0.1 counts as braking. A reverse
        // selection or either reading above 5 counts as reversers.
        if (state.EnginesStopped)
        {
            Context.BrakesChecked = false;
            Context.ReversersChecked = false;
        }
        else if (state.OnGround && state.BothEnginesRunning)
        {
            if (state.GroundSpeed >= 1 && state.Has(StringTable.LoadString881()) && state[StringTable.LoadString881()] > 0.1 && state[StringTable.LoadString882()] > 0.1)
                Context.BrakesChecked = true;
            if (state.ReverseSelected || state.Has(StringTable.LoadString782()) && state[StringTable.LoadString782()] > 5 || state.Has(StringTable.LoadString783()) && state[StringTable.LoadString783()] > 5)
                Context.ReversersChecked = true;
        }

        if (state.Has(StringTable.LoadString883()))
        {
            bool pressed = state[StringTable.LoadString883()] > 0.5;
            // Same falling-edge rule as the fire test.
            if (Context.CvrTestPressed && !pressed) Context.CvrTested = true;
            Context.CvrTestPressed = pressed;
        }

        // A test runs while any of its switches is above 0.5. After it stops, it must stay quiet
        // for ShortWaitTime before MarkEmsTestDone. The quiet timer restarts while the test
        // selector is held, except for one test.
        foreach (var (test, switches) in ChecklistRules.EmsTestMap)
        {
            if (switches.Any(state.Has))
            {
                bool running = switches.Any(name => state.Has(name) && state[name] > 0.5);
                bool selectorHeld = test != StringTable.LoadString884() && state.Has(StringTable.LoadString885()) && state[StringTable.LoadString885()] > 0.5;
                if (running)
                {
                    // Starting the stall test afresh forgets earlier stall CAS sightings.
                    if (test == StringTable.LoadString862() && !Context.EmsTestsRunning.Contains(StringTable.LoadString862()) && !Context.StallPusherDone && !Context.EmsTestsDone.Contains(StringTable.LoadString862()))
                    {
                        Context.StallCasSeen = false;
                        Context.StallProtectCasSeen = false;
                        Context.StallCasActive.Clear();
                    }
                    Context.EmsTestsRunning.Add(test);
                    Context.EmsTestQuietSince.Remove(test);
                }
                else if (Context.EmsTestsRunning.Contains(test))
                {
                    if (selectorHeld)
                    {
                        Context.EmsTestQuietSince.Remove(test);
                    }
                    else
                    {
                        if (!Context.EmsTestQuietSince.TryGetValue(test, out var quietSince)) Context.EmsTestQuietSince[test] = quietSince = state.TimeUtc;
                        if (AircraftState.Elapsed(quietSince, state.TimeUtc) >= ChecklistRules.ShortWaitTime)
                        {
                            Context.EmsTestsRunning.Remove(test);
                            Context.EmsTestQuietSince.Remove(test);
                            MarkEmsTestDone(test);
                        }
                    }
                }
            }
        }

        if (state.Has(StringTable.LoadString885()))
        {
            // Moving to position 2 while the stall test isn't done resets stall tracking.
            int selector = (int)Math.Round(state[StringTable.LoadString885()]);
            if (selector == 2 && lastTestSelector != 2 && !Context.EmsTestsDone.Contains(StringTable.LoadString862()))
            {
                Context.StallPusherDone = false;
                Context.StallCasSeen = false;
                Context.StallProtectCasSeen = false;
                Context.StallCasActive.Clear();
            }
            // Leaving a labelled position while the second reading still shows it completes that
            // test. For example, moving from 3 to 4 with the second reading at 3 completes label
            // 3's test.
            if (lastTestSelector > 0 && selector != lastTestSelector && state.Has(StringTable.LoadString886())
                && (int)Math.Round(state[StringTable.LoadString886()]) == lastTestSelector && ChecklistRules.ItemLabels.TryGetValue(lastTestSelector, out var label))
            {
                if (label == StringTable.LoadString887())
                {
                    Context.FireTestDone = true;
                }
                else
                {
                    Context.EmsTestsRunning.Remove(label);
                    Context.EmsTestQuietSince.Remove(label);
                    MarkEmsTestDone(label);
                }
            }
            lastTestSelector = selector;
        }

        if (state.Has(StringTable.LoadString886()))
        {
            // A value not within 0.5 of 1 marks the control touched. Returning near 1 afterwards
            // counts as a fire test.
            if (!(Math.Abs(state[StringTable.LoadString886()] - 1) < 0.5)) selectorUntouched = false;
            else if (!selectorUntouched) Context.FireTestDone = true;
        }

        if (state.Has(StringTable.LoadString888())) Context.MagVarEast = state[StringTable.LoadString888()];

        if (Context.MustLeaveRunway)
        {
            // The heading change is folded to -180..180: runway 90 and heading 200 give 110. More
            // than 90 degrees either way counts as turned off.
            bool turnedOff = state.Has(StringTable.LoadString855()) && !double.IsNaN(runwayHeading)
                && Math.Abs(((state[StringTable.LoadString855()] - runwayHeading) % 360 + 540) % 360 - 180) > 90;
            if (!state.OnGround || state.OnRunway) offRunwaySince = null;
            else offRunwaySince ??= state.TimeUtc;
            // The exit watch ends on liftoff, on that turn, or after runwayLeaveDelay on the
            // ground off the runway.
            if (!state.OnGround || turnedOff || offRunwaySince is { } off && state.TimeUtc - off >= runwayLeaveDelay)
            {
                Context.MustLeaveRunway = false;
                offRunwaySince = null;
            }
        }
        else
        {
            offRunwaySince = null;
        }

        if (!initialized)
        {
            initialized = true;
            // Starting in the air rewinds to the last checklist that is enabled and due now,
            // marking earlier ones Skipped. Without one, it rewinds to the arrival checklist.
            if (!state.OnGround)
            {
                int last = Array.FindLastIndex(ChecklistRules.AllChecklists, c => c.Enabled(Context) && c.Due(state, phase, Context));
                ResetFromItem(last >= 0 ? ChecklistRules.AllChecklists[last].Id : ChecklistRules.ArrivalChecklist.Id, state, StringTable.LoadString889());
            }
        }

        // No checklist is read during takeoff roll or landing. An extra, or a main run no longer
        // due, is left open. If it was the phase's own checklist and was being read, its remaining
        // steps first go to the runner as a flow.
        if (phase is FlightPhase.TakeoffRoll or FlightPhase.Landing)
        {
            var run = active;
            if (run != null)
            {
                if (run.ResumeIndex < 0 || !run.Checklist.Due(state, phase, Context))
                {
                    var pending = run.Checklist.Items.Skip(run.Cursor)
                        .SelectMany(item => item.Steps(Context))
                        .Where(step => step.Switch != StringTable.LoadString924())
                        .ToArray();
                    bool matching = run.Checklist.Id == (phase == FlightPhase.TakeoffRoll ? StringTable.LoadString81() : StringTable.LoadString858());
                    if (pending.Length != 0 && run.Stage == ChecklistStage.Reading && matching)
                        runner.StartFlow(StringTable.LoadString890() + run.Checklist.Id, pending);
                }
            }
            var left = active;
            if (left != null)
            {
                if (left.ResumeIndex < 0 || !left.Checklist.Due(state, phase, Context))
                {
                    string hold = left.HoldNote;
                    Finish(left, state, ChecklistStage.LeftOpen, hold != null
                        ? StringTable.LoadString892() + hold
                        : StringTable.LoadString891() + left.Checklist.Items[Math.Min(left.Cursor, left.Checklist.Items.Length - 1)].Challenge);
                }
            }
            ClearRequests(state);
            // Returns an empty list even when Finish logged events.
            return new List<CalloutMessage>();
        }

        AdvanceChecklists(state, phase);
        var current = active;
        if (current != null)
        {
            if (DeferForRadio(current, state))
            {
                ClearRequests(state);
                return new List<CalloutMessage>();
            }
            // StepChecklist can change active, so it is read again.
            StepChecklist(current, state);
            var held = active;
            // A run paused in the air defers its later items and services them. An offered run
            // awaiting confirmation lets open items speak first. Otherwise any open-item hold is
            // dropped.
            if (held != null && held.HoldNote != null && !state.OnGround)
            {
                OpenRemainingItems(held, held.Cursor + 1, state);
                ServiceOpenItems(state);
            }
            else
            {
                var offered = active;
                if (offered != null && offered.Stage == ChecklistStage.Offered && !offered.Confirmed) ServiceOpenItems(state);
                else OpenHold = null;
            }
        }
        else
        {
            ServiceOpenItems(state);
        }
        ClearRequests(state);
        return Lines.GetRange(from, Lines.Count - from);
    }

    /// <summary>
    /// Searches from nextIndex, or from just after the active main run, for the first enabled, due
    /// checklist without an outcome. A Flow run is never displaced. An extra is displaced only when
    /// held or still offered; a main run only when no longer due or held in the air. The displaced
    /// run is left open, enabled checklists in between become Skipped, and the found one opens.
    /// </summary>
    private void AdvanceChecklists(AircraftState state, FlightPhase phase)
    {
        var all = ChecklistRules.AllChecklists;
        var run = active;
        bool waiting = run != null && run.Stage is (ChecklistStage.Flow or ChecklistStage.Offered) && !run.Confirmed;
        // This checklist, still unconfirmed at taxi-in and no longer due, is withdrawn without an
        // outcome, and the search resumes at its own index.
        if (waiting && run.Checklist.Id == StringTable.LoadString874() && run.ResumeIndex >= 0 && phase == FlightPhase.TaxiIn && !run.Checklist.Due(state, phase, Context))
        {
            Events.Add(new Reminder(state.TimeUtc, run.Checklist.Id, StringTable.LoadString893(), StringTable.LoadString894()));
            nextIndex = run.ResumeIndex;
            active = null;
        }

        for (int i = active == null || active.ResumeIndex < 0 ? nextIndex : active.ResumeIndex + 1; i < all.Length; i++)
        {
            var checklist = all[i];
            if (checklist.Enabled(Context) && !Outcome.ContainsKey(checklist.Id) && checklist.Due(state, phase, Context))
            {
                if (active != null)
                {
                    if (active.Stage == ChecklistStage.Flow) return;
                    if (!(active.ResumeIndex < 0
                        ? active.HoldNote != null || active.Stage == ChecklistStage.Offered
                        : !active.Checklist.Due(state, phase, Context) || active.HoldNote != null && !state.OnGround))
                        return;
                    string hold = active.HoldNote;
                    Finish(active, state, ChecklistStage.LeftOpen, hold != null ? StringTable.LoadString892() + hold : StringTable.LoadString124());
                }
                for (int j = nextIndex; j < i; j++)
                {
                    if (all[j].Enabled(Context) && !Outcome.ContainsKey(all[j].Id))
                    {
                        Outcome[all[j].Id] = ChecklistStage.Skipped;
                        Events.Add(new Reminder(state.TimeUtc, all[j].Id, StringTable.LoadString864(), checklist.Name + StringTable.LoadString895()));
                    }
                }
                Open(checklist, i, state);
                return;
            }
        }
    }

    /// <summary>
    /// Any owed completion line is cancelled. The checklist's flow starts in the runner at once,
    /// and StepChecklist waits for it to finish.
    /// </summary>
    private void Open(ChecklistDefinition checklist, int index, AircraftState state)
    {
        CompletionOwed.Clear();
        active = new ActiveChecklist
        {
            Checklist = checklist,
            ResumeIndex = index,
            OfferedAt = state.TimeUtc,
            ItemStates = new ItemState[checklist.Items.Length]
        };
        if (index >= 0)
        {
            nextIndex = index + 1;
            // Drops unresolved items from checklists at least two places earlier, including extras
            // once index is 1 or more (their -1 is below index - 1), except for one exempt pairing
            // of ids.
            openItems.RemoveAll(item => !item.Resolved
                && Array.IndexOf(ChecklistRules.AllChecklists, item.Checklist) < index - 1
                && (item.Checklist.Id != StringTable.LoadString1115() || checklist.Id != StringTable.LoadString1003()));
            readNowRequested = false;
        }
        Events.Add(new Reminder(state.TimeUtc, checklist.Id, StringTable.LoadString896(), StringTable.LoadString124()));
        runner.StartFlow(StringTable.LoadString897() + checklist.Id, checklist.Flow);
    }

    public bool ShareRadio { get; set; } = true;

    public ReplayGate Radio { get; set; }

    /// <summary>
    /// While the shared radio is busy, pushes a reading run's next item to now plus Pace, or
    /// restarts an offered run's auto-confirm wait. A pending confirm or hold, or the radio staying
    /// busy for FlushInterval, ends the deferral. Flow runs are not held.
    /// </summary>
    private bool DeferForRadio(ActiveChecklist run, AircraftState state)
    {
        bool busy = ShareRadio && Radio != null && Radio.ShouldHold(state);
        if (!busy)
        {
            radioBusySince = null;
            return false;
        }
        // Busy time counts from the first busy tick and resets on the first quiet one.
        radioBusySince ??= state.TimeUtc;
        if (confirmRequested || holdRequested || state.TimeUtc - radioBusySince >= MessageBuffer.FlushInterval) return false;

        if (run.Stage == ChecklistStage.Reading)
        {
            if (run.HoldUntil < state.TimeUtc + Pace) run.HoldUntil = state.TimeUtc + Pace;
        }
        else if (run.Stage == ChecklistStage.Offered)
        {
            run.OfferedAt = state.TimeUtc;
        }
        else
        {
            return false;
        }
        return true;
    }

    private void StepChecklist(ActiveChecklist run, AircraftState state)
    {
        switch (run.Stage)
        {
            case ChecklistStage.Flow:
                // A confirm during the flow is kept, so the offer needn't wait.
                if (confirmRequested) run.Confirmed = true;
                if (!runner.HasCompleted(StringTable.LoadString897() + run.Checklist.Id)) return;
                run.Stage = ChecklistStage.Offered;
                run.OfferedAt = state.TimeUtc;
                if (AutoConfirm.HasValue)
                    Say(state, Speaker.FirstOfficer, StringTable.LoadString898() + run.Checklist.Id + StringTable.LoadString899(), run.Checklist.Name);
                Events.Add(new Reminder(state.TimeUtc, run.Checklist.Id, StringTable.LoadString900(), StringTable.LoadString124()));
                return;

            case ChecklistStage.Offered:
                // AutoConfirm counts from OfferedAt, which DeferForRadio may push back.
                if (confirmRequested || AutoConfirm is { } wait && state.TimeUtc - run.OfferedAt >= wait) run.Confirmed = true;
                if (run.Confirmed)
                {
                    string blocked = ChecklistRules.ListedItemText(run.Checklist.Id, state);
                    if (blocked != null)
                    {
                        // Spoken only when the message changes, so a repeated block stays silent
                        // across ticks.
                        if (run.BlockedMessage != blocked)
                        {
                            run.BlockedMessage = blocked;
                            Say(state, Speaker.FirstOfficer, StringTable.LoadString898() + run.Checklist.Id + StringTable.LoadString901(), blocked);
                        }
                        return;
                    }
                    run.BlockedMessage = null;
                    // readNowRequested bypasses ReadyToRead and is consumed here.
                    if (readNowRequested || (ReadyToRead?.Invoke(run.Checklist.Id) ?? true))
                    {
                        readNowRequested = false;
                        if (!AutoConfirm.HasValue)
                            Say(state, Speaker.FirstOfficer, StringTable.LoadString898() + run.Checklist.Id + StringTable.LoadString899(), run.Checklist.Name);
                        else
                            Say(state, Speaker.Captain, StringTable.LoadString902(), StringTable.LoadString903());
                        run.Stage = ChecklistStage.Reading;
                        // The first item waits one Pace.
                        run.HoldUntil = state.TimeUtc + Pace;
                    }
                }
                return;

            case ChecklistStage.Reading:
                ReadItems(run, state);
                return;
        }
    }

    /// <summary>
    /// ResumeIndex is the run's position in AllChecklists, or -1 for an extra. Cursor indexes
    /// Items. Answers and ItemStates feed View.
    /// </summary>
    private sealed class ActiveChecklist
    {
        public required ChecklistDefinition Checklist;
        public required int ResumeIndex;
        public ChecklistStage Stage;
        public int Cursor;
        public TimeSpan OfferedAt;
        public TimeSpan HoldUntil;
        public string HoldNote;
        public string Note;
        public TimeSpan? PauseSince;
        public TimeSpan? ResumeAt;
        public bool Flagged;
        public bool Finished;
        public bool Acknowledged;
        public TimeSpan ReadyTime;
        public bool Ready;
        public TimeSpan? Deadline;
        public bool Spoken;
        public bool Confirmed;
        public string BlockedMessage;
        public string WaitingMessage;
        public bool Awaiting;
        public TimeSpan AnswerTime;
        public bool Reading;
        public bool Challenged;
        public bool Standby;
        public ItemState[] ItemStates = Array.Empty<ItemState>();
        public readonly HashSet<int> ItemsAnswered = new();
        public readonly Dictionary<int, string> Answers = new();
    }

    /// <summary>
    /// Briefed means the When condition has passed or the item was armed pre-briefed. Armed means
    /// the challenge was spoken while held. Resolved items stay listed until a clear or rewind
    /// removes them.
    /// </summary>
    private sealed class OpenItem
    {
        public required ChecklistDefinition Checklist;
        public required int ItemIndex;
        public bool Resolved;
        public bool Briefed;
        public bool Armed;
    }
}
