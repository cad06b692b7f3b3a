/*
 * Supervises a cruise step climb by tracking one target level, taken either from flight-plan track
 * reports (UpdateFromTrack) or from optimum and maximum altitudes (UpdateOptimum), and moving it
 * through stages from Ahead to Requested, Refused, Held or GaveUp, then Cleared, Climbing and
 * Level. The host calls Update on each tick with the aircraft state and flight phase, and feeds
 * controller answers through OnUplink (datalink) and OnRadioReadback (voice transcripts). Results
 * are appended to Actions (auto step hold and release, altitude dial commands, readbacks, uplink
 * messages), Events (a log) and Lines (first officer callouts), while Prompt holds the single
 * current crew text. All timing uses AircraftState.TimeUtc as a TimeSpan clock, and distances are
 * dead-reckoned from the last accepted distance and the ground speed.
 */
using System;
using System.Collections.Generic;
using Aircraft.CabinSound;
using App.Efb;
using App.Text;
using Messages;
using ZalmeVex.Core;

namespace Advisories;

/// <summary>
/// Cruise step climb supervisor. It follows the next level from the flight plan or the optimum,
/// asks for the climb ahead of the step point by voice, datalink or a crew reminder, handles
/// clearances, refusals and retries, holds the auto step while a climb is pending and records
/// the events and callouts of each step.
/// </summary>
public sealed class StepClimbAdvisor {
    /// <summary>
    /// NextLevelAbove adds this step when there is no usable course or the cruise level is below
    /// 28500 ft, and it caps the result at MaxFlightLevelFt.
    /// </summary>
    public const int StepFeet = 2000;
    public const double LevelToleranceFt = 2d;
    public const int MaxFlightLevelFt = 51000;
    /// <summary>
    /// During a climb, if the selected altitude moves more than this from the target after 30 s
    /// while the aircraft is level, the step counts as ended without being reached.
    /// </summary>
    public const double SelectedAltitudeTolerance = 150d;
    public const double NearLevelBandFt = 200d;
    public const double DefaultLeadMinutes = 30d;
    /// <summary>
    /// An abort is triggered when the value sampled at climb start falls by more than this amount
    /// during the climb.
    /// </summary>
    public const double RateThreshold = 0.08;

    /// <summary>
    /// Once a flight-plan step is Cleared and its point is under 2 nm away, this much time passes
    /// before the altitude is dialed or the crew is prompted.
    /// </summary>
    public static readonly TimeSpan ClearedSettleTime = TimeSpan.FromSeconds(20d);
    /// <summary>
    /// UpdateOptimum needs level flight at the cruise level for this long, and OptimumHoldTime of
    /// continuous agreement that the next level is worth it, before it requests a climb.
    /// </summary>
    public static readonly TimeSpan OptimumEstablishTime = TimeSpan.FromMinutes(5d);
    public static readonly TimeSpan OptimumHoldTime = TimeSpan.FromMinutes(1d);
    /// <summary>
    /// This is the base window for repeating the dial command; OnCleared and Update add 2 s for
    /// each started 1000 ft between the selected altitude and the target.
    /// </summary>
    public static readonly TimeSpan DefaultActionInterval = TimeSpan.FromSeconds(8d);
    /// <summary>
    /// Here this is used as the longest a climb may last before it is aborted.
    /// </summary>
    public static readonly TimeSpan GaveUpRetryInterval = TimeSpan.FromMinutes(10d);
    /// <summary>
    /// MatchesReportedLevel still accepts the previous tracked level for this long after the
    /// tracked level changes.
    /// </summary>
    public static readonly TimeSpan ReplyWindow = TimeSpan.FromMinutes(3d);
    public static readonly string[] ReadbackPhrases = {
        StringTable.LoadString2885(), StringTable.LoadString2886(), StringTable.LoadString2887(), StringTable.LoadString2888(),
        StringTable.LoadString2889(), StringTable.LoadString2890(), StringTable.LoadString2891(), StringTable.LoadString2868(),
        StringTable.LoadString2892(), StringTable.LoadString2835(), StringTable.LoadString2893(), StringTable.LoadString2894(),
        StringTable.LoadString2895(), StringTable.LoadString2896(), StringTable.LoadString2897(), StringTable.LoadString2898(),
        StringTable.LoadString2899(), StringTable.LoadString2882(), StringTable.LoadString2881()
    };

    private StepMode mode = StepMode.Auto;
    private StepSource source;
    private TimeSpan lastUpdate;
    /// <summary>
    /// This is the time at which a Cleared flight-plan step was first seen under 2 nm from its
    /// point; it starts the ClearedSettleTime wait.
    /// </summary>
    private TimeSpan? clearedSince;
    /// <summary>
    /// This makes the cleared dial or prompt happen once per step; it is reset when a new
    /// flight-plan level arrives.
    /// </summary>
    private bool clearedPrompted;
    /// <summary>
    /// optimumLevelSince marks when settled cruise began, and optimumAgreedSince marks when the
    /// optimum first supported the next level; either is nulled once its condition fails.
    /// </summary>
    private TimeSpan? optimumLevelSince;
    private TimeSpan? optimumAgreedSince;
    /// <summary>
    /// Dial state machine: 0 is idle, 1 sends StepClimbAction until the selected altitude matches,
    /// and 2 waits for vertical mode 3 or more than 500 fpm of climb.
    /// </summary>
    private int autoStepPhase;
    private TimeSpan autoStepStartedAt;
    private TimeSpan autoStepLastSentAt;
    private TimeSpan autoStepWindow = DefaultActionInterval;
    /// <summary>
    /// This is the level whose above-maximum notice has already been posted, so the notice is
    /// posted only once per level.
    /// </summary>
    private int? maximumNoticeLevel;
    /// <summary>
    /// This is true when the current auto step hold exists because the target is above MaximumFt;
    /// ClearMaxAltitudeNotice releases only such a hold.
    /// </summary>
    private bool holdForMaximum;
    /// <summary>
    /// This is set when a clearance above the maximum produced a prompt; Update drops that prompt
    /// after 2 minutes, and while it is set no new maximum notice is posted.
    /// </summary>
    private TimeSpan? aboveMaximumPromptAt;
    private int? level;
    /// <summary>
    /// A null stage means no step is being tracked.
    /// </summary>
    private StepStage? stage;
    /// <summary>
    /// stepDistanceNm is the last accepted distance to the step point and distanceAt is when it was
    /// read; pendingDistanceNm holds a jumped reading until a second reading confirms it.
    /// </summary>
    private double? stepDistanceNm;
    private TimeSpan distanceAt;
    private double? pendingDistanceNm;
    private TimeSpan? requestedAt;
    private TimeSpan? refusedAt;
    private TimeSpan? climbStartedAt;
    /// <summary>
    /// This counts the requests sent since the target last changed or TryBeginStep ran; OnRefused
    /// compares it with MaxTries.
    /// </summary>
    private int tries;
    /// <summary>
    /// This allows one repeat of the readback per request after a say-again answer.
    /// </summary>
    private bool readbackRepeated;
    /// <summary>
    /// This is the channel chosen when the last request was sent; reply timeouts, holds and the
    /// callout on climb start are skipped when it is Remind.
    /// </summary>
    private StepMode requestChannel;
    /// <summary>
    /// This is true after a hold action (release false) was issued and until the matching release.
    /// </summary>
    private bool holdingAutoStep;
    private bool awaitingReply;
    /// <summary>
    /// This is the current cruise altitude rounded to 100 ft; 0 means it is not known yet, and the
    /// checks that compare against it are then skipped.
    /// </summary>
    private int cruiseLevel;
    private double? climbStartRate;
    /// <summary>
    /// This marks a request started by UpdateOptimum or TryBeginStep, so that OnCleared dials the
    /// altitude itself or prompts the crew to do so.
    /// </summary>
    private bool autoStepRequested;
    /// <summary>
    /// This is when an open reminder's step point was first counted as passed; Update gives up once
    /// it is old enough.
    /// </summary>
    private TimeSpan? reminderDueSince;
    /// <summary>
    /// trackedLevel is the last track level rounded to 100 ft; previousTrackedLevel and
    /// trackedLevelChangedAt keep the level before the last change for MatchesReportedLevel.
    /// </summary>
    private int? trackedLevel;
    private int? previousTrackedLevel;
    private TimeSpan trackedLevelChangedAt;

