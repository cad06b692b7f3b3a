/*
 * Drives a simulated first officer from aircraft state samples and from JSON messages keyed by
 * topic, and records what the crew says and does. Ground-handling helpers (line-up, APU, engine
 * start, flap retraction, turnaround, flight close) keep latches and timestamps in fields between
 * samples, so their dwell and edge logic depends on samples arriving in time order. Crew commands
 * go through ExecuteCommand, and first-officer data goes through ReceiveFoJson, which dispatches
 * on topic. All of them write spoken lines to Log.Lines, notes to Journal and simulator event
 * strings to SimCodes. ResetForNextLeg clears per-leg state when a new leg starts.
 * CaptureFlightSnapshot and RestoreState save and reload a session, and SimulateFlight replays a
 * recorded flight offline.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Advisories;
using App.Efb;
using App.Text;
using Commands;
using ZalmeVex.Core;

namespace Aircraft.CabinSound
{
    public sealed partial class CopilotSession
    {
        public const double BacktrackSpeedKt = 40;
        public const string RunwayKeyword = "Runway";
        public const string VerifiedKeyword = "verified";
        public const string ApuOnlineNotice = "A P U's online";
        public const string FlapsDecrementEvent = "(>K:FLAPS_DECR)";
        public const string SeatBeltNotice = "Seat belt signs are on: the cabin stays seated.";
        public const string CaptainApuOffNotice = "Captain, the take-off data has the APU off";
        public const string CaptainApuOnNotice = "Captain, the take-off data has the APU on";
        public const string NoBleedNotice = "No bleed air for the engine start: the APU has to be running with its bleed on.";
        public const string EngineTwoStuckNotice = "Engine two did not turn: its run switch is off again. Check the bleed air.";
        /// <summary>
        /// Radius in nautical miles that PlanMatchesPosition allows between the aircraft and the
        /// plan's origin. For example, 12 nm keeps the plan and 45 nm makes it fail the check.
        /// </summary>
        public const double PlanMatchRadiusNm = 30;
        public const string SimBriefStaleNotice = "SimBrief still has the last flight's plan. Load it again when the new one is ready.";
        /// <summary>
        /// Number of payload stations read by CaptureFlightSnapshot, keyed 1 to 16. A station
        /// missing from the sample is stored as -1.
        /// </summary>
        public const int PayloadStations = 16;

        /// <summary>
        /// A detected runway must stay unchanged for this long before UpdateLineUp publishes it in
        /// LinedUpOn.
        /// </summary>
        public static readonly TimeSpan LinedUpDelay = TimeSpan.FromSeconds(3);
        /// <summary>
        /// After the APU reading has dropped under 50, it must stay at or above 99 for this long
        /// before UpdateGroundState treats the start as finished.
        /// </summary>
        public static readonly TimeSpan ApuStartDelay = TimeSpan.FromSeconds(3);
        /// <summary>
        /// Also used by UpdateEngineStartWatch as the 15 s that its readiness condition must hold
        /// before the watch ends.
        /// </summary>
        public static readonly TimeSpan DivertTimeout = TimeSpan.FromSeconds(15);
        /// <summary>
        /// MonitorEngineStart needs its engine reading at or above 58 for this long before it marks
        /// engine two as started.
        /// </summary>
        public static readonly TimeSpan EngineStartDelay = TimeSpan.FromSeconds(5);

        /// <summary>
        /// The runway currently reported by RunwayLinedUp, after backtracking filtering.
        /// _runwayLinedSince holds the sample time at which it was first seen.
        /// </summary>
        private string? _runwayLined;
        /// <summary>
        /// The runway whose line-up callouts have already been logged. It is cleared when detection
        /// drops to null, so lining up again announces again.
        /// </summary>
        private string? _runwayLinedAnnounced;
        private TimeSpan _runwayLinedSince;
        /// <summary>
        /// Passed to FlightConditions.Rate as 1 or 0 when the flight closes, then cleared.
        /// </summary>
        private bool _roughFlight;
        private MedicalCallScenario? _medical;
        /// <summary>
        /// Steps.Mode as it was before the first divert. The ??= keeps the original mode across
        /// repeated diverts, and EndDivert restores it.
        /// </summary>
        private StepMode? _stepModeBeforeDivert;
        /// <summary>
        /// Latch so the after-landing APU offer is decided at most once per leg. ResetForNextLeg
        /// clears it.
        /// </summary>
        private bool _apuOfferDecided;
        /// <summary>
        /// Set once the closing checklist completes or is skipped. It gates the leg count, the
        /// journal entry and the battery-switch request for a new flight.
        /// </summary>
        private bool _flightClosed;
        /// <summary>
        /// The previous battery switch reading, kept so UpdateGroundState reacts only to a change
        /// into position 2.
        /// </summary>
        private int? _lastBatterySwitch;
        private bool _apuStarting;
        /// <summary>
        /// How many entries of Checklists.Events have already been scanned for the APU offer.
        /// ResetForNextLeg sets it to the current count, so events from earlier legs are not
        /// scanned again.
        /// </summary>
        private int _eventsSeen;
        private TimeSpan? _apuFullSince;
        /// <summary>
        /// How many Steps.Lines have already been copied into Log.Lines by the uplink topic
        /// handler.
        /// </summary>
        private int _stepLinesSeen;
        private AircraftState? _last;
        private FlightPhase _phase;
        private bool _calloutFlagArmed;
        private bool _legLatch;
        private string? _perfSource;
        /// <summary>
        /// The value of _perfSource when ClearTakeoffData last ran. ResetForNextLeg re-applies
        /// _pendingPerfJson only when the source has changed since then.
        /// </summary>
        private string? _perfSourceCleared;
        private string? _arrivalPerfAirport;
        private string? _pendingPerfJson;
        private bool _divertBriefed;
        private double? _fmsCruiseFt;
        private double? _fmsValue;
        private bool _fmsFlagSecond;
        private bool _fmsFlagThird;
        private bool _fmsFlagsKnown;
        private int? _lastApuSwitch;
        private bool _engineStartWatch;
        private TimeSpan? _engineWatchSince;
        /// <summary>
        /// Flap index the first officer is retracting toward, or null when no retraction is
        /// running. _nextFlapCommand spaces out the decrement events.
        /// </summary>
        private int? _flapTarget;
        private TimeSpan _nextFlapCommand;
        private bool _cabinNoticeShown;
        /// <summary>
        /// Set once flaps reach index 0 in the air and cleared on the ground. After that, the climb
        /// triggers for retraction are ignored.
        /// </summary>
        private bool _flapsWereUp;
        private bool _apuMismatchSaid;
        private bool _engineTwoStarted;
        /// <summary>
        /// Sample time at which MonitorEngineStart's engine reading first reached 58. It is cleared
        /// whenever the reading drops below that value.
        /// </summary>
        private TimeSpan? _n2AboveSince;
        private TimeSpan _engineStartRequestedAt;
        /// <summary>
        /// Note text queued for a turnaround. UpdateGroundState consumes it once engines are
        /// stopped and ends the turnaround.
        /// </summary>
        private string? _turnaroundNote;
        private string? _lastNotice;
        /// <summary>
        /// Set when the turnaround switch is seen in position 1. Moving to position 2 afterwards
        /// then queues a turnaround note.
        /// </summary>
        private bool _turnaroundSwitchArmed;
        private bool _taxiBackClosed;
        private bool _missedApproachManual;
        private bool _minimumsManual;
        /// <summary>
        /// Minimums mode last reported on the minimums-mode topics. Mode 1 makes _baroMinimums the
        /// briefed minimums.
        /// </summary>
        private int? _minimumsMode;
        private int? _minimumsModeAtStart;
        private double? _baroMinimums;
        private double? _minimumsAtLegStart;
        private string? _fmsApproachName;
        /// <summary>
        /// Shared set passed to UplinkParser by both PlanToAirport and the uplink topic handler.
        /// </summary>
        private readonly HashSet<string> _seenUplinks = new();

        public PhaseTracker Phase { get; } = new();
        public CalloutGenerator Callouts { get; }
        public ApproachCallouts Approach { get; } = new();
        public ChecklistRunner FirstOfficer { get; } = new();
        public ChecklistEngine Checklists { get; }
        public StepClimbAdvisor Steps { get; } = new();
        public CabinCallService Attendant { get; } = new();
        public CalloutMonitor Ground { get; } = new();
        /// <summary>
        /// Detector delegates set by the host. When RunwayLinedUp is null, UpdateLineUp never
        /// detects a runway.
        /// </summary>
        public Func<AircraftState, bool>? RunwayFinal { get; set; }
        public Func<AircraftState, string?>? RunwayLinedUp { get; set; }
        public string? LinedUpOn { get; private set; }
        public string? LinedUpNotPlanned { get; private set; }
        public bool Backtracking { get; private set; }

        /// <summary>
        /// Runs on each sample. It sets LinedUpOn once a runway has been held for LinedUpDelay, and
        /// sets LinedUpNotPlanned when that runway is not the due one. Otherwise it logs a captain
        /// line and a first-officer line once per line-up. For example, a runway first seen at t=10
        /// s gives null at t=12 s and the runway at t=13 s.
        /// </summary>
        private void UpdateLineUp(AircraftState point, FlightPhase phase)
        {
            // Detection runs only in TaxiOut, on the ground, and while the checklist context does
            // not require leaving the runway.
            var runway = phase == FlightPhase.TaxiOut && point.OnGround
                && !Checklists.Context.MustLeaveRunway
                    ? RunwayLinedUp?.Invoke(point)
                    : null;
            // Reset on every sample, so it stays true only while the backtracking condition keeps
            // matching.
            Backtracking = false;

            // The `[_, ..]` pattern matches only a non-empty string, so a null or empty due runway
            // never counts as backtracking. When the detected runway is the other end of the due
            // one's strip and ground speed is under BacktrackSpeedKt (40 kt), the aircraft is
            // treated as backtracking and not as lined up.
            if (runway != null
                && (Checklists.Context.Briefing.TakeoffRunway
                    ?? Checklists.Context.Plan?.OriginRunway) is [_, ..] runwayDue
                && RunwayMatcher.IsSameStrip(runwayDue, runway) && point.GroundSpeed < BacktrackSpeedKt)
            {
                runway = null;
                Backtracking = true;
            }

            // The dwell timer restarts only when the runway changes, including changes to or from
            // null. A steady runway keeps its original start time.
            if (runway != _runwayLined)
            {
                (_runwayLined, _runwayLinedSince) = (runway, point.TimeUtc);
            }
            LinedUpOn = runway != null && point.TimeUtc - _runwayLinedSince >= LinedUpDelay
                ? runway : null;
            if (runway == null)
            {
                _runwayLinedAnnounced = null;
            }

            if (LinedUpOn == null)
            {
                LinedUpNotPlanned = null;
                return;
            }

            // Already announced for this runway, so nothing is logged again until detection drops
            // out.
            if (_runwayLinedAnnounced == LinedUpOn)
            {
                return;
            }

            // The briefed takeoff runway wins over the plan's origin runway. With neither set, any
            // lined-up runway is accepted.
            var due = Checklists.Context.Briefing.TakeoffRunway
                ?? Checklists.Context.Plan?.OriginRunway;
            // On a mismatch, the runway is not marked as announced, so the check repeats on every
            // sample. Callouts follow if the due runway is later changed to match.
            if (due is [_, ..] && !RunwayMatcher.IsSameRunway(due, LinedUpOn))
            {
                LinedUpNotPlanned = RunwayMatcher.Describe(due);
                return;
            }

            _runwayLinedAnnounced = LinedUpOn;
            LinedUpNotPlanned = null;
            // One spoken line is built from table text and the spoken runway, then logged under
            // both speakers with their own ids.
            var said = StringTable.LoadString1421() + StringTable.LoadString77() + LevelPhrases.SpokenRunway(LinedUpOn)
                + StringTable.LoadString77() + StringTable.LoadString1422();
            Log.Lines.Add(new CalloutMessage(point.TimeUtc, Speaker.Captain, StringTable.LoadString1423(), said));
            Log.Lines.Add(new CalloutMessage(point.TimeUtc, Speaker.FirstOfficer, StringTable.LoadString1424(), said));
        }

        public bool OnFinal { get; private set; }
        public CallOutMonitor Cruise { get; } = new();
        public LandingBriefing Situation { get; } = new();
        public CrewNoticeTracker Alerts { get; } = new();
        public List<string> ClearedNotices { get; } = new();
        public IsiAlignmentTracker Standby { get; } = new();
        public CabinAddonAdvisor CabinAddon { get; } = new();
        public FlightSummary Away { get; } = new();
        public MedicalCallScenario Medical => _medical ??= new MedicalCallScenario(Attendant.Writes);
        public FuelWatch Fuel { get; } = new();
        public AutopilotAlertMonitor Wobble { get; } = new();
        public List<JournalEntry> Journal { get; } = new();
        public List<(TimeSpan At, string From, string Topic, string Text)> EarlierLog { get; } = new();
        public string? DivertingTo { get; private set; }
        public bool ApuOfferOpen { get; private set; }
        public int? OwnCabinAboard { get; set; }
        public bool TurnaroundAvailable { get; private set; }
        public int LegsEnded { get; private set; }
        public bool WantsNewFlight { get; private set; }

        /// <summary>
        /// Offered only after the flight has closed, with no request already pending, no checklist
        /// open, and the aircraft at the gate or parked.
        /// </summary>
        public bool NextFlightAvailable
            => _flightClosed && !WantsNewFlight && Checklists.View == null
                && (Phase.Phase is FlightPhase.AtGate or FlightPhase.Parked);

        /// <summary>
        /// Does nothing unless NextFlightAvailable is true. Once set, WantsNewFlight makes
        /// NextFlightAvailable false.
        /// </summary>
        public void RequestNextFlight()
        {
            if (NextFlightAvailable)
            {
                WantsNewFlight = true;
            }
        }

        public bool PauseOnClimbAbort { get; set; }
        public ReplayGate Radio { get; } = new();
        public FlightPauseMonitor Pauses { get; } = new();
        public StepClimbMonitor Compression { get; } = new();
        public AircraftState? LastState => _last;
        public bool TaxiBackAvailable { get; private set; }
        public bool ImmediateReturnAvailable { get; private set; }
        /// <summary>
        /// A turnaround can be started only while no checklist is open.
        /// </summary>
        public bool TerminatingAvailable => TurnaroundAvailable && Checklists.View == null;

        /// <summary>
        /// True in TaxiOut on the ground, with no checklist open and the taxi checklist present in
        /// the outcomes. The first officer must be enabled, runway lights must be off, and the
        /// listed item must not be among the first officer's leaves.
        /// </summary>
        public bool IsFirstOfficerTaxiCallDue(FlightPhase phase)
            => phase == FlightPhase.TaxiOut
                && _last is { OnGround: true } && Checklists.View == null
                && Checklists.Outcome.ContainsKey(StringTable.LoadString81())
                && !FirstOfficer.RunwayLightsOn && FirstOfficer.Enabled
                && !FirstOfficer.Leaves.Contains(StringTable.LoadString1285());

        public string? NavSourceRaw { get; private set; }
        public ProcedureState Log { get; } = new();

        /// <summary>
        /// The transition altitude serves as both transition altitude and transition level. The
        /// checklist engine shares this session's first officer and Radio gate, and callouts check
        /// reported levels through Steps.
        /// </summary>
        public CopilotSession(PerformanceSettings perf, double transitionFt = 18000)
        {
            Callouts = new CalloutGenerator(perf, transitionFt);
            Callouts.SetByAircraft = Steps.MatchesReportedLevel;

            FirstOfficer.TransitionAltitude = transitionFt;
            Checklists = new ChecklistEngine(FirstOfficer, new FlightProgress
            {
                Perf = perf,
                TransitionAltitude = transitionFt,
                TransitionLevel = transitionFt
            })
            {
                Radio = Radio
            };
        }

        /// <summary>
        /// Runs the per-sample ground logic in order: APU start detection, the APU offer, the APU
        /// switch callout, taxi-back availability, the engine start watch, the turnaround, flight
        /// close, and the battery request for a new flight. Each part uses latch fields so that it
        /// fires once per edge.
        /// </summary>
        private void UpdateGroundState(AircraftState state, FlightPhase phase)
        {
            if (state.Has(StringTable.LoadString877()))
            {
                double apu = state[StringTable.LoadString877()];
                // A reading under 50 marks a start in progress. A reading at or above 99 starts
                // the dwell. Anything between resets the dwell. For example, 40 at t=0 and 99 from
                // t=5 finish the start at t=8.
                if (apu < 50)
                {
                    _apuStarting = true;
                    _apuFullSince = null;
                }
                else if (apu >= 99)
                {
                    _apuFullSince ??= state.TimeUtc;
                }
                else
                {
                    _apuFullSince = null;
                }

                if (_apuStarting && _apuFullSince is { } fullSince && state.TimeUtc - fullSince >= ApuStartDelay)
                {
                    _apuStarting = false;
                    // The start is finished in any phase, but the first-officer line is logged
                    // only in TaxiIn or Parked.
                    if (phase is FlightPhase.TaxiIn or FlightPhase.Parked)
                    {
                        Log.Lines.Add(new CalloutMessage(state.TimeUtc, Speaker.FirstOfficer, StringTable.LoadString1450(), StringTable.LoadString1451()));
                    }
                }
            }

            var outcome = Checklists.Outcome;
            // The events list has shrunk, so the scan position is reset to the start rather than
            // left past the end.
            if (_eventsSeen > Checklists.Events.Count)
            {
                _eventsSeen = 0;
            }

            if (!_apuOfferDecided
                && Checklists.Events.Skip(_eventsSeen).Any(e => e.ChecklistId == StringTable.LoadString1289()
                    && e.What == StringTable.LoadString908() && e.Detail == StringTable.LoadString1151()))
            {
                _apuOfferDecided = true;
                // Written as a negation, so a reading that is not a number also counts as the APU
                // not running and opens the offer.
                ApuOfferOpen = !(state[StringTable.LoadString877()] > 50);
            }

            // When the first officer does not handle the APU, the offer is settled as closed for
            // the leg.
            if (!Checklists.Context.FoHandlesApu)
            {
                _apuOfferDecided = true;
            }

            int? apuSwitch = state.SwitchPosition(StringTable.LoadString1026());
            // A 0 to 2 change of the APU switch gets a captain line only when the captain handles
            // the APU. The last position is stored on every sample so the edge fires once.
            if (!Checklists.Context.FoHandlesApu && apuSwitch == 2 && _lastApuSwitch == 0)
            {
                Log.Lines.Add(new CalloutMessage(state.TimeUtc, Speaker.Captain, StringTable.LoadString1452(), StringTable.LoadString1453()));
            }
            _lastApuSwitch = apuSwitch;

            // Second way to open the offer: in TaxiIn, once the after-landing checklist is
            // complete, with a first-officer line if the APU is not running.
            if (!_apuOfferDecided && phase == FlightPhase.TaxiIn
                && outcome.TryGetValue(StringTable.LoadString1289(), out var afterLanding)
                && afterLanding == ChecklistStage.Complete)
            {
                _apuOfferDecided = true;
                if (!(state[StringTable.LoadString877()] > 50))
                {
                    ApuOfferOpen = true;
                    Log.Lines.Add(new CalloutMessage(state.TimeUtc, Speaker.FirstOfficer, StringTable.LoadString1454(), StringTable.LoadString1455()));
                }
            }

            // The offer lapses once the APU is running, or once the aircraft is at the gate or
            // parked with engines stopped.
            if (ApuOfferOpen
                && (state[StringTable.LoadString877()] > 50
                    || ((phase is FlightPhase.AtGate or FlightPhase.Parked) && state.EnginesStopped)))
            {
                ApuOfferOpen = false;
            }

            // Any airborne sample reopens the taxi-back option that MarkFlightClosed shut.
            if (!state.OnGround)
            {
                _taxiBackClosed = false;
            }

            var view = Checklists.View;
            bool onParkingChecklist = view != null && view.Id == StringTable.LoadString874();
            // Taxi-back needs TaxiIn or Parked, a completed after-landing checklist, and both
            // engines running. No checklist may be open other than parking, and the taxi-back
            // checklist must not already have an outcome.
            TaxiBackAvailable = !_taxiBackClosed && (phase is FlightPhase.TaxiIn or FlightPhase.Parked)
                && outcome.TryGetValue(StringTable.LoadString1289(), out var taxiInStage) && taxiInStage == ChecklistStage.Complete
                && state.BothEnginesRunning && (Checklists.View == null || onParkingChecklist)
                && !outcome.ContainsKey(StringTable.LoadString1308());

            UpdateEngineStartWatch(state);

            // Parking counts as secured when complete. It also counts when skipped or interrupted
            // with engines stopped on the ground.
            bool secured = outcome.TryGetValue(StringTable.LoadString874(), out var parking)
                && (parking == ChecklistStage.Complete
                    || ((parking is ChecklistStage.Skipped or ChecklistStage.Interrupted) && state.EnginesStopped && state.OnGround));
            bool closing = outcome.ContainsKey(StringTable.LoadString1299()) || Checklists.View?.Id == StringTable.LoadString1299();
            TurnaroundAvailable = secured && !closing && (phase is FlightPhase.AtGate or FlightPhase.Parked);

            // Leaving turnaround availability drops any queued note and the switch arming, so a
            // stale note cannot end a later turnaround.
            if (!TurnaroundAvailable)
            {
                _turnaroundNote = null;
                _turnaroundSwitchArmed = false;
            }
            else
            {
                if (state.SwitchPosition(StringTable.LoadString1226()) == 1)
                {
                    _turnaroundSwitchArmed = true;
                }
                else if (_turnaroundSwitchArmed && state.SwitchPosition(StringTable.LoadString1226()) == 2 && _turnaroundNote == null)
                {
                    _turnaroundNote = StringTable.LoadString1456();
                }

                var note = _turnaroundNote;
                // The note is applied only after engines stop. EndTurnaround resets the leg and
                // then the journal records the note.
                if (note != null && state.EnginesStopped)
                {
                    _turnaroundNote = null;
                    EndTurnaround(state);
                    Journal.Add(new JournalEntry(state.TimeUtc, StringTable.LoadString436(), StringTable.LoadString1428(), StringTable.LoadString1457() + note));
                }
            }

            // Closes the flight at most once until _flightClosed is cleared. It counts the leg,
            // drops the plan, and logs a headline and an optional attendant tip rated from the
            // destination weather.
            if (!_flightClosed && outcome.TryGetValue(StringTable.LoadString1299(), out var closedStage)
                && closedStage is ChecklistStage.Complete or ChecklistStage.Skipped)
            {
                _flightClosed = true;
                LegsEnded++;
                Checklists.Context.Plan = null;
                Journal.Add(new JournalEntry(state.TimeUtc, StringTable.LoadString436(), StringTable.LoadString1458(), StringTable.LoadString1459()));
                var kind = FlightConditions.Rate(Checklists.Context.DestinationMetar, _roughFlight ? 1 : 0);
                Log.Lines.Add(new CalloutMessage(state.TimeUtc, Speaker.FirstOfficer, StringTable.LoadString1460(), FlightConditions.PickHeadline(kind, Attendant.Rand)));
                if (Attendant.Enabled && Attendant.Reports != StringTable.LoadString1461())
                {
                    Log.Lines.Add(new CalloutMessage(state.TimeUtc, Speaker.FlightAttendant, StringTable.LoadString1462(), FlightConditions.PickTip(kind, Attendant.Rand)));
                }
                _roughFlight = false;
            }

            int? battery = state.SwitchPosition(StringTable.LoadString1463());
            // The request needs a previous battery reading, so the first sample after closing
            // cannot trigger it. It fires on the change into position 2, not while the switch
            // stays there.
            if (_flightClosed && _lastBatterySwitch is { } previous && previous != 2 && battery == 2)
            {
                WantsNewFlight = true;
            }
            _lastBatterySwitch = battery;
        }

        /// <summary>
        /// Accepts the open APU offer: closes it, logs the first-officer reply and starts the APU
        /// flow. It does nothing when no offer is open.
        /// </summary>
        public void OfferApuStart(AircraftState state)
        {
            if (!ApuOfferOpen)
            {
                return;
            }

            ApuOfferOpen = false;
            Log.Lines.Add(new CalloutMessage(state.TimeUtc, Speaker.FirstOfficer, StringTable.LoadString1464(), StringTable.LoadString1465()));
            FirstOfficer.StartFlow(StringTable.LoadString1466(), new[] { ChecklistRules.ApuStartStep });
        }

        public void CancelApuOffer()
        {
            ApuOfferOpen = false;
        }

        /// <summary>
        /// Sets the pending challenge, queues three simulator events and arms the watch.
        /// UpdateEngineStartWatch later ends it and queues the closing events.
        /// </summary>
        public void BeginEngineStartWatch(AircraftState state)
        {
            Checklists.SetPendingChallenge(StringTable.LoadString1151());
            SimCodes.Add(StringTable.LoadString1467());
            SimCodes.Add(StringTable.LoadString1468());
            SimCodes.Add(StringTable.LoadString1469());
            _engineStartWatch = true;
            _engineWatchSince = null;
            Journal.Add(new JournalEntry(state.TimeUtc, StringTable.LoadString436(), StringTable.LoadString1470(), StringTable.LoadString1471()));
        }

        /// <summary>
        /// Once the APU reads at least 95 or both engines run, that condition must hold for
        /// DivertTimeout (15 s) without a break. For example, ready from t=0 to t=10, lost at t=11
        /// and ready again at t=12 finishes at t=27.
        /// </summary>
        private void UpdateEngineStartWatch(AircraftState state)
        {
            if (!_engineStartWatch)
            {
                return;
            }

            if (!(state[StringTable.LoadString877()] >= 95 || state.BothEnginesRunning))
            {
                _engineWatchSince = null;
                return;
            }

            _engineWatchSince ??= state.TimeUtc;
            if (state.TimeUtc - _engineWatchSince < DivertTimeout)
            {
                return;
            }

            _engineStartWatch = false;
            _engineWatchSince = null;
            SimCodes.Add(StringTable.LoadString1472());
            SimCodes.Add(StringTable.LoadString1473());
            SimCodes.Add(StringTable.LoadString1474());
            Journal.Add(new JournalEntry(state.TimeUtc, StringTable.LoadString436(), StringTable.LoadString1475(), StringTable.LoadString1476()));
        }

        public bool FoRetractsFlaps { get; set; }

        /// <summary>
        /// Feeds a single captain line with the given id through the flap logic and returns the
        /// resulting target, or null when no retraction is running.
        /// </summary>
        public int? CallCaptainAndGetFlapTarget(AircraftState state, string id)
        {
            UpdateFlapRetraction(state, new List<CalloutMessage>
            {
                new CalloutMessage(state.TimeUtc, Speaker.Captain, id, StringTable.LoadString124())
            });
            return _flapTarget;
        }

        /// <summary>
        /// Sets a flap target from callout ids and then steps flaps down with one decrement event
        /// every 1.5 s until the flap index is at or below the target. For example, target 1 at
        /// index 3 sends events at t=0 and t=1.5; at index 1 the target clears.
        /// </summary>
        private void UpdateFlapRetraction(AircraftState state, List<CalloutMessage> lines)
        {
            if (state.OnGround)
            {
                _flapsWereUp = false;
            }
            else if (state.FlapIndex == 0)
            {
                _flapsWereUp = true;
            }

            // When the first officer does not retract flaps, any target is dropped here.
            // _flapsWereUp is still tracked above.
            if (!FoRetractsFlaps || !FirstOfficer.Enabled)
            {
                _flapTarget = null;
                return;
            }

            // The first two triggers count only while not descending faster than 300, airborne,
            // and before flaps have reached 0 in this flight. The checks run in order, so the last
            // matching id sets the target.
            bool climbing = state.VerticalSpeed > -300 && !state.OnGround && !_flapsWereUp;
            if (climbing && lines.Any(line => line.Id == StringTable.LoadString708()))
            {
                _flapTarget = 1;
            }
            if (climbing && lines.Any(line => line.Id == StringTable.LoadString709()))
            {
                _flapTarget = 0;
            }
            if (lines.Any(line => line.Id == StringTable.LoadString772()))
            {
                _flapTarget = 2;
            }
            if (lines.Any(line => line.Id == StringTable.LoadString815()))
            {
                _flapTarget = 1;
            }
            if (lines.Any(line => line.Id == StringTable.LoadString818()))
            {
                _flapTarget = 0;
            }

            if (_flapTarget is not { } target)
            {
                return;
            }

            // Touching down or reaching the target ends the retraction.
            if (state.OnGround || state.FlapIndex <= target)
            {
                _flapTarget = null;
                return;
            }

            if (state.TimeUtc < _nextFlapCommand)
            {
                return;
            }

            SimCodes.Add(StringTable.LoadString1477());
            _nextFlapCommand = state.TimeUtc + TimeSpan.FromSeconds(1.5);
        }

        public bool? ApuForTakeoff { get; private set; }
        public bool? DepPerfApuOn { get; private set; }

        /// <summary>
        /// When the planned APU use and the departure performance APU setting disagree on the
        /// ground, a line is logged once. The flag resets only when both values are equal,
        /// including both null.
        /// </summary>
        private void CheckApuTakeoffData(AircraftState state)
        {
            if (ApuForTakeoff is { } planned && DepPerfApuOn is { } perfApuOn && planned != perfApuOn && state.OnGround)
            {
                if (_apuMismatchSaid)
                {
                    return;
                }

                _apuMismatchSaid = true;
                Log.Lines.Add(new CalloutMessage(state.TimeUtc, Speaker.FirstOfficer, StringTable.LoadString1478(),
                    perfApuOn ? StringTable.LoadString1480() : StringTable.LoadString1479()));
                return;
            }

            if (ApuForTakeoff == DepPerfApuOn)
            {
                _apuMismatchSaid = false;
            }
        }

        /// <summary>
        /// The first officer starts the APU only when takeoff APU use is undecided and both engines
        /// run at the gate or in taxi-out. No engine start may be in progress, and the APU switch
        /// must be at 1 or 2.
        /// </summary>
        public bool ShouldFoStartApu(AircraftState state, FlightPhase phase)
            => ApuForTakeoff == null && FirstOfficer.Enabled && Checklists.Context.FoHandlesApu
                && (phase is FlightPhase.AtGate or FlightPhase.TaxiOut)
                && state.OnGround && state.BothEnginesRunning && !Ground.Starting && !EngineStartRequested
                && state.SwitchPosition(StringTable.LoadString1026()) is 1 or 2;

        public void SetPushbackWanted(bool wanted)
        {
            // Changing the pushback choice forgets any pushback already seen.
            Checklists.Context.PushbackWanted = wanted;
            Checklists.Context.PushbackSeen = false;
        }

        public void SetApuForTakeoff(bool apuOn)
        {
            // Choosing APU off starts a flow that sets the APU switch to 0. Choosing on starts
            // nothing.
            ApuForTakeoff = apuOn;
            if (!apuOn)
            {
                FirstOfficer.StartFlow(StringTable.LoadString1481(), new[] { new FlowStep(StringTable.LoadString1026(), 0, null, null) });
            }
        }

        public bool EngineStartRequested { get; private set; }
        public int Legs { get; private set; }
        public bool FoStartsEngines { get; set; } = true;

        /// <summary>
        /// Offered at the gate after one listed checklist has completed but before the other.
        /// Engines must be stopped, no checklist open and no start already requested.
        /// </summary>
        public bool ShouldFoStartEngines(AircraftState state, FlightPhase phase)
            => phase == FlightPhase.AtGate && FoStartsEngines && FirstOfficer.Enabled && !EngineStartRequested
                && state.EnginesStopped && Checklists.View == null
                && Checklists.Context.Completed.ContainsKey(StringTable.LoadString1003())
                && !Checklists.Context.Completed.ContainsKey(StringTable.LoadString875());

        /// <summary>
        /// Like ShouldFoStartEngines, but stays true while a start is under way or requested, or
        /// while either engine is not yet running.
        /// </summary>
        public bool ShouldFoStartEnginesNow(AircraftState state, FlightPhase phase)
            => phase == FlightPhase.AtGate && Checklists.View == null
                && (!state.BothEnginesRunning || Ground.Starting || EngineStartRequested)
                && Checklists.Context.Completed.ContainsKey(StringTable.LoadString1003())
                && !Checklists.Context.Completed.ContainsKey(StringTable.LoadString875());

        /// <summary>
        /// Ready only when the APU key is absent or reads at least 95, and the listed switch is not
        /// at 0. A switch with no reading also counts as not 0.
        /// </summary>
        public static bool TrackTurnaround(AircraftState state)
        {
            if (!state.Has(StringTable.LoadString877()) || state[StringTable.LoadString877()] >= 95)
            {
                return state.SwitchPosition(StringTable.LoadString880()) != 0;
            }

            return false;
        }

        /// <summary>
        /// When not ready, adds a single pause notice and waits. Otherwise it clears that notice,
        /// records the request time, marks engine 2 as started by the first officer and starts a
        /// flow setting its switch to 1.
        /// </summary>
        public void TryRequestEngineStart(AircraftState state)
        {
            if (EngineStartRequested)
            {
                return;
            }

            if (!TrackTurnaround(state))
            {
                if (!Pauses.Notices.Contains(StringTable.LoadString1482()))
                {
                    Pauses.Notices.Add(StringTable.LoadString1482());
                }
                return;
            }

            Pauses.Notices.Remove(StringTable.LoadString1482());
            EngineStartRequested = true;
            _engineTwoStarted = false;
            _n2AboveSince = null;
            _engineStartRequestedAt = state.TimeUtc;
            Ground.StartedByFo.Add(2);
            FirstOfficer.StartFlow(StringTable.LoadString1483(), new[] { new FlowStep(StringTable.LoadString19(), 1, null, null) });
        }

        /// <summary>
        /// Follows a requested start. It ends when both engines run, and gives up after 60 s with
        /// engines stopped. It aborts engine two when its reading is under 5 after 20 s, and
        /// otherwise starts the next engine once the reading holds 58 for 5 s.
        /// </summary>
        private void MonitorEngineStart(AircraftState state)
        {
            if (!EngineStartRequested)
            {
                return;
            }

            if (state.BothEnginesRunning && !Ground.Starting)
            {
                EngineStartRequested = false;
                return;
            }

            if (state.EnginesStopped && state.TimeUtc - _engineStartRequestedAt > TimeSpan.FromSeconds(60))
            {
                EngineStartRequested = false;
                Ground.StartedByFo.Clear();
                return;
            }

            if (_engineTwoStarted)
            {
                return;
            }

            if (state.Has(StringTable.LoadString30()) && state[StringTable.LoadString30()] < 5
                && state.TimeUtc - _engineStartRequestedAt > TimeSpan.FromSeconds(20))
            {
                // The flow id carries the sample's ticks, so each abort gets a distinct flow.
                FirstOfficer.StartFlow($"{StringTable.LoadString1484()}{state.TimeUtc.Ticks}",
                    new[] { new FlowStep(StringTable.LoadString19(), 0, null, null) });
                EngineStartRequested = false;
                Ground.StartedByFo.Clear();
                if (!Pauses.Notices.Contains(StringTable.LoadString1485()))
                {
                    Pauses.Notices.Add(StringTable.LoadString1485());
                }
                return;
            }

            if (state[StringTable.LoadString30()] >= 58)
            {
                _n2AboveSince ??= state.TimeUtc;
            }
            else
            {
                _n2AboveSince = null;
            }

            // For example, a request at t=0 with the reading at 58 or more from t=30 marks engine
            // two started at t=35 and starts the flow for engine 1.
            if (_n2AboveSince is { } since && state.TimeUtc - since >= EngineStartDelay)
            {
                _engineTwoStarted = true;
                Ground.StartedByFo.Add(1);
                FirstOfficer.StartFlow(StringTable.LoadString1486(), new[] { new FlowStep(StringTable.LoadString18(), 1, null, null) });
            }
        }

        /// <summary>
        /// Opens the APU start through the offer when one is open. Otherwise it sets the pending
        /// challenge directly before the reply and flow.
        /// </summary>
        public void HandleApuStart(AircraftState state)
        {
            if (ApuOfferOpen)
            {
                OfferApuStart(state);
                return;
            }

            Checklists.SetPendingChallenge(StringTable.LoadString1151());
            Log.Lines.Add(new CalloutMessage(state.TimeUtc, Speaker.FirstOfficer, StringTable.LoadString1464(), StringTable.LoadString1465()));
            FirstOfficer.StartFlow(StringTable.LoadString1466(), new[] { ChecklistRules.ApuStartStep });
        }

        public List<string> SimCodes { get; } = new();

        /// <summary>
        /// Dispatches a parsed crew command. A null command gets the not-understood reply. Say logs
        /// a first-officer line stamped with the sample time.
        /// </summary>
        public void ExecuteCommand(CrewCommand cmd, AircraftState state)
        {
            switch (cmd)
            {
                case null:
                    Say(StringTable.LoadString1487(), StringTable.LoadString1488());
                    return;

                case GearCommand gear:
                    Say(gear.Down ? StringTable.LoadString1490() : StringTable.LoadString1489(),
                        gear.Down ? StringTable.LoadString1491() : StringTable.LoadString751());
                    return;

                case SayCommand say:
                    Say(StringTable.LoadString1492(), say.Words);
                    return;

                case SwitchCommand toggle:
                    Say(StringTable.LoadString1493(), toggle.On ? StringTable.LoadString1495() : StringTable.LoadString1494());
                    FirstOfficer.StartFlow(toggle.On ? StringTable.LoadString1497() : StringTable.LoadString1496(),
                        new[] { new FlowStep(StringTable.LoadString962(), !toggle.On ? 1 : 0, null, null) });
                    return;

                case ApuStartCommand:
                {
                    // Refused in the air, during the takeoff roll or landing, and at the gate or
                    // in taxi-out when the takeoff data has the APU off.
                    bool refused = !state.OnGround || _phase is FlightPhase.TakeoffRoll or FlightPhase.Landing;
                    if (!refused)
                    {
                        refused = ApuForTakeoff == false && _phase is FlightPhase.AtGate or FlightPhase.TaxiOut;
                    }

                    if (refused)
                    {
                        Say(StringTable.LoadString1498(), StringTable.LoadString1499());
                        return;
                    }

                    if (ApuOfferOpen)
                    {
                        OfferApuStart(state);
                        return;
                    }

                    Say(StringTable.LoadString1464(), StringTable.LoadString1465());
                    FirstOfficer.StartFlow(StringTable.LoadString1466(), new[] { ChecklistRules.ApuStartStep });
                    return;
                }

                case SquawkCommand squawk:
                    Say(StringTable.LoadString1500(), StringTable.LoadString1501() + LevelPhrases.SpokenDigits(squawk.Code, false));
                    // The squawk code is parsed as hex and followed by a table suffix to form the
                    // simulator event.
                    SimCodes.Add($"{ChecklistText.ParseHex(squawk.Code)}{StringTable.LoadString1502()}");
                    return;

                case ChecklistCommand checklist:
                {
                    var view = Checklists.View;
                    // Naming the open checklist confirms it. Then the special ids are tried, then
                    // a due checklist, then an unplanned request. Only after that come the replies
                    // for a busy crew, a blocked start, an already-run checklist, or a refusal.
                    if (view != null && view.Id == checklist.Id)
                    {
                        Checklists.RequestConfirm();
                        return;
                    }

                    if (checklist.Id == StringTable.LoadString1299() && TerminatingAvailable)
                    {
                        StartTerminating(state);
                        return;
                    }

                    if (checklist.Id == StringTable.LoadString1308() && TaxiBackAvailable)
                    {
                        ReturnToTaxiOut(state);
                        return;
                    }

                    if (checklist.Id == StringTable.LoadString859() && ImmediateReturnAvailable)
                    {
                        ImmediateReturn(state);
                        return;
                    }

                    if (Checklists.IsDueToStart(checklist.Id, state, _phase))
                    {
                        Checklists.StartChecklist(checklist.Id, state, true);
                        return;
                    }

                    if (checklist.Id == StringTable.LoadString1003() && CanRequestChecklist(state))
                    {
                        LogUnplannedChecklist(state);
                        return;
                    }

                    var open = Checklists.View;
                    if (open != null)
                    {
                        Say(StringTable.LoadString1503(), open.Name + StringTable.LoadString1504());
                        return;
                    }

                    if (checklist.Id == StringTable.LoadString1003())
                    {
                        var reason = ChecklistRules.ListedItemText(StringTable.LoadString1003(), state);
                        if (reason != null)
                        {
                            Say(StringTable.LoadString1505(), reason);
                            return;
                        }
                    }

                    if (Checklists.Outcome.ContainsKey(checklist.Id))
                    {
                        Say(StringTable.LoadString1506(), StringTable.LoadString1507());
                        return;
                    }

                    Say(StringTable.LoadString1498(), StringTable.LoadString1499());
                    return;
                }

                case ConfirmCommand:
                    Checklists.RequestConfirm();
                    return;

                case HoldCommand:
                    Checklists.HoldChecklist();
                    return;

                case AnswerCommand answer:
                {
                    // TryAcceptAnswer runs first and ApplyAnswer is the fallback. Nothing is said
                    // when nothing was awaited or held, so stray answers stay silent.
                    bool accepted = Checklists.TryAcceptAnswer(answer.Words, state);
                    if (!accepted)
                    {
                        accepted = Checklists.ApplyAnswer(answer.Words, state)
                            is SpeechFilter.Result.Answer;
                    }

                    if (accepted
                        || (!Checklists.AwaitingAnswer.HasValue && Checklists.HoldText == null && Checklists.OpenHold == null))
                    {
                        return;
                    }

                    Say(StringTable.LoadString1487(), StringTable.LoadString1488());
                    return;
                }

                case SkipCommand:
                    HandleGroundCheck(state);
                    return;

                case ReadAloudCommand:
                    Checklists.BeginReadAloud(state);
                    return;

                case ReadAloudDoneCommand:
                    // When ending the read-aloud fails and no answer is awaited, the checklist is
                    // held instead.
                    if (!Checklists.EndReadAloud(state) && !Checklists.AwaitingAnswer.HasValue)
                    {
                        Checklists.HoldChecklist();
                    }
                    return;
            }

            void Say(string id, string text)
                => Log.Lines.Add(new CalloutMessage(state.TimeUtc, Speaker.FirstOfficer, id, text));
        }

        /// <summary>
        /// An unplanned start of the listed checklist is allowed only at the gate with engines
        /// stopped and no checklist open, after the prerequisite checklist and before this one has
        /// any outcome.
        /// </summary>
        public bool CanRequestChecklist(AircraftState state)
            => _phase == FlightPhase.AtGate && state.EnginesStopped && Checklists.View == null
                && Checklists.Outcome.ContainsKey(StringTable.LoadString1159())
                && !Checklists.Outcome.ContainsKey(StringTable.LoadString1003());

        /// <summary>
        /// Journals the phase, battery position, engine state, first-flight flags and the taxi-out
        /// checklist's due result before starting the checklist, so the unplanned start can be
        /// traced.
        /// </summary>
        public void LogUnplannedChecklist(AircraftState state)
        {
            var progress = Checklists.Context;
            string battery = state.SwitchPosition(StringTable.LoadString1463())?.ToString() ?? StringTable.LoadString1511();
            Journal.Add(new JournalEntry(state.TimeUtc, StringTable.LoadString436(), StringTable.LoadString1508(),
                $"{StringTable.LoadString1509()}{_phase}{StringTable.LoadString1510()}{battery}"
                + $"{StringTable.LoadString1512()}{state.EnginesStopped}{StringTable.LoadString1513()}{progress.FirstFlightKnown}"
                + $"{StringTable.LoadString62()}{StringTable.LoadString1514()}{progress.FirstFlightOfDay}"
                + $"{StringTable.LoadString1515()}{ChecklistRules.TaxiOutChecklist.Due(state, _phase, progress)}"));
            Checklists.StartChecklist(StringTable.LoadString1003(), state, true);
        }

        /// <summary>
        /// Does nothing unless a turnaround is available. It counts the leg, skips approach items,
        /// resets the leg and forces the AtGate phase.
        /// </summary>
        public void EndTurnaround(AircraftState state)
        {
            if (!TurnaroundAvailable)
            {
                return;
            }

            TurnaroundAvailable = false;
            LegsEnded++;
            Checklists.SkipApproachItems(state);
            ResetForNextLeg(state);
            Phase.OverridePhase(state, FlightPhase.AtGate, StringTable.LoadString1516());
            Journal.Add(new JournalEntry(state.TimeUtc, StringTable.LoadString436(), StringTable.LoadString1517(), StringTable.LoadString857()));
        }

        /// <summary>
        /// True exactly when HandleGroundCheck would try to skip the open checklist instead of
        /// cancelling the APU offer or holding.
        /// </summary>
        public bool SkipIsTheChecklist
            => !ApuOfferOpen && Checklists.HoldText == null && Checklists.OpenHold == null
                && Checklists.WaitingText == null && Checklists.View != null;

        /// <summary>
        /// Skip handling in priority order: cancel the APU offer, otherwise hold any hold or wait,
        /// otherwise skip the open checklist. A null state allows only the first two.
        /// </summary>
        public void HandleGroundCheck(AircraftState? state)
        {
            if (ApuOfferOpen)
            {
                CancelApuOffer();
                return;
            }

            if (Checklists.HoldText != null || Checklists.OpenHold != null || Checklists.WaitingText != null)
            {
                Checklists.HoldChecklist();
                return;
            }

            if (state != null)
            {
                var view = Checklists.View;
                if (view != null && Checklists.TrySkipCurrent(state))
                {
                    // Earlier skip notices are removed first, so only the latest skipped checklist
                    // is shown.
                    Pauses.Notices.RemoveAll(notice => notice.StartsWith(StringTable.LoadString1518()));
                    Pauses.Notices.Add(StringTable.LoadString1518() + view.Name + StringTable.LoadString67());
                }
            }
        }

        /// <summary>
        /// Drops skip notices and lets the checklist engine restore skipped items.
        /// </summary>
        public void ClearPauseNotices(AircraftState state)
        {
            Pauses.Notices.RemoveAll(notice => notice.StartsWith(StringTable.LoadString1518()));
            Checklists.TryRestoreSkipped(state);
        }

        /// <summary>
        /// Applies a phase chosen by hand. It starts a new leg when moving from landed back to
        /// taxi-out, treats a slow takeoff roll as taxi-out, and resets the checklists from the one
        /// matching the new phase.
        /// </summary>
        public void UpdatePhaseChecklists(AircraftState state, FlightPhase phase)
        {
            bool hasFlown = Phase.HasFlown;
            if (hasFlown && state.OnGround
                && Phase.Phase is FlightPhase.Landing or FlightPhase.TaxiIn or FlightPhase.Parked)
            {
                // After landing, going back to taxi-out or a takeoff roll under 30 kt starts a new
                // leg. Takeoff data is cleared only when the previous phase was Landing.
                if (phase == FlightPhase.TaxiOut || (phase == FlightPhase.TakeoffRoll && state.Ias < 30))
                {
                    if (Phase.Phase == FlightPhase.Landing)
                    {
                        ClearTakeoffData();
                    }
                    ResetForNextLeg(state);
                    Journal.Add(new JournalEntry(state.TimeUtc, StringTable.LoadString436(), StringTable.LoadString1428(), StringTable.LoadString1519()));
                }
            }

            // A takeoff roll under 30 kt on the ground is stored as TaxiOut, and the checklists
            // restart from the taxi checklist.
            if (phase == FlightPhase.TakeoffRoll && state.OnGround && state.Ias < 30)
            {
                Phase.OverridePhase(state, FlightPhase.TaxiOut, StringTable.LoadString1516());
                Checklists.ResetFromItem(StringTable.LoadString81(), state, StringTable.LoadString1519());
                return;
            }

            var previous = Phase.Phase;
            Phase.OverridePhase(state, phase, StringTable.LoadString1516());
            // Arriving at the gate after flying resets the leg. Takeoff data is cleared unless the
            // aircraft came through TaxiIn or Parked. With engines stopped, approach items are
            // skipped and no checklist reset follows.
            if (phase == FlightPhase.AtGate)
            {
                if (hasFlown)
                {
                    if (previous is not (FlightPhase.TaxiIn or FlightPhase.Parked))
                    {
                        ClearTakeoffData();
                    }
                    ResetForNextLeg(state);
                    Journal.Add(new JournalEntry(state.TimeUtc, StringTable.LoadString436(), StringTable.LoadString1428(), StringTable.LoadString1520()));
                }

                _flightClosed = false;
                if (state.EnginesStopped)
                {
                    TurnaroundAvailable = false;
                    Checklists.SkipApproachItems(state);
                    return;
                }
            }

            // Picks the checklist to restart from for each phase. Any phase not listed falls back
            // to the parking checklist.
            string id = phase switch
            {
                FlightPhase.AtGate => state.EnginesStopped ? StringTable.LoadString1003() : StringTable.LoadString875(),
                FlightPhase.TaxiOut => StringTable.LoadString1101(),
                FlightPhase.TakeoffRoll or FlightPhase.Climb => StringTable.LoadString1255(),
                FlightPhase.Cruise => StringTable.LoadString370(),
                FlightPhase.Descent => StringTable.LoadString376(),
                FlightPhase.Approach => StringTable.LoadString858(),
                FlightPhase.Landing or FlightPhase.TaxiIn => StringTable.LoadString1289(),
                _ => StringTable.LoadString874()
            };
            Checklists.ResetFromItem(id, state, StringTable.LoadString1519());
        }

        /// <summary>
        /// Parses uplink text against the shared _seenUplinks set, the same one the uplink topic
        /// handler uses. Any exception is ignored.
        /// </summary>
        public void PlanToAirport(string text, TimeSpan at)
        {
            try
            {
                UplinkParser.ParseUplinkMessages(text, at, null, _seenUplinks);
            }
            catch (Exception)
            {
            }
        }

        public void StartTerminating(AircraftState state)
        {
            if (TerminatingAvailable)
            {
                Checklists.StartChecklist(StringTable.LoadString1299(), state, true);
            }
        }

        /// <summary>
        /// Queues a turnaround note only when a turnaround is available and no note is queued.
        /// UpdateGroundState applies it once engines are stopped.
        /// </summary>
        public void ResetTurnaroundNote()
        {
            if (TurnaroundAvailable && _turnaroundNote == null)
            {
                _turnaroundNote = StringTable.LoadString1521();
            }
        }

        /// <summary>
        /// Returns false only on the ground, with origin coordinates and position keys present,
        /// when the distance exceeds PlanMatchRadiusNm. Every other case keeps the plan.
        /// </summary>
        public static bool PlanMatchesPosition(FlightPlan? plan, AircraftState point)
        {
            if (plan is { OriginLat: { } dl, OriginLon: { } dn } && point.OnGround
                && point.Has(StringTable.LoadString1522()) && point.Has(StringTable.LoadString1523()))
            {
                return NavMath.DistanceNm(point[StringTable.LoadString1522()], point[StringTable.LoadString1523()], dl, dn) <= PlanMatchRadiusNm;
            }

            return true;
        }

        public bool PlanDropped { get; set; }

        /// <summary>
        /// Blocks taxi-back until the next airborne sample clears _taxiBackClosed in
        /// UpdateGroundState.
        /// </summary>
        public void MarkFlightClosed()
        {
            _taxiBackClosed = true;
            TaxiBackAvailable = false;
        }

        /// <summary>
        /// Resets the leg, removes the taxi and taxi-back checklists from the completed set, clears
        /// from the taxi checklist and starts taxi-back in TaxiOut.
        /// </summary>
        public void ReturnToTaxiOut(AircraftState state)
        {
            if (!TaxiBackAvailable)
            {
                return;
            }

            TaxiBackAvailable = false;
            ResetForNextLeg(state);
            Checklists.Context.Completed.Remove(StringTable.LoadString1101());
            Checklists.Context.Completed.Remove(StringTable.LoadString1308());
            Checklists.ClearFromChecklist(StringTable.LoadString81(), state, StringTable.LoadString1524());
            Checklists.StartChecklist(StringTable.LoadString1308(), state, true);
            Phase.OverridePhase(state, FlightPhase.TaxiOut, StringTable.LoadString1516());
            Journal.Add(new JournalEntry(state.TimeUtc, StringTable.LoadString436(), StringTable.LoadString1525(), StringTable.LoadString1526()));
        }

        /// <summary>
        /// Starts the immediate-return checklist only when the flag allows it.
        /// </summary>
        public void ImmediateReturn(AircraftState state)
        {
            if (!ImmediateReturnAvailable)
            {
                return;
            }

            Checklists.StartChecklist(StringTable.LoadString859(), state, true);
            Journal.Add(new JournalEntry(state.TimeUtc, StringTable.LoadString436(), StringTable.LoadString1527(), StringTable.LoadString124()));
        }

        private void ClearTakeoffData()
        {
            // Works on a clone and then assigns the same clone to Callouts and the checklist
            // context, so both hold one instance without the takeoff speeds.
            var perf = Callouts.Perf.Clone();
            perf.V1 = null;
            perf.Vr = null;
            perf.V2 = null;
            perf.Vfto = null;
            perf.TakeoffEpr = null;
            Callouts.Perf = perf;
            Checklists.Context.Perf = perf;
            _perfSourceCleared = _perfSource;
            Checklists.Context.TakeoffFlapIndex = null;
            Checklists.Context.TakeoffTrim = null;
            Checklists.Context.TakeoffDataArmed = false;
            Checklists.Context.TakeoffMismatches = Array.Empty<StatusReport.NamedValue>();
        }

        public double? ManualCruiseFt { get; set; }
        public double? PlannedCruiseNow => Phase.PlannedCruiseFt;

        /// <summary>
        /// Parses a typed cruise altitude after removing two table separators. A value with the
        /// prefix drops two characters and is read in hundreds, as is any number under 1000. For
        /// example, 350 gives 35000 and 12000 stays 12000. Results outside 1000 to 51000 give null,
        /// so 5 (500) and 800 (80000) are rejected.
        /// </summary>
        public static double? ParseCruiseAltitude(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            string value = text.Trim().ToUpperInvariant()
                .Replace(StringTable.LoadString77(), StringTable.LoadString124())
                .Replace(StringTable.LoadString307(), StringTable.LoadString124());
            bool flightLevel = value.StartsWith(StringTable.LoadString75());
            if (flightLevel)
            {
                value = value.Substring(2);
            }

            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            {
                return null;
            }

            double feet = flightLevel || number < 1000 ? number * 100 : number;
            // Written as negations, so a parsed NaN also fails the range check.
            if (!(feet >= 1000) || !(feet <= 51000))
            {
                return null;
            }

            return feet;
        }

        /// <summary>
        /// Clears the per-leg state kept here and in the checklist context, briefing, pauses, step
        /// advisor, ground monitor and approach callouts. It also increments Legs. Takeoff speeds
        /// are handled separately by ClearTakeoffData.
        /// </summary>
        private void ResetForNextLeg(AircraftState state)
        {
            ManualCruiseFt = null;
            var progress = Checklists.Context;
            progress.FirstFlightOfDay = false;
            progress.FirstFlightKnown = true;
            Situation.Reset();
            progress.LandedAt = null;
            _cabinNoticeShown = false;
            _engineStartWatch = false;
            _engineWatchSince = null;
            _lastNotice = null;
            // A plan whose origin is far from the aircraft is dropped, and PlanDropped tells the
            // host.
            if (progress.Plan != null && !PlanMatchesPosition(progress.Plan, state))
            {
                progress.Plan = null;
                PlanDropped = true;
                Journal.Add(new JournalEntry(state.TimeUtc, StringTable.LoadString436(), StringTable.LoadString1528(), StringTable.LoadString1529()));
            }

            // An active divert ends with the leg, so the next leg starts with the plan's
            // destination.
            if (DivertingTo != null)
            {
                EndDivert(state.TimeUtc);
            }

            var perf = Callouts.Perf.Clone();
            perf.Vref = null;
            perf.ArrVfto = null;
            Callouts.Perf = perf;
            progress.Perf = perf;
            progress.Briefed.Clear();

            var briefing = progress.Briefing;
            briefing.Approach = null;
            briefing.FmsApproach = null;
            briefing.ArrPerfRunway = null;
            briefing.RunwayOverride = null;
            briefing.Minimums = null;
            briefing.MissedApproachAltitude = null;
            _missedApproachManual = false;
            _minimumsManual = false;
            // The minimums mode and the raw minimums reading at the start of the leg. A mode of 0
            // or less, or a missing one, leaves _minimumsMode null.
            _minimumsModeAtStart = state.Has(StringTable.LoadString1432())
                ? (int)Math.Round(state[StringTable.LoadString1432()])
                : null;
            _minimumsMode = _minimumsModeAtStart > 0 ? _minimumsModeAtStart : null;
            _minimumsAtLegStart = state.Has(StringTable.LoadString1433())
                ? Math.Round(state[StringTable.LoadString1433()])
                : null;
            _baroMinimums = null;
            progress.DepPerfReady = false;
            briefing.Departure = null;
            briefing.TakeoffRunway = null;
            briefing.TakeoffFlaps = null;
            briefing.Sid = null;
            briefing.InitialAltitude = null;
            briefing.DepartureWeather = null;
            briefing.Destination = null;
            briefing.DestinationWeather = null;
            briefing.DestinationOatC = null;
            briefing.GlideslopeAngle = null;
            briefing.Autobrake = null;
            briefing.ArrPerfQnh = null;
            briefing.ArrPerfOatC = null;
            _arrivalPerfAirport = null;
            _divertBriefed = false;
            progress.MustLeaveRunway = false;
            progress.ApproachIsIls = null;
            progress.ApproachHasGlideslope = null;
            Pauses.ResetState();
            Steps.Reset(state.TimeUtc);
            Ground.Reset();
            Approach.Reset();
            // Marks all existing checklist events as seen, so the next APU offer scan ignores the
            // previous leg.
            _eventsSeen = Checklists.Events.Count;
            ApuForTakeoff = null;
            DepPerfApuOn = null;
            _apuMismatchSaid = false;
            progress.PushbackWanted = null;
            progress.PushbackSeen = false;
            EngineStartRequested = false;
            _engineTwoStarted = false;
            Ground.StartedByFo.Clear();
            _flapTarget = null;
            Legs++;
            _apuOfferDecided = false;
            ApuOfferOpen = false;
            _flightClosed = false;
            _calloutFlagArmed = false;
            _legLatch = false;
            _fmsFlagSecond = false;
            _fmsFlagThird = false;
            _fmsValue = null;
            _fmsApproachName = null;
            // Pending performance JSON is re-applied only when its source differs from the one
            // cleared with the takeoff data. Otherwise the FMS cruise altitude is also forgotten.
            if (!(_pendingPerfJson != null && _perfSource != _perfSourceCleared))
            {
                _fmsCruiseFt = null;
                return;
            }

            ApplyPerfData(StringTable.LoadString1530(), _pendingPerfJson);
        }

        /// <summary>
        /// Upper-cases and trims the airport, and ignores a blank one. It pauses step climbs,
        /// switches the destination and clears the approach briefing. Coordinates are kept for the
        /// pause monitor only when both are given.
        /// </summary>
        public void StartDivert(string airport, double? lat, double? lon, TimeSpan at)
        {
            airport = airport.Trim().ToUpperInvariant();
            if (airport.Length == 0)
            {
                return;
            }

            var progress = Checklists.Context;
            _stepModeBeforeDivert ??= Steps.Mode;
            Steps.Mode = StepMode.Off;
            DivertingTo = airport;
            progress.Briefing.Destination = airport;
            progress.Briefing.Approach = null;
            progress.Briefing.Minimums = null;
            progress.Briefing.MissedApproachAltitude = null;
            progress.Briefing.DestinationWeather = null;
            _missedApproachManual = false;
            _minimumsManual = false;
            progress.DestinationMetar = null;
            progress.Briefed.Remove(StringTable.LoadString199());
            Pauses.DivertTo = lat is { } latitude && lon is { } longitude
                ? (airport, latitude, longitude)
                : null;
            Pauses.DivertUnknown = !Pauses.DivertTo.HasValue;
            Pauses.ClearDivertState();
            // Arrival performance survives when it was already computed for this airport.
            ClearArrivalPerf(airport);
            _divertBriefed = true;
            Journal.Add(new JournalEntry(at, StringTable.LoadString436(), StringTable.LoadString1531() + airport,
                !lat.HasValue ? StringTable.LoadString1532() : StringTable.LoadString124()));
        }

        /// <summary>
        /// Ends a divert: restores the saved step mode and the plan's destination and clears the
        /// approach briefing again. It does nothing when no divert is active.
        /// </summary>
        public void EndDivert(TimeSpan at)
        {
            if (DivertingTo == null)
            {
                return;
            }

            var progress = Checklists.Context;
            Journal.Add(new JournalEntry(at, StringTable.LoadString436(),
                StringTable.LoadString1533() + DivertingTo + StringTable.LoadString1534(), StringTable.LoadString124()));
            DivertingTo = null;
            if (_stepModeBeforeDivert is { } mode)
            {
                Steps.Mode = mode;
            }
            _stepModeBeforeDivert = null;
            progress.Briefing.Destination = progress.Plan?.Destination;
            progress.Briefing.Approach = null;
            progress.Briefing.Minimums = null;
            progress.Briefing.MissedApproachAltitude = null;
            progress.Briefing.DestinationWeather = null;
            _missedApproachManual = false;
            _minimumsManual = false;
            progress.DestinationMetar = null;
            progress.Briefed.Remove(StringTable.LoadString199());
            Pauses.DivertTo = null;
            Pauses.DivertUnknown = false;
            Pauses.ClearDivertState();
            ClearArrivalPerf(progress.Plan?.Destination);
            _divertBriefed = false;
        }

        /// <summary>
        /// Keeps arrival data when it belongs to the named airport, compared case-insensitively. A
        /// null airport always clears. The performance clone is shared by Callouts and the context.
        /// </summary>
        private void ClearArrivalPerf(string? airport)
        {
            if (airport != null && string.Equals(_arrivalPerfAirport, airport, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var perf = Callouts.Perf.Clone();
            perf.Vref = null;
            perf.ArrVfto = null;
            Callouts.Perf = perf;
            Checklists.Context.Perf = perf;
            var briefing = Checklists.Context.Briefing;
            briefing.ArrPerfQnh = null;
            briefing.ArrPerfOatC = null;
            briefing.DestinationOatC = null;
            briefing.Autobrake = null;
        }

        /// <summary>
        /// Records the clearance with the radio gate and journal. It is passed to step climbs with
        /// the given state, or with the last sample when none is given.
        /// </summary>
        public void SayClearance(string clearance, TimeSpan at, AircraftState? s = null)
        {
            Radio.Record(clearance, at);
            Journal.Add(new JournalEntry(at, StringTable.LoadString1535(), clearance, StringTable.LoadString124()));
            LastClearance = clearance;
            var state = s ?? _last;
            if (state != null)
            {
                Steps.OnRadioReadback(clearance, state);
            }
        }

        public ChannelTracker Planned { get; } = new();

        public Dictionary<string, List<ApproachProcedure>> AirportApproaches { get; set; }
            = new Dictionary<string, List<ApproachProcedure>>(StringComparer.OrdinalIgnoreCase);

        public void UpdateApproachSelection()
        {
            // Planned.Active is an airport and index pair. An unknown airport or an index past the
            // list gives no procedure.
            ApproachProcedure? procedure = Planned.Active is { } active
                && AirportApproaches.TryGetValue(active.Item1, out var procedures)
                && active.Item2 < procedures.Count
                    ? procedures[active.Item2]
                    : null;
            string? name = procedure?.Name;
            var briefing = Checklists.Context.Briefing;
            // With an unchanged selection, only the missed approach altitude is filled, and only
            // if not set by hand and still empty.
            if (name == _fmsApproachName)
            {
                if (!_missedApproachManual && !briefing.MissedApproachAltitude.HasValue
                    && procedure?.MissedApproachFt is { } missed)
                {
                    briefing.MissedApproachAltitude = missed;
                }
                return;
            }

            if (name == null)
            {
                // Clearing the selection removes the FMS approach only when it still holds the
                // name set here, so a name from ParseApproachJson survives.
                if (briefing.FmsApproach == _fmsApproachName)
                {
                    briefing.FmsApproach = null;
                }
            }
            else
            {
                briefing.FmsApproach = name;
                // Types 4 and 5 count as ILS, and only type 4 has a glideslope, the same mapping
                // as in ParseApproachJson.
                Checklists.Context.ApproachIsIls = procedure!.Type is 4 or 5;
                Checklists.Context.ApproachHasGlideslope = procedure.Type == 4;
            }

            _fmsApproachName = name;
            RefreshApproach();
            if (!_missedApproachManual)
            {
                briefing.MissedApproachAltitude = procedure?.MissedApproachFt;
            }
        }

        /// <summary>
        /// Reads an active FMS approach object. It builds a name from the type prefix and the
        /// runway, stores a positive glideslope angle and sets the ILS flags. Inactive or
        /// non-object input is ignored, and JSON errors are swallowed.
        /// </summary>
        public void ParseApproachJson(string json)
        {
            try
            {
                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object
                    || !root.TryGetProperty(StringTable.LoadString1538(), out var active)
                    || active.ValueKind != JsonValueKind.True)
                {
                    return;
                }

                int type = root.TryGetProperty(StringTable.LoadString1413(), out var typeElement)
                    && typeElement.TryGetInt32(out var typeValue) ? typeValue : 0;
                string? runway = root.TryGetProperty(StringTable.LoadString1539(), out var runwayElement)
                    && runwayElement.ValueKind == JsonValueKind.Object
                    && runwayElement.TryGetProperty(StringTable.LoadString1540(), out var runwayId)
                        ? runwayId.GetString()
                        : null;
                string prefix = type switch
                {
                    4 => StringTable.LoadString125(),
                    5 => StringTable.LoadString126(),
                    7 => StringTable.LoadString127(),
                    10 => StringTable.LoadString128(),
                    1 => StringTable.LoadString130(),
                    2 or 8 => StringTable.LoadString197(),
                    3 or 9 => StringTable.LoadString141(),
                    _ => StringTable.LoadString124()
                };

                var briefing = Checklists.Context.Briefing;
                // No runway gives a null name. A type with no prefix uses only the runway form.
                string? name = runway == null
                    ? null
                    : prefix.Length > 0
                        ? prefix + StringTable.LoadString1542() + runway
                        : StringTable.LoadString1541() + runway;
                var current = _fmsApproachName;
                // The name is not replaced when the approach selected via UpdateApproachSelection
                // is already on this runway, so a more specific procedure name stays.
                if (current == null || runway == null || !(BriefingText.ExtractRunway(current) == runway))
                {
                    briefing.FmsApproach = name;
                }

                if (root.TryGetProperty(StringTable.LoadString1543(), out var path)
                    && path.ValueKind == JsonValueKind.Object
                    && path.TryGetProperty(StringTable.LoadString1544(), out var vertical)
                    && vertical.ValueKind == JsonValueKind.Object
                    && vertical.TryGetProperty(StringTable.LoadString1545(), out var angleElement)
                    && angleElement.TryGetDouble(out var angle) && angle > 0)
                {
                    briefing.GlideslopeAngle = angle;
                }

                Checklists.Context.ApproachIsIls = type is 4 or 5;
                Checklists.Context.ApproachHasGlideslope = type == 4;
                RefreshApproach();
            }
            catch (JsonException)
            {
            }
        }

        /// <summary>
        /// Gives a hint only on approach, with an ILS approach, the FMS as nav source, and the
        /// localizer received but not locked. Unknown flags count as false.
        /// </summary>
        public string? ApproachHint(AircraftState state, FlightPhase phase)
        {
            if (phase != FlightPhase.Approach
                || !Checklists.Context.ApproachIsIls.GetValueOrDefault()
                || !Checklists.Context.NavSourceIsFms.GetValueOrDefault()
                || !state.LocReceived || IsLocalizerLocked(state))
            {
                return null;
            }

            return StringTable.LoadString1546();
        }

        /// <summary>
        /// Locked when the first key reads above 0.5, when the mode key rounds to 6 with NaN read
        /// as 0, or when LateralMode is 6.
        /// </summary>
        public static bool IsLocalizerLocked(AircraftState state)
        {
            if (!(state[StringTable.LoadString768()] > 0.5))
            {
                double mode = state[StringTable.LoadString1547()];
                if ((int)Math.Round(!double.IsNaN(mode) ? mode : 0) != 6)
                {
                    return state.LateralMode == 6;
                }
            }

            return true;
        }

        /// <summary>
        /// Builds a saveable snapshot. Missing position reads 0, other missing values are null, and
        /// missing payload stations are -1. Log rows become four strings with seconds in the
        /// invariant culture.
        /// </summary>
        public FlightBriefing CaptureFlightSnapshot(AircraftState state, string title, DateTime savedUtc)
        {
            var snapshot = new FlightBriefing { SavedUtc = savedUtc, Title = title };
            snapshot.Lat = state.Has(StringTable.LoadString1522()) ? state[StringTable.LoadString1522()] : 0;
            snapshot.Lon = state.Has(StringTable.LoadString1523()) ? state[StringTable.LoadString1523()] : 0;
            snapshot.OnGround = state.OnGround;
            snapshot.BatteryOn = state.SwitchPosition(StringTable.LoadString1463()) == 2;
            snapshot.ZuluSeconds = state.Has(StringTable.LoadString589()) ? state[StringTable.LoadString589()] : null;
            snapshot.Phase = Phase.Phase.ToString();
            snapshot.HasFlown = Phase.HasFlown;
            snapshot.Outcome = Checklists.Outcome.ToDictionary(pair => pair.Key, pair => pair.Value.ToString());
            snapshot.Briefed = Checklists.Context.Briefed.ToList();
            snapshot.Minimums = Checklists.Context.Briefing.Minimums;
            snapshot.MissedApproachAltitude = Checklists.Context.Briefing.MissedApproachAltitude;
            snapshot.RunwayPick = Checklists.Context.Briefing.RunwayOverride;
            snapshot.PlanLoaded = Checklists.Context.Plan != null;
            snapshot.FirstFlightOfDay = Checklists.Context.FirstFlightOfDay;
            snapshot.FirstFlightKnown = Checklists.Context.FirstFlightKnown;
            snapshot.FireTestDone = Checklists.Context.FireTestDone;
            snapshot.Log = StatusBuilder.CollectEventLog(this)
                .Select(x => new[]
                {
                    x.Item1.TotalSeconds.ToString(StringTable.LoadString1393(), CultureInfo.InvariantCulture),
                    x.Item2,
                    x.Item3,
                    x.Item4 ?? StringTable.LoadString124()
                })
                .ToList();
            snapshot.AltTrueFt = state.Has(StringTable.LoadString1548()) ? Math.Round(state[StringTable.LoadString1548()]) : null;
            snapshot.IndicatedAltitudeFt = state.Has(StringTable.LoadString3()) ? Math.Round(state.Altitude) : null;
            snapshot.HdgTrue = state.Has(StringTable.LoadString1549()) ? Math.Round(state[StringTable.LoadString1549()], 1) : null;
            snapshot.MagneticHeading = state.Has(StringTable.LoadString855()) ? Math.Round(state[StringTable.LoadString855()], 1) : null;
            snapshot.IndicatedAirspeedKt = state.Has(StringTable.LoadString0()) ? Math.Round(state.Ias) : null;
            snapshot.TrueAirspeedKt = state.Has(StringTable.LoadString1550()) ? Math.Round(state[StringTable.LoadString1550()]) : null;
            snapshot.FuelLb = state.Has(StringTable.LoadString1551()) ? Math.Round(state[StringTable.LoadString1551()]) : null;
            snapshot.FuelLeftGal = state.Has(StringTable.LoadString965()) ? Math.Round(state[StringTable.LoadString965()], 1) : null;
            snapshot.FuelRightGal = state.Has(StringTable.LoadString966()) ? Math.Round(state[StringTable.LoadString966()], 1) : null;
            snapshot.SelectedAltitudeFt = state.Has(StringTable.LoadString11()) ? state[StringTable.LoadString11()] : null;
            snapshot.Payload = Enumerable.Range(1, PayloadStations)
                .Select(station =>
                {
                    string key = $"{StringTable.LoadString559()}{station}";
                    return state.Has(key) ? Math.Round(state[key], 1) : -1;
                })
                .ToList();
            snapshot.Clearance = LastClearance;
            snapshot.Destination = Checklists.Context.Briefing.Destination ?? Checklists.Context.Plan?.Destination;
            // SaveState is called once per field, and each call supplies one element of its tuple.
            snapshot.CabinSecureFor = Attendant.SaveState().Item1;
            snapshot.CabinDone = Attendant.SaveState().Item2;
            snapshot.CabinFlew = Attendant.SaveState().Item3;
            return snapshot;
        }

        public string? LastClearance { get; private set; }

        /// <summary>
        /// Returns false only when the phase name does not parse, before anything changes. Unknown
        /// checklist stages are dropped. Briefed ids are added to the existing set, not replacing
        /// it.
        /// </summary>
        public bool RestoreState(FlightBriefing saved, AircraftState state)
        {
            if (!Enum.TryParse<FlightPhase>(saved.Phase, out var phase))
            {
                return false;
            }

            Phase.OverridePhase(state, phase, saved.HasFlown);
            _phase = phase;
            var outcome = new Dictionary<string, ChecklistStage>();
            foreach (var (id, text) in saved.Outcome)
            {
                if (Enum.TryParse<ChecklistStage>(text, out var stage))
                {
                    outcome[id] = stage;
                }
            }
            Checklists.RestoreOutcomes(outcome, state);

            foreach (var id in saved.Briefed)
            {
                Checklists.Context.Briefed.Add(id);
            }

            Checklists.Context.FirstFlightOfDay = saved.FirstFlightOfDay;
            Checklists.Context.FirstFlightKnown = saved.FirstFlightKnown;
            Checklists.Context.FireTestDone = saved.FireTestDone;
            // These setters run their own side effects instead of assigning the fields directly.
            // The runway override is set only when one was saved.
            SetMinimums(saved.Minimums);
            SetMissedApproachAltitude(saved.MissedApproachAltitude);
            if (saved.RunwayPick != null)
            {
                SetRunwayOverride(saved.RunwayPick);
            }

            EarlierLog.Clear();
            foreach (var row in saved.Log ?? new List<string[]>())
            {
                // Log rows are kept only with exactly four fields and parseable seconds. Other
                // rows are skipped without error.
                if (row != null && row.Length == 4
                    && double.TryParse(row[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
                {
                    EarlierLog.Add((TimeSpan.FromSeconds(seconds), row[1], row[2], row[3]));
                }
            }

            Attendant.RestoreState(saved.CabinSecureFor, saved.CabinDone, saved.CabinFlew);
            if (saved.Clearance is { } clearance)
            {
                LastClearance = clearance;
            }

            // The destination goes to the alerts tracker only when the snapshot was taken in the
            // air.
            if (!saved.OnGround)
            {
                Alerts.FlightDestination = saved.Destination;
            }

            Journal.Add(new JournalEntry(state.TimeUtc, StringTable.LoadString436(), StringTable.LoadString1552(), StatusBuilder.PhaseLabel(phase)));
            return true;
        }

        /// <summary>
        /// Stores a blank runway as null and others trimmed and upper-cased, then rebuilds the
        /// approach.
        /// </summary>
        public void SetRunwayOverride(string runway)
        {
            Checklists.Context.Briefing.RunwayOverride = string.IsNullOrWhiteSpace(runway)
                ? null
                : runway.Trim().ToUpperInvariant();
            RefreshApproach();
        }

        /// <summary>
        /// Chooses the briefed approach: with an override, the FMS approach if it ends with that
        /// runway, else the runway form. Without one, the FMS approach, else the arrival
        /// performance runway. A real change drops the approach briefing.
        /// </summary>
        private void RefreshApproach()
        {
            var briefing = Checklists.Context.Briefing;
            string? previous = briefing.Approach;
            string? chosen = briefing.RunwayOverride;
            if (chosen != null)
            {
                string? fms = briefing.FmsApproach;
                briefing.Approach = fms != null && fms.EndsWith(StringTable.LoadString1541() + chosen, StringComparison.OrdinalIgnoreCase)
                    ? fms
                    : StringTable.LoadString1541() + chosen;
            }
            else
            {
                briefing.Approach = briefing.FmsApproach
                    ?? (briefing.ArrPerfRunway is { } arrivalRunway ? StringTable.LoadString1541() + arrivalRunway : null);
            }

            bool sameApproach = false;
            if (previous != null && briefing.Approach != null)
            {
                var (oldType, oldRunway) = SplitApproachName(previous);
                var (newType, newRunway) = SplitApproachName(briefing.Approach);
                // Approaches on the same runway count as the same when either type is empty, so
                // adding a type to a bare runway does not drop the briefing.
                sameApproach = oldRunway == newRunway
                    && (oldType.Length == 0 || newType.Length == 0 || oldType == newType);
            }

            // Minimums and missed altitude are cleared, and a notice is raised, only if the
            // approach briefing was actually recorded.
            if (previous != null && briefing.Approach != null && briefing.Approach != previous && !sameApproach
                && Checklists.Context.Briefed.Remove(StringTable.LoadString199()))
            {
                briefing.Minimums = null;
                briefing.MissedApproachAltitude = null;
                _missedApproachManual = false;
                _minimumsManual = false;
                Pauses.Notices.Add(StringTable.LoadString1553() + briefing.Approach + StringTable.LoadString1554());
            }
        }

        /// <summary>
        /// Malformed JSON on any topic is dropped here, so one bad message does not stop the
        /// caller.
        /// </summary>
        public void ReceiveFoJson(TimeSpan at, string topic, string json)
        {
            try
            {
                HandleFoJson(at, topic, json);
            }
            catch (JsonException)
            {
            }
        }

        /// <summary>
        /// Dispatches first-officer data by topic to the step advisor, performance, alerts,
        /// navigation source, approach, minimums, FMS flags, cruise altitude and uplinks.
        /// </summary>
        private void HandleFoJson(TimeSpan at, string topic, string json)
        {
            if (topic == StringTable.LoadString1555())
            {
                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    // A non-object track payload clears the track with zero speed.
                    Steps.UpdateFromTrack(at, null, null, 0);
                    return;
                }

                // Without any sample yet, ground speed is assumed to be 450.
                Steps.UpdateFromTrack(at, Number(root, StringTable.LoadString1574()), Number(root, StringTable.LoadString1575()),
                    _last?.GroundSpeed ?? 450);
                return;
            }

            if (topic == StringTable.LoadString1558())
            {
                var (optimum, maximum) = StatusBuilder.ParseAltitudeLimits(json);
                // A missing limit keeps the previous value instead of clearing it.
                Steps.OptimumFt = optimum ?? Steps.OptimumFt;
                Steps.MaximumFt = maximum ?? Steps.MaximumFt;
                return;
            }

            if (topic == StringTable.LoadString1530() || topic == StringTable.LoadString1559())
            {
                ApplyPerfData(topic, json);
                return;
            }

            if (topic == StringTable.LoadString1560())
            {
                Alerts.ObserveCas(json, false);
                Checklists.ObserveCasMessage(json, false);
                return;
            }

            if (topic == StringTable.LoadString1562())
            {
                Alerts.ObserveCas(json, true);
                Checklists.ObserveCasMessage(json, true);
                // Only the lines added by this scan are copied into the log, counted from before
                // the scan.
                int seen = Ground.Lines.Count;
                Ground.ScanSpeech(at, json, _last?.OnGround ?? false);
                Log.Lines.AddRange(Ground.Lines.Skip(seen));
                _copied[Ground.Lines] = Ground.Lines.Count;
                return;
            }

            if (topic == StringTable.LoadString1564() || topic == StringTable.LoadString1565())
            {
                var fms = NavSourceChecker.ParseFlag(json);
                if (fms.HasValue)
                {
                    Checklists.Context.NavSourceIsFms = fms.Value;
                }

                // Only the first navigation source payload is kept raw. Later ones update only the
                // flag.
                if (NavSourceRaw == null)
                {
                    NavSourceRaw = json;
                }
                return;
            }

            if (topic == StringTable.LoadString1568())
            {
                ParseApproachJson(json);
                return;
            }

            if (topic == StringTable.LoadString1570())
            {
                Planned.ApplyUpdate(json);
                UpdateApproachSelection();
                return;
            }

            if (topic == StringTable.LoadString1556())
            {
                Planned.MoveChannel(json);
                UpdateApproachSelection();
                return;
            }

            // Mode 1 briefs the known baro minimums, or else rounds the last sample's reading if
            // it lies strictly between 0 and 20000. Any other mode clears the minimums unless they
            // were set by hand.
            if (topic == StringTable.LoadString1571() || topic == StringTable.LoadString1566())
            {
                if (!int.TryParse(json.Trim('"'), out var mode))
                {
                    return;
                }

                _minimumsMode = mode;
                if (_minimumsMode == 1 && !_minimumsManual)
                {
                    if (_baroMinimums is { } known)
                    {
                        Checklists.Context.Briefing.Minimums = known;
                        return;
                    }

                    var last = _last;
                    if (last == null || !last.Has(StringTable.LoadString1433()))
                    {
                        return;
                    }

                    double value = Math.Round(last[StringTable.LoadString1433()]);
                    if (!(value > 0) || !(value < 20000))
                    {
                        return;
                    }

                    _baroMinimums = value;
                    Checklists.Context.Briefing.Minimums = value;
                    return;
                }

                if (_minimumsMode == 1 || _minimumsManual)
                {
                    return;
                }

                Checklists.Context.Briefing.Minimums = null;
                return;
            }

            // A value strictly between 0 and 20000 is rounded and stored, for example 250.4 gives
            // 250. Zero or less clears it. It is briefed only with mode unset or 1 and no manual
            // minimums. Values of 20000 or more, or NaN, are ignored.
            if (topic == StringTable.LoadString1572() || topic == StringTable.LoadString1569())
            {
                if (!double.TryParse(json.Trim('"'), NumberStyles.Float, CultureInfo.InvariantCulture, out var feet))
                {
                    return;
                }

                if (feet > 0 && feet < 20000)
                {
                    _baroMinimums = Math.Round(feet);
                    if (_minimumsMode is null or 1 && !_minimumsManual)
                    {
                        Checklists.Context.Briefing.Minimums = _baroMinimums;
                    }
                    return;
                }

                if (!(feet <= 0))
                {
                    return;
                }

                _baroMinimums = null;
                if (_minimumsMode is null or 1 && !_minimumsManual)
                {
                    Checklists.Context.Briefing.Minimums = null;
                }
                return;
            }

            if (topic == StringTable.LoadString1563())
            {
                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;
                // A non-object payload sets every flag false. Startup callouts are logged only
                // when the armed flag changes from false to true during Approach.
                bool armed = Flag(root, StringTable.LoadString1576());
                _fmsFlagSecond = Flag(root, StringTable.LoadString1577());
                _fmsFlagThird = Flag(root, StringTable.LoadString1578());
                _fmsFlagsKnown = root.ValueKind == JsonValueKind.Object;
                if (armed && !_calloutFlagArmed && _phase == FlightPhase.Approach)
                {
                    Log.Lines.AddRange(Callouts.GetStartupCallouts(at));
                }
                _calloutFlagArmed = armed;
                return;
            }

            if (topic == StringTable.LoadString1573())
            {
                // A value that cannot be parsed, or a negative one, stores null.
                _fmsValue = double.TryParse(json.Trim('"'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value >= 0
                    ? value
                    : null;
                return;
            }

            if (topic == StringTable.LoadString1561())
            {
                if (!double.TryParse(json.Trim('"'), NumberStyles.Float, CultureInfo.InvariantCulture, out var cruise) || !(cruise > 0))
                {
                    return;
                }

                // Values under 1000 are read in hundreds, for example 350 gives 35000. Zero,
                // negative and unparsable values keep the previous one.
                _fmsCruiseFt = cruise < 1000 ? cruise * 100 : cruise;
                return;
            }

            if (topic == StringTable.LoadString1557())
            {
                Steps.Facility = JsonSerializer.Deserialize<string>(json);
                return;
            }

            if (topic == StringTable.LoadString1567())
            {
                // Uplinks are ignored until a sample has been seen, since step climbs need the
                // last state.
                if (_last == null)
                {
                    return;
                }

                foreach (var message in UplinkParser.ParseUplinkMessages(json, at, null, _seenUplinks))
                {
                    if (!string.IsNullOrWhiteSpace(message.Text))
                    {
                        Journal.Add(new JournalEntry(message.TimeUtc, StringTable.LoadString1535(),
                            StringTable.LoadString1579() + message.Text.Trim(),
                            message.From.Length > 0 ? StringTable.LoadString1580() + message.From : StringTable.LoadString124()));
                    }
                    Steps.OnUplink(message, _last);
                }

                // Only step lines added since the last copy are appended, and then the counter is
                // moved up.
                Log.Lines.AddRange(Steps.Lines.Skip(_stepLinesSeen));
                _stepLinesSeen = Steps.Lines.Count;
            }

            // Returns null for a missing key or a non-number value. Flag accepts only a literal
            // true.
            static double? Number(JsonElement root, string key)
                => root.TryGetProperty(key, out var element) && element.ValueKind == JsonValueKind.Number
                    ? element.GetDouble()
                    : null;

            static bool Flag(JsonElement root, string key)
                => root.ValueKind == JsonValueKind.Object
                    && root.TryGetProperty(key, out var element)
                    && element.ValueKind == JsonValueKind.True;
        }

        /// <summary>
        /// Replays samples through a new session. Bus messages up to each sample's time are
        /// delivered before it. The closing checklist starts after 60 s of availability. Everything
        /// is collected into a log with lines sorted by time.
        /// </summary>
        public static ProcedureState SimulateFlight(IEnumerable<AircraftState> states, PerformanceSettings perf,
            double transitionFt = 18000, TimeSpan? holdsAfter = null, Action<CopilotSession>? setup = null,
            IReadOnlyList<LogReader.LogEntry>? bus = null)
        {
            var session = new CopilotSession(perf, transitionFt);
            // Replays accept holds after 30 s by default and assume the first officer's switches
            // move.
            session.Checklists.AcceptHoldsAfter = holdsAfter ?? TimeSpan.FromSeconds(30);
            session.Checklists.AssumeFoSwitchesMove = true;
            setup?.Invoke(session);

            int next = 0;
            TimeSpan? terminatingSince = null;
            foreach (var state in states)
            {
                // The bus cursor only moves forward, so bus entries are expected in time order,
                // and entries later than the last sample are never delivered.
                for (; bus != null && next < bus.Count && bus[next].TimeUtc <= state.TimeUtc; next++)
                {
                    session.ReceiveFoJson(bus[next].TimeUtc, bus[next].Topic, bus[next].Json);
                }

                session.Advance(state);
                if (!session.TerminatingAvailable)
                {
                    terminatingSince = null;
                }
                else
                {
                    terminatingSince ??= state.TimeUtc;
                    // Once 60 s have passed, the start is tried again on every later sample while
                    // closing stays available.
                    if (state.TimeUtc - terminatingSince.Value >= TimeSpan.FromSeconds(60))
                    {
                        session.StartTerminating(state);
                    }
                }
            }

            var log = session.Log;
            log.ApproachPrompts.AddRange(session.Approach.Prompts.OrderBy(prompt => prompt.TimeUtc));
            var lines = log.Lines.OrderBy(line => line.TimeUtc).ToList();
            log.Lines.Clear();
            log.Lines.AddRange(lines);
            log.ChecklistEvents.AddRange(session.Checklists.Events);
            foreach (var pair in session.Checklists.Outcome)
            {
                log.ChecklistOutcome[pair.Key] = pair.Value;
            }
            log.FoCommands.AddRange(session.FirstOfficer.Commands);
            log.FoFailures.AddRange(session.FirstOfficer.Failures);
            log.StepEvents.AddRange(session.Steps.Events);
            log.StepActions.AddRange(session.Steps.Actions);
            log.CabinScenes.AddRange(session.Attendant.Scenes);
            return log;
        }

        /// <summary>
        /// Splits at the last occurrence of the table separator. The type is the trimmed text
        /// before it, and the runway starts four characters past the separator's start. Without the
        /// separator, the whole name is the runway and the type is a fixed table string.
        /// </summary>
        internal static (string Type, string Runway) SplitApproachName(string name)
        {
            int index = name.LastIndexOf(StringTable.LoadString1541(), StringComparison.Ordinal);
            if (index >= 0)
            {
                return (name.Substring(0, index).Trim(), name.Substring(index + 4).Trim());
            }

            return (StringTable.LoadString124(), name);
        }
    }
}