    public StepMode Mode {
        get => mode;
        // Switching to Off releases any hold and clears prompts and dial state. A Climbing stage
        // is left as it is, and a flight-plan target is kept as Ahead with its retries reset so it
        // resumes when the mode is turned back on. Any other target is dropped.
        set {
            if (value == mode) return;
            mode = value;
            if (value == StepMode.Off) {
                if (holdingAutoStep) {
                    holdingAutoStep = false;
                    AddHoldAction(lastUpdate, true);
                }
                holdForMaximum = false;
                maximumNoticeLevel = null;
                aboveMaximumPromptAt = null;
                Prompt = null;
                awaitingReply = false;
                autoStepPhase = 0;
                autoStepRequested = false;
                reminderDueSince = null;
                if (stage != StepStage.Climbing) {
                    if (Source == StepSource.FlightPlan && level.HasValue) {
                        stage = StepStage.Ahead;
                        requestedAt = refusedAt = null;
                        tries = 0;
                        readbackRepeated = false;
                        return;
                    }
                    level = null;
                    stage = null;
                    optimumLevelSince = optimumAgreedSince = null;
                }
            }
        }
    }

    /// <summary>
    /// Changing the source releases any hold and discards the target unless a climb is under way.
    /// It also discards distances, the prompt, retries and optimum timers, because the old target
    /// no longer applies.
    /// </summary>
    public StepSource Source { get => source; set {
        if (value == source) return;
        source = value;
        if (holdingAutoStep) { holdingAutoStep = false; AddHoldAction(lastUpdate, true); }
        maximumNoticeLevel = null;
        holdForMaximum = false;
        aboveMaximumPromptAt = null;
        if (stage != StepStage.Climbing) {
            level = null;
            stage = null;
        }
        stepDistanceNm = null;
        pendingDistanceNm = null;
        Prompt = null;
        requestedAt = refusedAt = null;
        tries = 0;
        awaitingReply = false;
        autoStepRequested = false;
        optimumLevelSince = optimumAgreedSince = null;
        autoStepPhase = 0;
    } }
    public double? OptimumFt { get; set; }

    public double? MaximumFt { get; set; }

    // the next RVSM level above the cruise level for the course, or one step higher without a usable course
    public static int? NextLevelAbove(int cruiseLevel, double? course) {
        // With no course, a NaN course or a cruise level below 28500 the result is one StepFeet
        // higher, for example 27000 gives 29000, and it is null past 51000.
        if (course is not double courseValue || double.IsNaN(courseValue) || cruiseLevel < 28500)
            return cruiseLevel + StepFeet > MaxFlightLevelFt ? (int?)null : cruiseLevel + StepFeet;
        // This normalizes the course into 0 to 360, for example -90 gives 270.
        double courseDegrees = (courseValue % 360d + 360d) % 360d;
        // Courses below 180 use the odd list and others use the even list; the first level at
        // least 500 ft above cruise is returned, for example course 90 at 35000 gives 37000,
        // course 270 at 36000 gives 38000, and course 90 at 49000 gives null.
        foreach (int flightLevel in courseDegrees < 180d
            ? new[] { 290, 310, 330, 350, 370, 390, 410, 450, 490 }
            : new[] { 300, 320, 340, 360, 380, 400, 430, 470, 510 })
            if (flightLevel * 100 >= cruiseLevel + 500) return flightLevel * 100;
        return null;
    }

    public static double? GetAltitudeGap(AircraftState state) {
        // With both keyed values present and ground speed above 50 kt the difference is returned;
        // otherwise the third keyed value is returned if present, or null.
        if (!state.Has(StringTable.LoadString972()) || !state.Has(StringTable.LoadString888()) || !(state.GroundSpeed > 50d))
            return state.Has(StringTable.LoadString855()) ? state[StringTable.LoadString855()] : null;
        return state[StringTable.LoadString972()] - state[StringTable.LoadString888()];
    }

    /// <summary>
    /// UpdateOptimum sets this, and it is null outside settled cruise.
    /// </summary>
    public int? OptNextLevel { get; private set; }

    /// <summary>
    /// A flight-plan step whose point would fall within this distance of TodDistanceNm is given up,
    /// and optimum steps are not started this close; 0 turns the check off.
    /// </summary>
    public double NoClimbWithinTodNm { get; set; } = 200d;

    /// <summary>
    /// GiveUpNearDescent sets this, and a new flight-plan level clears it.
    /// </summary>
    public bool NearDescent { get; private set; }

    /// <summary>
    /// This is true when the optimum supports the next level but TodDistanceNm is inside
    /// NoClimbWithinTodNm.
    /// </summary>
    public bool OptNearDescent { get; private set; }

    public int CruiseLevel => cruiseLevel;

    public bool SayIntentionsReady { get; set; }

    public string Callsign { get; set; }

    // how long before the step point the climb is asked for
    public double LeadMinutes { get; set; } = 2D;
    // the same lead when the crew is only reminded
    public double RemindLeadMinutes { get; set; } = 5D;

    /// <summary>
    /// A waiting request on a non-reminder channel holds the auto step once the step point is this
    /// many minutes away or less.
    /// </summary>
    public double HoldMinutes { get; set; } = 1.25;

    /// <summary>
    /// A datalink or voice request that gets no answer for this long is treated as refused.
    /// </summary>
    public double ReplyTimeoutMinutes { get; set; } = 3d;

    /// <summary>
    /// After a refusal, the request is sent again once this many minutes have passed.
    /// </summary>
    public double RetryMinutes { get; set; } = 15d;

    /// <summary>
    /// A refusal that arrives once tries has reached this count gives up, so with 2 the second
    /// refusal ends the attempts.
    /// </summary>
    public int MaxTries { get; set; } = 2;

    public double? MaxAltitudeFt {
        get => MaximumFt;
        set => MaximumFt = value;
    }

    /// <summary>
    /// This is false whenever no maximum is known.
    /// </summary>
    private bool IsAboveMaximum(int levelFt) =>
        MaximumFt is double maximum && levelFt > maximum;

    /// <summary>
    /// The hold is released only when it came from the maximum and the step has not yet been
    /// requested.
    /// </summary>
    private void ClearMaxAltitudeNotice(TimeSpan now) {
        ClearMaxAltitudePrompt();
        if (holdForMaximum && holdingAutoStep && (stage is null || stage == StepStage.Ahead)) {
            holdingAutoStep = false;
            AddHoldAction(now, true);
        }
        holdForMaximum = false;
    }

    private void ClearMaxAltitudePrompt() {
        // The prompt is dropped only when it contains one particular table text, so other prompts
        // are kept.
        if (Prompt?.Contains(StringTable.LoadString2800()) ?? false) Prompt = null;
        maximumNoticeLevel = null;
    }

    /// <summary>
    /// With the optimum source the target is dropped and optimumLevelSince restarts, so a new step
    /// needs a fresh settle time. A flight-plan target goes back to Ahead, and any hold is kept but
    /// marked as a maximum hold.
    /// </summary>
    private void AbandonAboveMaximum(TimeSpan now) {
        awaitingReply = false;
        requestedAt = null;
        refusedAt = null;
        tries = 0;
        autoStepRequested = false;
        if (Source == StepSource.Optimum) {
            level = null;
            stage = null;
            if (holdingAutoStep) {
                holdingAutoStep = false;
                AddHoldAction(now, true);
            }
            holdForMaximum = false;
            optimumLevelSince = now;
            optimumAgreedSince = null;
            return;
        }
        stage = StepStage.Ahead;
        if (holdingAutoStep) holdForMaximum = true;
    }

    public string Facility { get; set; }

    public List<TimedRecord> Actions { get; } = new List<TimedRecord>();

    public List<StepEvent> Events { get; } = new List<StepEvent>();

    public List<CalloutMessage> Lines { get; } = new List<CalloutMessage>();

    public StepStage? Stage => stage;

    public int? Level => level;

    public string Prompt { get; private set; }

    /// <summary>
    /// This is sampled from the state only while no hold is active, so it reflects the auto step
    /// setting from before this class held it. Hold and release actions are emitted only when this
    /// was on.
    /// </summary>
    public bool AutoStepWasOn { get; private set; } = true;

    private void AddHoldAction(TimeSpan now, bool release) {
        if (AutoStepWasOn) Actions.Add(new HoldAutoStepAction(now, release));
    }

    public bool HoldingAutoStepClimb => holdingAutoStep;

    /// <summary>
    /// This clears the flags without emitting a release action.
    /// </summary>
    public void ReleaseAutoStepHold() {
        holdingAutoStep = false;
        holdForMaximum = false;
    }

    public List<string> Aborts { get; } = new List<string>();

    /// <summary>
    /// A climb abort sets this, and only Reset clears it; while it is set, Update stops after its
    /// shared bookkeeping and most queries report nothing.
    /// </summary>
    public string StoppedWhy { get; private set; }

    /// <summary>
    /// A release is emitted if a hold was active, then all step state, OptimumFt and MaximumFt are
    /// cleared. Mode, Source, trackedLevel, requestChannel and the output lists are kept.
    /// </summary>
    public void Reset(TimeSpan now) {
        if (holdingAutoStep) AddHoldAction(now, true);
        StoppedWhy = null;
        level = null;
        stage = null;
        stepDistanceNm = null;
        pendingDistanceNm = null;
        Prompt = null;
        requestedAt = refusedAt = climbStartedAt = null;
        tries = 0;
        awaitingReply = false;
        autoStepRequested = false;
        cruiseLevel = 0;
        holdingAutoStep = false;
        optimumLevelSince = optimumAgreedSince = null;
        autoStepPhase = 0;
        clearedSince = null;
        clearedPrompted = false;
        maximumNoticeLevel = null;
        holdForMaximum = false;
        aboveMaximumPromptAt = null;
        NearDescent = false;
        OptNearDescent = false;
        OptimumFt = MaximumFt = null;
        OptNextLevel = null;
        previousTrackedLevel = null;
    }

    /// <summary>
    /// This is true while a crew reminder request is waiting for the crew to act.
    /// </summary>
    public bool ReminderOpen =>
        Mode != StepMode.Off && StoppedWhy == null && stage == StepStage.Requested && requestChannel == StepMode.Remind && awaitingReply;

    /// <summary>
    /// Auto prefers voice when SayIntentionsReady, then CPDLC once a Facility is known, and
    /// otherwise falls back to a reminder. The explicit modes fall back to Remind when their link
    /// is not available, and Off and Remind return themselves.
    /// </summary>
    public StepMode Channel => Mode switch {
        StepMode.Auto => SayIntentionsReady ? StepMode.SayIntentions : Facility != null ? StepMode.Cpdlc : StepMode.Remind,
        StepMode.SayIntentions => SayIntentionsReady ? StepMode.SayIntentions : StepMode.Remind,
        StepMode.Cpdlc => Facility != null ? StepMode.Cpdlc : StepMode.Remind,
        _ => Mode
    };

    public void UpdateFromTrack(TimeSpan now, double? distanceNm, double? levelFt, double groundSpeed) {
        // The level is rounded to 100 ft, for example 36949 gives 36900, and it is null unless
        // both distance and level are given.
        int? reportedLevel = distanceNm.HasValue && levelFt.HasValue ? (int)Math.Round(levelFt.Value / 100d) * 100 : null;
        if (reportedLevel != trackedLevel) {
            if (trackedLevel is int previous) {
                previousTrackedLevel = previous;
                trackedLevelChangedAt = now;
            }
            trackedLevel = reportedLevel;
        }
        // The tracked level history above is kept for MatchesReportedLevel even for the optimum
        // source, but that source takes no targets or distances from the track.
        if (Source == StepSource.Optimum) return;
        // Once cleared and within 2 nm, a track level that differs from the cleared one does not
        // replace the target; the settle timer starts instead and the rest of the method is
        // skipped.
        if (stage == StepStage.Cleared && level is int clearedLevel && stepDistanceNm is double clearedDistance && clearedDistance < 2d
            && (!levelFt.HasValue || (int)Math.Round(levelFt.Value / 100d) * 100 != clearedLevel)) {
            clearedSince ??= now;
            return;
        }
        if (clearedSince.HasValue && stage == StepStage.Cleared) return;
        // Without distance or level the distance is dropped; if a maximum notice is active, it is
        // cleared and an Ahead target is dropped with it.
        if (!distanceNm.HasValue || !levelFt.HasValue) {
            stepDistanceNm = null;
            if (maximumNoticeLevel.HasValue || holdForMaximum) {
                ClearMaxAltitudeNotice(now);
                if (stage == StepStage.Ahead) {
                    level = null;
                    stage = null;
                }
            }
            return;
        }
        int stepLevel = (int)Math.Round(levelFt.Value / 100d) * 100;
        // A changed level replaces the target, except during a climb, and resets all request
        // state. A level not more than 200 ft above cruise is ignored, for example 35200 at cruise
        // 35000, and that return also skips the distance update.
        if (level != stepLevel && stage != StepStage.Climbing) {
            if (cruiseLevel > 0 && stepLevel <= cruiseLevel + 200) return;
            ClearMaxAltitudeNotice(now);
            clearedSince = null;
            NearDescent = false;
            autoStepRequested = false;
            level = stepLevel;
            stage = StepStage.Ahead;
            requestedAt = refusedAt = null;
            tries = 0;
            readbackRepeated = false;
            awaitingReply = false;
            Prompt = null;
            stepDistanceNm = null;
            pendingDistanceNm = null;
            clearedPrompted = false;
            Events.Add(new StepEvent(now, stepLevel, StringTable.LoadString2801(),
                distanceNm?.ToString(StringTable.LoadString50()) + StringTable.LoadString2802()));
        }
        // a distance far off the dead-reckoned one is taken only once a second reading confirms it
        if (stepDistanceNm is double lastDistance) {
            // Example: the last reading was 100 nm, ground speed is 480 kt and 6 minutes have
            // passed, so 52 nm is expected. A reading of 80 is off by 28, so it is parked as
            // pending; a next reading of 78 is within 5 of it and is accepted.
            double expected = lastDistance - groundSpeed * (now - distanceAt).TotalHours;
            if (Math.Abs(distanceNm.Value - expected) > 20d) {
                if (pendingDistanceNm is double pending && Math.Abs(pending - distanceNm.Value) < 5d) {
                    pendingDistanceNm = null;
                }
                else {
                    pendingDistanceNm = distanceNm;
                    return;
                }
            }
        }
        stepDistanceNm = distanceNm;
        distanceAt = now;
        pendingDistanceNm = null;
    }

    public bool MatchesReportedLevel(double altitudeFt, AircraftState state) {
        // Matching happens only when the state value that AutoStepWasOn samples is above 0.5. The
        // altitude must be within 50 ft of the tracked level, or of the previous level if the
        // change happened less than ReplyWindow ago.
        if (state.Has(StringTable.LoadString2803()) && state[StringTable.LoadString2803()] > 0.5) {
            if (trackedLevel is int current && Math.Abs(altitudeFt - current) < 50d) return true;
            if (previousTrackedLevel is int previous && state.TimeUtc >= trackedLevelChangedAt && state.TimeUtc - trackedLevelChangedAt < ReplyWindow)
                return Math.Abs(altitudeFt - previous) < 50d;
            return false;
        }
        return false;
    }

    /// <summary>
    /// These are the stages in which a request is outstanding or may be retried.
    /// </summary>
    private bool Waiting => stage is StepStage.Requested or StepStage.Refused or StepStage.Held;

    /// <summary>
    /// Stages after a request always count as inside the window. An Ahead target is outside the
    /// window when it is above the maximum, not more than 200 ft above cruise, or within 300 ft of
    /// the current altitude. Otherwise the dead-reckoned time to the step must be no more than
    /// leadMinutes, for example 40 nm at 480 kt gives 5 minutes.
    /// </summary>
    public bool IsWithinAdvisoryWindow(AircraftState state, double leadMinutes = 5d) {
        if (Mode == StepMode.Off || StoppedWhy != null || !stage.HasValue) return false;
        if (stage is StepStage.Requested or StepStage.Cleared or StepStage.Held or StepStage.Climbing) return true;
        if (stage == StepStage.Ahead && level is int aheadLevel
            && (IsAboveMaximum(aheadLevel) || cruiseLevel > 0 && aheadLevel <= cruiseLevel + 200 || aheadLevel <= state.Altitude + 300d))
            return false;
        if (stage == StepStage.Ahead && stepDistanceNm is double distance && state.GroundSpeed > 50d)
            return (distance - state.GroundSpeed * (state.TimeUtc - distanceAt).TotalHours) / state.GroundSpeed * 60d <= leadMinutes;
        return false;
    }

    public void OnUplink(ClearanceMessage message, AircraftState state) {
        // The first uplink sender with a non-empty name becomes the CPDLC facility.
        if (Facility == null) Facility = message.From.Length > 0 ? message.From : null;
        // A clearance or refusal is matched only against a target that is waiting or has been
        // given up.
        int? pending = !Waiting && stage != StepStage.GaveUp ? null : level;
        if (message.IsClearance && message.LevelFt is int clearedLevel) {
            Say(state, StringTable.LoadString2804(), StringTable.LoadString2805() + DescribeKind(message.Kind) + StringTable.LoadString77() + LevelPhrases.Speak(clearedLevel));
            // A climb clearance above MaximumFt is declined with the table reply when it needs an
            // answer, or turned into a crew prompt otherwise; if it is for the pending level, that
            // step is abandoned.
            if (message.Kind != UplinkKind.Descend && IsAboveMaximum(clearedLevel) && cruiseLevel > 0 && clearedLevel > cruiseLevel) {
                if (message.NeedsAnswer && message.Min is int messageId) {
                    SendUplinkReply(state, messageId, StringTable.LoadString1404());
                    Say(state, StringTable.LoadString2806(), StringTable.LoadString2807() + LevelPhrases.Speak(clearedLevel) + StringTable.LoadString2808());
                }
                else {
                    Prompt = StringTable.LoadString75() + (clearedLevel / 100).ToString(StringTable.LoadString76()) + StringTable.LoadString2809();
                    aboveMaximumPromptAt = state.TimeUtc;
                    maximumNoticeLevel = null;
                }
                if (pending == clearedLevel) {
                    AbandonAboveMaximum(state.TimeUtc);
                    return;
                }
            }
            else {
                // A non-descent clearance for the pending level is answered, when it needs an
                // answer, with the same reply that SendUplinkReply matches for its callout, and
                // then it is treated as cleared.
                if (pending == clearedLevel && message.Kind != UplinkKind.Descend) {
                    if (message.NeedsAnswer && message.Min is int answerId)
                        SendUplinkReply(state, answerId, StringTable.LoadString2810());
                    OnCleared(state, clearedLevel, false);
                    return;
                }
                // A climb clearance for some other level above cruise that needs an answer is left
                // to the crew through the prompt and a log entry.
                if (message.NeedsAnswer && message.Kind != UplinkKind.Descend && cruiseLevel > 0 && clearedLevel > cruiseLevel) {
                    Prompt = StringTable.LoadString2811() + message.Text + StringTable.LoadString2812();
                    Events.Add(new StepEvent(state.TimeUtc, clearedLevel, StringTable.LoadString2813(), message.Text));
                }
            }
            return;
        }
        // Non-clearance messages matter only while a step is pending: unable counts as a refusal,
        // and standby or roger is only logged.
        if (!pending.HasValue) return;
        if (message.Kind == UplinkKind.Unable) {
            OnRefused(state, pending.Value, message.Text, false);
            return;
        }
        if (message.Kind is UplinkKind.Standby or UplinkKind.Roger)
            Events.Add(new StepEvent(state.TimeUtc, pending.Value, StringTable.LoadString2814(), message.Text));
    }

    public void OnRadioReadback(string transcript, AircraftState state) {
        // This acts only while a voice request is outstanding. Levels are passed to ClassifyReply
        // in hundreds of feet, for example 37000 as 370.
        if (!Waiting || requestChannel != StepMode.SayIntentions || level is not int requested) return;
        int currentFlightLevel = (int)Math.Round(state.Altitude / 100d);
        var (verdict, flightLevel) = FlightApi.ClassifyReply(transcript, requested / 100, currentFlightLevel);
        switch (verdict) {
        case RadioVerdict.Cleared:
            // A heard clearance above the maximum abandons the step.
            if (IsAboveMaximum(flightLevel * 100)) {
                Events.Add(new StepEvent(state.TimeUtc, flightLevel * 100, StringTable.LoadString2815(), StringTable.LoadString2816()));
                Prompt = StringTable.LoadString75() + flightLevel.ToString(StringTable.LoadString76()) + StringTable.LoadString2809();
                aboveMaximumPromptAt = state.TimeUtc;
                maximumNoticeLevel = null;
                AbandonAboveMaximum(state.TimeUtc);
                return;
            }
            // A clearance for the requested level is handled with heard set to true, so OnCleared
            // adds no second callout.
            if (flightLevel * 100 == requested) {
                OnCleared(state, requested, true);
                return;
            }
            // A clearance for a different level replaces the target, prompts the crew and holds
            // the auto step until that level is reached.
            Events.Add(new StepEvent(state.TimeUtc, flightLevel * 100, StringTable.LoadString2817(), transcript));
            stage = StepStage.Cleared;
            awaitingReply = false;
            Prompt = StringTable.LoadString2818() + flightLevel.ToString(StringTable.LoadString76()) + StringTable.LoadString2819() + flightLevel * 100 + StringTable.LoadString2820();
            if (!holdingAutoStep) {
                holdingAutoStep = true;
                AddHoldAction(state.TimeUtc, false);
            }
            level = flightLevel * 100;
            return;
        case RadioVerdict.Unable:
            OnRefused(state, requested, transcript, true);
            return;
        // One readback repeat is allowed per request; SendRequest resets the flag.
        case RadioVerdict.SayAgain:
            if (!readbackRepeated) {
                readbackRepeated = true;
                Actions.Add(new ReadbackAction(state.TimeUtc, FlightApi.FormatCallsign(Callsign, requested / 100), requested));
                Events.Add(new StepEvent(state.TimeUtc, requested, StringTable.LoadString2821(), StringTable.LoadString124()));
            }
            return;
        default:
            return;
        }
    }

    /// <summary>
    /// The current target is treated as cleared whatever its stage.
    /// </summary>
    public void ClearCurrentLevel(AircraftState state) {
        if (level is int clearedLevel) OnCleared(state, clearedLevel, false);
    }

    public void Update(AircraftState state, FlightPhase phase) {
        lastUpdate = state.TimeUtc;
        // An above-maximum clearance prompt is dropped after 2 minutes if it still ends with its
        // table text.
        if (aboveMaximumPromptAt is TimeSpan promptAt && state.TimeUtc - promptAt > TimeSpan.FromMinutes(2d)) {
            aboveMaximumPromptAt = null;
            if (Prompt?.EndsWith(StringTable.LoadString2815()) ?? false) Prompt = null;
        }
        // Descent counts as near descent when TodDistanceNm is missing or 60 nm or less; approach
        // and later phases always count.
        bool nearDescent = phase == FlightPhase.Descent && (!state.Has(StringTable.LoadString28()) || state.TodDistanceNm <= 60d)
            || phase is FlightPhase.Approach or FlightPhase.Landing or FlightPhase.Rollout or FlightPhase.TaxiIn;
        // On the ground or near descent, any hold is released and prompts, replies and dial state
        // are cleared. An Ahead target survives on the ground but not near descent, and a Climbing
        // stage is always kept.
        if (state.OnGround | nearDescent) {
            if (holdingAutoStep) {
                holdingAutoStep = false;
                holdForMaximum = false;
                AddHoldAction(state.TimeUtc, true);
            }
            Prompt = null;
            awaitingReply = false;
            autoStepPhase = 0;
            autoStepRequested = false;
            reminderDueSince = null;
            aboveMaximumPromptAt = null;
            maximumNoticeLevel = null;
            holdForMaximum = false;
            if (stage != StepStage.Climbing && (nearDescent || stage != StepStage.Ahead)) {
                stage = null;
                level = null;
            }
        }
        if (ReminderOpen) {
            // The step point counts as passed when no distance is known or the dead-reckoned
            // distance is 0.5 nm or less, using ground speed clamped at 0.
            bool stepPassed = stepDistanceNm is not double reminderDistance
                || reminderDistance - Math.Max(state.GroundSpeed, 0d) * (state.TimeUtc - distanceAt).TotalHours <= 0.5;
            if (stepPassed) reminderDueSince ??= state.TimeUtc;
            else reminderDueSince = null;
        }
        // An open reminder is given up when the phase leaves cruise, or when the step point has
        // been passed for 5 minutes with the flight-plan source or 15 minutes with the optimum
        // source.
        if (ReminderOpen && (phase != FlightPhase.Cruise
            || reminderDueSince is TimeSpan dueSince && state.TimeUtc - dueSince >= TimeSpan.FromMinutes(Source == StepSource.Optimum ? 15 : 5))) {
            reminderDueSince = null;
            refusedAt = state.TimeUtc;
            Events.Add(new StepEvent(state.TimeUtc, level.GetValueOrDefault(), StringTable.LoadString2822(), StringTable.LoadString124()));
            stage = StepStage.GaveUp;
            awaitingReply = false;
            Prompt = null;
        }
        if (!holdingAutoStep && state.Has(StringTable.LoadString2803()))
            AutoStepWasOn = state[StringTable.LoadString2803()] > 0.5;
        if (Mode == StepMode.Off || StoppedWhy != null || state.OnGround) return;
        // The cruise level is resampled only in level cruise, for example 36980 gives 37000, and
        // never during a climb.
        if (phase == FlightPhase.Cruise && stage != StepStage.Climbing && Math.Abs(state.VerticalSpeed) < 300d)
            cruiseLevel = (int)(Math.Round(state.Altitude / 100d) * 100d);

        // A climb ends without reaching its level when the phase turns to descent or approach, or
        // when, after 30 s, the selected altitude sits more than 150 ft off the target while the
        // aircraft is level.
        if (stage == StepStage.Climbing && level is int climbLevel && climbStartedAt is TimeSpan climbStart
            && (phase is FlightPhase.Descent or FlightPhase.Approach
                || state.TimeUtc - climbStart > TimeSpan.FromSeconds(30d) && Math.Abs(state.SelectedAltitude - climbLevel) > SelectedAltitudeTolerance && Math.Abs(state.VerticalSpeed) < 300d)) {
            Events.Add(new StepEvent(state.TimeUtc, climbLevel, StringTable.LoadString69(), StringTable.LoadString2823()));
            stage = StepStage.Level;
            level = null;
            if (phase == FlightPhase.Cruise) cruiseLevel = (int)(Math.Round(state.Altitude / 100d) * 100d);
            if (holdingAutoStep) {
                holdingAutoStep = false;
                holdForMaximum = false;
                AddHoldAction(state.TimeUtc, true);
            }
            return;
        }

        // Abort reasons are checked in order: autopilot off when that state is present, two state
        // flags, the value falling below its start value minus RateThreshold, and a climb longer
        // than GaveUpRetryInterval. The first one found stops the advisor through StoppedWhy and
        // holds the auto step.
        if (stage == StepStage.Climbing && level is int abortLevel) {
            string reason;
            if (state.Has(StringTable.LoadString8()) && !state.Autopilot) reason = StringTable.LoadString2144();
            else if (state[StringTable.LoadString862()] > 0.5) reason = StringTable.LoadString2145();
            else if (state[StringTable.LoadString2824()] > 0.5) reason = StringTable.LoadString2146();
            else if (climbStartRate is double startRate && state.Has(StringTable.LoadString2825()) && state[StringTable.LoadString2825()] < startRate - RateThreshold)
                reason = StringTable.LoadString2147();
            else if (climbStartedAt is TimeSpan startedAt && state.TimeUtc - startedAt > GaveUpRetryInterval)
                reason = StringTable.LoadString2148();
            else reason = null;
            if (reason != null) {
                Say(state, StringTable.LoadString2826(), StringTable.LoadString2827() + reason);
                Events.Add(new StepEvent(state.TimeUtc, abortLevel, StringTable.LoadString73(), reason));
                AddHoldAction(state.TimeUtc, false);
                holdingAutoStep = true;
                Aborts.Add(reason);
                stage = StepStage.GaveUp;
                Prompt = null;
                StoppedWhy = reason;
                return;
            }
        }

        // For a cleared flight-plan step within 2 nm, after ClearedSettleTime and only if no climb
        // or dial is seen, the crew is prompted when flying by hand; otherwise dialing starts. The
        // window is 8 s plus 2 s per started 1000 ft, for example 35000 to 37000 gives 12 s and a
        // NaN selected altitude gives 16 s.
        if (Source == StepSource.FlightPlan && stage == StepStage.Cleared && autoStepPhase == 0 && level is int dialLevel && phase == FlightPhase.Cruise) {
            if (!clearedSince.HasValue && stepDistanceNm is double remaining && remaining < 2d) clearedSince = state.TimeUtc;
            bool climbingAlready = state.VerticalSpeed > 300d || Math.Abs(state.SelectedAltitude - dialLevel) < 50d;
            if (clearedSince is TimeSpan since && !climbingAlready && !clearedPrompted && state.TimeUtc - since >= ClearedSettleTime) {
                clearedPrompted = true;
                if (state.Has(StringTable.LoadString8()) && !state.Autopilot) {
                    Prompt = StringTable.LoadString2818() + (dialLevel / 100).ToString(StringTable.LoadString76()) + StringTable.LoadString2819() + dialLevel + StringTable.LoadString2820();
                }
                else {
                    autoStepPhase = 1;
                    autoStepStartedAt = autoStepLastSentAt = state.TimeUtc;
                    double dialDistance = double.IsNaN(state.SelectedAltitude) ? 4000d : Math.Abs(dialLevel - state.SelectedAltitude);
                    autoStepWindow = DefaultActionInterval + TimeSpan.FromSeconds(2d * Math.Ceiling(dialDistance / 1000d));
                    Actions.Add(new StepClimbAction(state.TimeUtc, dialLevel));
                    Events.Add(new StepEvent(state.TimeUtc, dialLevel, StringTable.LoadString2828(), StringTable.LoadString2829()));
                }
            }
        }

        // Dialing is cancelled when the stage leaves Cleared or the autopilot is off. Phase 1
        // resends at most once a second until the selected altitude matches, then moves to phase
        // 2; a timeout in either phase leaves the crew a prompt and a log entry.
        if (autoStepPhase > 0 && level is int stepTarget) {
            bool manual = state.Has(StringTable.LoadString8()) && !state.Autopilot;
            if (stage != StepStage.Cleared || manual) {
                autoStepPhase = 0;
            }
            else if (autoStepPhase == 1 && Math.Abs(state.SelectedAltitude - stepTarget) < 50d) {
                autoStepPhase = 2;
                autoStepStartedAt = state.TimeUtc;
                Actions.Add(new StepCompleteAction(state.TimeUtc));
                Events.Add(new StepEvent(state.TimeUtc, stepTarget, StringTable.LoadString2830(), StringTable.LoadString2831()));
            }
            else if (autoStepPhase == 2 && (state.VerticalMode == 3 || state.VerticalSpeed > 500d)) {
                if (state.VerticalMode == 3) Say(state, StringTable.LoadString712(), StringTable.LoadString754());
                autoStepPhase = 0;
            }
            else if (autoStepPhase == 1 && state.TimeUtc - autoStepStartedAt <= autoStepWindow) {
                if (state.TimeUtc - autoStepLastSentAt >= TimeSpan.FromSeconds(1d)) {
                    autoStepLastSentAt = state.TimeUtc;
                    Actions.Add(new StepClimbAction(state.TimeUtc, stepTarget));
                }
            }
            else if (state.TimeUtc - autoStepStartedAt > (autoStepPhase == 1 ? autoStepWindow : DefaultActionInterval)) {
                Prompt = autoStepPhase != 1
                    ? StringTable.LoadString2818() + (stepTarget / 100).ToString(StringTable.LoadString76()) + StringTable.LoadString2832()
                    : StringTable.LoadString2818() + (stepTarget / 100).ToString(StringTable.LoadString76()) + StringTable.LoadString2819() + stepTarget + StringTable.LoadString2820();
                Events.Add(new StepEvent(state.TimeUtc, stepTarget, StringTable.LoadString2813(), autoStepPhase == 1 ? StringTable.LoadString2834() : StringTable.LoadString2833()));
                autoStepPhase = 0;
            }
            // Flying by hand always leaves the crew a prompt to dial the level.
            if (manual)
                Prompt = StringTable.LoadString2818() + (stepTarget / 100).ToString(StringTable.LoadString76()) + StringTable.LoadString2819() + stepTarget + StringTable.LoadString2820();
        }

        // A climb is detected from more than 500 fpm, the selected altitude within 50 ft of the
        // target and the altitude more than 150 ft above cruise. This can happen from any stage
        // with a target, not only Cleared.
        if (level is int climbTarget && phase == FlightPhase.Cruise && cruiseLevel > 0
            && stage is not (StepStage.Climbing or StepStage.Level)
            && state.VerticalSpeed > 500d && Math.Abs(state.SelectedAltitude - climbTarget) < 50d && state.Altitude > cruiseLevel + 150d) {
            // Climbing while a datalink or voice request is still pending or refused gets an extra
            // callout and log entry.
            if ((stage is StepStage.Requested or StepStage.Refused or StepStage.Held or StepStage.GaveUp) && requestChannel != StepMode.Remind) {
                Say(state, StringTable.LoadString2183(), StringTable.LoadString2835());
                Events.Add(new StepEvent(state.TimeUtc, climbTarget, StringTable.LoadString2836(), StringTable.LoadString124()));
            }
            stage = StepStage.Climbing;
            climbStartedAt = state.TimeUtc;
            Prompt = null;
            climbStartRate = state.Has(StringTable.LoadString2825()) ? state[StringTable.LoadString2825()] : null;
            Say(state, StringTable.LoadString2184(), StringTable.LoadString2837() + LevelPhrases.Speak(climbTarget));
            Events.Add(new StepEvent(state.TimeUtc, climbTarget, StringTable.LoadString70(), StringTable.LoadString124()));
            return;
        }

        // The level counts as reached within 100 ft and under 300 fpm; it becomes the new cruise
        // level and any hold is released. The log detail carries the climb time in seconds when
        // the start time is known.
        if (level is int reachedLevel && (stage is StepStage.Cleared or StepStage.Climbing)
            && Math.Abs(state.Altitude - reachedLevel) < 100d && Math.Abs(state.VerticalSpeed) < 300d) {
            bool wasClimbing = stage == StepStage.Climbing;
            stage = StepStage.Level;
            Say(state, StringTable.LoadString2185(), StringTable.LoadString2838() + LevelPhrases.Speak(reachedLevel));
            string detail = wasClimbing && climbStartedAt is TimeSpan startedClimb
                ? StringTable.LoadString2840() + (state.TimeUtc - startedClimb).TotalSeconds.ToString(StringTable.LoadString50()) + StringTable.LoadString2841()
                : StringTable.LoadString2839();
            Events.Add(new StepEvent(state.TimeUtc, reachedLevel, StringTable.LoadString69(), detail));
            level = null;
            cruiseLevel = reachedLevel;
            clearedSince = null;
            Prompt = null;
            autoStepPhase = 0;
            if (holdingAutoStep) {
                holdingAutoStep = false;
                holdForMaximum = false;
                AddHoldAction(state.TimeUtc, true);
            }
            return;
        }

        // Optimum tracking runs only after the climb and reach checks have not returned; the
        // request logic below then needs a target in cruise.
        if (Source == StepSource.Optimum) UpdateOptimum(state, phase);
        if (level is not int target || phase != FlightPhase.Cruise) return;

        // A target within 300 ft of the current altitude needs no request.
        if (stage == StepStage.Ahead && target <= state.Altitude + 300d) {
            if (maximumNoticeLevel.HasValue || holdForMaximum) ClearMaxAltitudeNotice(state.TimeUtc);
            return;
        }
        // Example: 30 nm left at 450 kt with 1 minute elapsed gives 22.5 nm, which is 3 minutes.
        // 450 kt is assumed when ground speed is 50 kt or less, and with no distance the time
        // stays null, so the lead and hold checks below do not fire.
        double? minutesToStep = null;
        if (stepDistanceNm is double distanceLeft) {
            double speed = state.GroundSpeed > 50d ? state.GroundSpeed : 450d;
            minutesToStep = (distanceLeft - speed * (state.TimeUtc - distanceAt).TotalHours) / speed * 60d;
        }
        // A timed-out request passes a table reason that OnRefused compares, so it can choose the
        // timeout callout.
        if (awaitingReply && requestChannel != StepMode.Remind && requestedAt is TimeSpan askedAt
            && (state.TimeUtc - askedAt).TotalMinutes >= ReplyTimeoutMinutes)
            OnRefused(state, target, StringTable.LoadString2842(), false);
        // Reminders lead by RemindLeadMinutes, 5 by default, and other channels by LeadMinutes, 2
        // by default.
        double lead = Channel == StepMode.Remind ? RemindLeadMinutes : LeadMinutes;
        bool aboveMaximum = IsAboveMaximum(target);
        // When the target is no longer above the maximum, a request about to go out on a
        // non-reminder channel keeps the hold, so SendRequest marks it Held. Otherwise the notice
        // and its hold are released.
        if (!aboveMaximum && (maximumNoticeLevel.HasValue || holdForMaximum)) {
            if (Channel != StepMode.Remind && stage == StepStage.Ahead && minutesToStep is double due && due <= lead) {
                ClearMaxAltitudePrompt();
                holdForMaximum = false;
            }
            else {
                ClearMaxAltitudeNotice(state.TimeUtc);
            }
        }
        // An above-maximum target inside the lead gets one notice per level, unless a recent
        // clearance prompt is showing, and non-reminder channels hold the auto step. The prompt
        // floors the maximum in hundreds, for example 39950 gives 399.
        if (aboveMaximum && stage == StepStage.Ahead && minutesToStep is double dueAbove && dueAbove <= lead) {
            if (maximumNoticeLevel != target && !aboveMaximumPromptAt.HasValue) {
                maximumNoticeLevel = target;
                Events.Add(new StepEvent(state.TimeUtc, target, StringTable.LoadString2843(),
                    StringTable.LoadString2844() + MaximumFt?.ToString(StringTable.LoadString50()) + StringTable.LoadString94()));
                Prompt = StringTable.LoadString75() + (target / 100).ToString(StringTable.LoadString76()) + StringTable.LoadString2845()
                    + Math.Floor(MaximumFt.Value / 100d).ToString(StringTable.LoadString76());
            }
            if (Channel != StepMode.Remind) {
                holdForMaximum = true;
                if (!holdingAutoStep) {
                    holdingAutoStep = true;
                    AddHoldAction(state.TimeUtc, false);
                }
            }
        }
        else if (stage == StepStage.Ahead && minutesToStep is double dueNow && dueNow <= lead) {
            // Example: 1.5 minutes at 480 kt is 12 nm to the step. With TodDistanceNm at 150 and
            // NoClimbWithinTodNm at 200, 138 is under the limit, so the step is given up instead
            // of requested.
            double speedNow = state.GroundSpeed > 50d ? state.GroundSpeed : 450d;
            double distanceToStep = Math.Max(0d, dueNow / 60d * speedNow);
            if (Source != StepSource.Optimum && NoClimbWithinTodNm > 0d && state.Has(StringTable.LoadString28()) && state.TodDistanceNm > 0d
                && state.TodDistanceNm - distanceToStep < NoClimbWithinTodNm)
                GiveUpNearDescent(state, target);
            else
                SendRequest(state, target);
        }
        else if (!aboveMaximum && !awaitingReply && (stage is StepStage.Refused or StepStage.Held)
            && refusedAt is TimeSpan lastRefusal && (state.TimeUtc - lastRefusal).TotalMinutes >= RetryMinutes) {
            SendRequest(state, target);
        }

        // A waiting request on a non-reminder channel holds the auto step once the step point is
        // HoldMinutes away, so the automatic climb does not start before clearance.
        if (Waiting && requestChannel != StepMode.Remind && stage != StepStage.Held && minutesToStep is double dueHold
            && dueHold <= HoldMinutes && !holdingAutoStep)
            HoldAtCruise(state, target);
    }

    private void UpdateOptimum(AircraftState state, FlightPhase phase) {
        // Optimum steps are considered only in cruise with a known cruise level, under 300 fpm and
        // within 300 ft of cruise; otherwise the timers reset, so a climb also restarts them.
        if (phase != FlightPhase.Cruise || cruiseLevel <= 0 || !(Math.Abs(state.VerticalSpeed) < 300d) || !(Math.Abs(state.Altitude - cruiseLevel) < 300d)) {
            optimumLevelSince = null;
            optimumAgreedSince = null;
            OptNextLevel = null;
            return;
        }
        optimumLevelSince ??= state.TimeUtc;
        // A new step is due when no target is active or the last one was reached, or 30 minutes
        // after a give-up.
        bool free = !level.HasValue || stage is null or StepStage.Level;
        bool due = free || stage == StepStage.GaveUp && (refusedAt is not TimeSpan gaveUpAt || (state.TimeUtc - gaveUpAt).TotalMinutes >= 30d);
        if (!due) return;
        OptNextLevel = NextLevelAbove(cruiseLevel, GetAltitudeGap(state));
        if (OptNextLevel is not int nextLevel) return;
        // Example: at cruise 35000 with an optimum of 37500 and a maximum of 39000, a next level
        // of 37000 is worth it; a missing optimum never is.
        bool worthIt = OptimumFt is double optimum && optimum >= nextLevel && (MaximumFt is not double maximum || maximum >= nextLevel);
        bool nearTod = NoClimbWithinTodNm > 0d && state.Has(StringTable.LoadString28()) && state.TodDistanceNm > 0d && state.TodDistanceNm < NoClimbWithinTodNm;
        OptNearDescent = worthIt & nearTod;
        if (!worthIt | nearTod) {
            optimumAgreedSince = null;
            return;
        }
        optimumAgreedSince ??= state.TimeUtc;
        // The request waits until cruise has been settled for OptimumEstablishTime and the
        // agreement has lasted OptimumHoldTime.
        if (state.TimeUtc - optimumLevelSince < OptimumEstablishTime || state.TimeUtc - optimumAgreedSince < OptimumHoldTime) return;
        level = nextLevel;
        stage = StepStage.Ahead;
        requestedAt = refusedAt = null;
        tries = 0;
        readbackRepeated = false;
        awaitingReply = false;
        stepDistanceNm = null;
        pendingDistanceNm = null;
        Prompt = null;
        // The request is sent at once and marked automatic, so a clearance leads OnCleared to dial
        // the altitude itself.
        autoStepRequested = true;
        Events.Add(new StepEvent(state.TimeUtc, nextLevel, StringTable.LoadString2801(),
            StringTable.LoadString2846() + (OptimumFt.Value / 100d).ToString(StringTable.LoadString76())));
        SendRequest(state, nextLevel);
    }

    /// <summary>
    /// A step is overdue when a target is more than 300 ft above the aircraft, not above the
    /// maximum, and not awaiting a reply.
    /// </summary>
    public bool IsStepOverdue(AircraftState state) =>
        Mode != StepMode.Off && StoppedWhy == null && !state.OnGround
        && level is int target && target > state.Altitude + 300d && !IsAboveMaximum(target) && !awaitingReply
        && stage is StepStage.Ahead or StepStage.Refused or StepStage.Held or StepStage.GaveUp;

    public bool TryBeginStep(AircraftState state) {
        // This is an on-demand start: tries restart at zero and the request is marked automatic,
        // so a clearance dials the altitude itself.
        if (!IsStepOverdue(state) || level is not int target) return false;
        autoStepRequested = true;
        tries = 0;
        Events.Add(new StepEvent(state.TimeUtc, target, StringTable.LoadString2847(), StringTable.LoadString2848()));
        SendRequest(state, target);
        return true;
    }

    private void SendRequest(AircraftState state, int target) {
        // The stage becomes Held instead of Requested when the auto step is already held. The
        // channel is fixed here, so answers are matched against the channel actually used.
        tries++;
        readbackRepeated = false;
        awaitingReply = true;
        reminderDueSince = null;
        stage = holdingAutoStep ? StepStage.Held : StepStage.Requested;
        requestedAt = state.TimeUtc;
        requestChannel = Channel;
        switch (requestChannel) {
        case StepMode.SayIntentions:
            Actions.Add(new ReadbackAction(state.TimeUtc, FlightApi.FormatCallsign(Callsign, target / 100), target));
            Events.Add(new StepEvent(state.TimeUtc, target, StringTable.LoadString2849(), StringTable.LoadString2850() + tries));
            return;
        case StepMode.Cpdlc:
            Actions.Add(new CpdlcAction(state.TimeUtc, UplinkParser.BuildPageRequest(Facility, target), target));
            Say(state, StringTable.LoadString2851(), StringTable.LoadString2852() + LevelPhrases.Speak(target));
            Events.Add(new StepEvent(state.TimeUtc, target, StringTable.LoadString2849(),
                StringTable.LoadString2853() + Facility + StringTable.LoadString2854() + tries));
            return;
        // Remind and Off both end up here: the crew gets a callout and prompt, and awaitingReply
        // keeps ReminderOpen true until the step is cleared or given up.
        default:
            Say(state, StringTable.LoadString2855(), StringTable.LoadString2856() + LevelPhrases.Speak(target) + StringTable.LoadString2857());
            Prompt = StringTable.LoadString2858() + (target / 100).ToString(StringTable.LoadString76()) + StringTable.LoadString2859();
            Events.Add(new StepEvent(state.TimeUtc, target, StringTable.LoadString2849(), StringTable.LoadString2860()));
            return;
        }
    }

    /// <summary>
    /// heard suppresses the callout when the refusal came over the radio. A step that is given up
    /// holds the auto step only when a step distance is known, and the callout names the cruise
    /// level, or the altitude when the cruise level is unknown.
    /// </summary>
    private void OnRefused(AircraftState state, int target, string reason, bool heard = false) {
        refusedAt = state.TimeUtc;
        awaitingReply = false;
        Events.Add(new StepEvent(state.TimeUtc, target, StringTable.LoadString2861(), reason));
        if (tries >= MaxTries) {
            stage = StepStage.GaveUp;
            if (!holdingAutoStep && stepDistanceNm.HasValue) HoldAtCruise(state, target);
            Say(state, StringTable.LoadString2862(), StringTable.LoadString2863() + LevelPhrases.Speak(cruiseLevel > 0 ? cruiseLevel : state.Altitude));
            Prompt = null;
            return;
        }
        stage = StepStage.Refused;
        if (!heard)
            Say(state,
                reason == StringTable.LoadString2842() ? StringTable.LoadString2865() : StringTable.LoadString2864(),
                reason == StringTable.LoadString2842() ? StringTable.LoadString2868() : StringTable.LoadString2866() + LevelPhrases.Speak(target) + StringTable.LoadString2867());
    }

    /// <summary>
    /// NearDescent stays set until a new flight-plan level arrives. The time is stored in
    /// refusedAt, so the optimum path can retry after 30 minutes.
    /// </summary>
    private void GiveUpNearDescent(AircraftState state, int target) {
        NearDescent = true;
        stage = StepStage.GaveUp;
        awaitingReply = false;
        refusedAt = state.TimeUtc;
        requestChannel = Channel;
        if (Channel != StepMode.Remind && !holdingAutoStep) {
            holdingAutoStep = true;
            AddHoldAction(state.TimeUtc, false);
        }
        Events.Add(new StepEvent(state.TimeUtc, target, StringTable.LoadString2843(),
            StringTable.LoadString2869() + NoClimbWithinTodNm.ToString(StringTable.LoadString50()) + StringTable.LoadString2870()));
        Prompt = StringTable.LoadString75() + (target / 100).ToString(StringTable.LoadString76()) + StringTable.LoadString2871()
            + NoClimbWithinTodNm.ToString(StringTable.LoadString50()) + StringTable.LoadString2870();
    }

    /// <summary>
    /// A GaveUp stage is kept as it is; other stages become Held.
    /// </summary>
    private void HoldAtCruise(AircraftState state, int target) {
        holdingAutoStep = true;
        if (stage != StepStage.GaveUp) stage = StepStage.Held;
        AddHoldAction(state.TimeUtc, false);
        Events.Add(new StepEvent(state.TimeUtc, target, StringTable.LoadString74(), StringTable.LoadString2872()));
        Say(state, StringTable.LoadString2873(), StringTable.LoadString2874() + LevelPhrases.Speak(cruiseLevel > 0 ? cruiseLevel : state.Altitude));
        Prompt = StringTable.LoadString2875() + (target / 100).ToString(StringTable.LoadString76());
    }

    /// <summary>
    /// Any hold is released, and the crew is prompted to dial when the step point is unknown or
    /// under 1 nm away. An automatic request starts dialing under autopilot or when no autopilot
    /// state is present; the second check then sees the flag already cleared, so it only prompts
    /// when flying by hand.
    /// </summary>
    private void OnCleared(AircraftState state, int target, bool heard = false) {
        stage = StepStage.Cleared;
        Prompt = null;
        awaitingReply = false;
        Events.Add(new StepEvent(state.TimeUtc, target, StringTable.LoadString71(), StringTable.LoadString124()));
        if (!heard) Say(state, StringTable.LoadString2876(), StringTable.LoadString2877() + LevelPhrases.Speak(target));
        if (holdingAutoStep) {
            holdingAutoStep = false;
            holdForMaximum = false;
            AddHoldAction(state.TimeUtc, true);
            if (!stepDistanceNm.HasValue || stepDistanceNm < 1d)
                Prompt = StringTable.LoadString2818() + (target / 100).ToString(StringTable.LoadString76()) + StringTable.LoadString2819() + target + StringTable.LoadString2820();
        }
        if (autoStepRequested && (!state.Has(StringTable.LoadString8()) || state.Autopilot)) {
            autoStepRequested = false;
            Prompt = null;
            autoStepPhase = 1;
            autoStepStartedAt = autoStepLastSentAt = state.TimeUtc;
            double dialDistance = double.IsNaN(state.SelectedAltitude) ? 4000d : Math.Abs(target - state.SelectedAltitude);
            autoStepWindow = DefaultActionInterval + TimeSpan.FromSeconds(2d * Math.Ceiling(dialDistance / 1000d));
            Actions.Add(new StepClimbAction(state.TimeUtc, target));
        }
        if (autoStepRequested) {
            autoStepRequested = false;
            Prompt = StringTable.LoadString2818() + (target / 100).ToString(StringTable.LoadString76()) + StringTable.LoadString2819() + target + StringTable.LoadString2820();
        }
    }

    private void SendUplinkReply(AircraftState state, int messageId, string reply) {
        // The reply is logged under the current target, or 0 when there is none, and falls back to
        // a table name when no Facility is known.
        Actions.Add(new UplinkAction(state.TimeUtc, UplinkParser.SerializeRecord(Facility ?? StringTable.LoadString124(), messageId, reply), messageId, reply));
        Events.Add(new StepEvent(state.TimeUtc, level.GetValueOrDefault(), reply.ToLowerInvariant() + StringTable.LoadString2878(),
            StringTable.LoadString2879() + messageId));
        Say(state, StringTable.LoadString2880() + reply.ToLowerInvariant(),
            reply == StringTable.LoadString2810() ? StringTable.LoadString2882() : StringTable.LoadString2881());
    }

    private void Say(AircraftState state, string kind, string text) =>
        Lines.Add(new CalloutMessage(state.TimeUtc, Speaker.FirstOfficer, kind, text));

    private static string DescribeKind(UplinkKind kind) => kind switch {
        UplinkKind.Climb => StringTable.LoadString2883(),
        UplinkKind.Descend => StringTable.LoadString2884(),
        _ => StringTable.LoadString2283()
    };
}
