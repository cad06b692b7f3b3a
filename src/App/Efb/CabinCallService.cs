/*
 * Each tick, a caller passes in an aircraft snapshot and a flight phase, and this class decides
 * what the cabin crew does. It queues spoken lines in Lines, scene launches in Scenes and variable
 * writes in Writes, and it only ever appends to those lists. UpdateCrewCalls is the main driver:
 * it runs timers for taxi-out and descent to schedule the secure-cabin briefings, reacts to the
 * call button, the seat-belt sign and chimes, then runs music and washroom handling, and finally
 * clears markers through ResetForPhase. One-shot events are guarded by the _cabinEventsDone set
 * through MarkDone, and SaveState and RestoreState carry that set across sessions. UpdateForPhase
 * reads NotReadyFor, LateForLanding and the breach flag left by the previous UpdateCrewCalls call,
 * so the order of the two calls matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aircraft.CabinSound;
using App.Text;
using ZalmeVex.Core;

namespace App.Efb;

public sealed class CabinCallService
{
public const string GreetingPrompt = "Hey guys, what can I get for you?";

public const string GalleyStockLowNote = "Hey captain, we're running low on galley stock. Think we should have some brought to the aircraft?";

public const string CallAcknowledgement = "Passenger call, I've got it";

public const string ServiceOutNotice = "Service is out";

public const double ClimbAltitudeFeet = 10000.0;

public const double LowApproachAltitude = 5000.0;

public const double ShortDistanceLimit = 7.0;

public const double LongDistanceLimit = 21.0;

public const string BoardingStateVariable = "L:INI_BOARDING_STATE";

public const double CruiseAltitudeFloor = 10000.0;

public const int SeatCallLimit = 25;

public const int CallBatchSize = 5;

public const int ChimeSceneId = 4;

public static readonly TimeSpan TaxiHoldDuration = TimeSpan.FromSeconds(40.0);

public static readonly TimeSpan DescentHoldDuration = TimeSpan.FromSeconds(60.0);

public static readonly TimeSpan AirborneHoldDuration = TimeSpan.FromSeconds(60.0);

public static readonly TimeSpan CruiseCallInterval = TimeSpan.FromHours(1.0);

public static readonly TimeSpan ArrivalWindow = TimeSpan.FromMinutes(30.0);

public static readonly TimeSpan SupportRepeatInterval = TimeSpan.FromMinutes(2.0);

public static readonly int[] CabinSceneIds = new int[3] { 2, 3, 4 };

public static readonly TimeSpan LongAnnounceInterval = TimeSpan.FromMinutes(10.0);

public static readonly TimeSpan SeatCallGap = TimeSpan.FromMinutes(15.0);

public static readonly TimeSpan AddonMinDuration = TimeSpan.FromSeconds(30.0);

public static readonly TimeSpan ParkedAnnounceDelay = TimeSpan.FromSeconds(30.0);

public static readonly TimeSpan SeatCallMinDelay = TimeSpan.FromSeconds(60.0);

public static readonly TimeSpan SeatCallMaxDelay = TimeSpan.FromSeconds(150.0);

public static readonly TimeSpan AddonTimeout = TimeSpan.FromMinutes(3.0);

public static readonly TimeSpan ShortDelay = TimeSpan.FromSeconds(2.5);

public static readonly TimeSpan ReadyMargin = TimeSpan.FromSeconds(30.0);

public static readonly TimeSpan SeatCallMinWait = TimeSpan.FromMinutes(8.0);

public static readonly TimeSpan SeatCallMaxWait = TimeSpan.FromMinutes(25.0);

public static readonly TimeSpan NextSeatCallMinWait = TimeSpan.FromMinutes(12.0);

public static readonly TimeSpan NextSeatCallMaxWait = TimeSpan.FromMinutes(35.0);

/// <summary>
/// Uses ordinal comparison, so lookups are exact and case-sensitive.
/// </summary>
public static readonly HashSet<string> OneTimeCues = new HashSet<string>(StringComparer.Ordinal) { StringTable.WashroomCue() };

public static readonly TimeSpan CueRepeatWindow = TimeSpan.FromSeconds(15.0);

/// <summary>
/// Built once when the type is initialised: the four fixed texts come first, followed by every
/// value in CabinSimulator.keyAliases.
/// </summary>
public static readonly string[] AllCueNames = new string[4]
{
	StringTable.TakeoffSecureText(),
	StringTable.LandingSecureText(),
	StringTable.ChimeText(),
	StringTable.ReportNoticeText()
}.Concat(CabinSimulator.keyAliases.Values).ToArray();

/// <summary>
/// Holds the time the last washroom line was queued. It is compared against SupportRepeatInterval
/// to hold back repeats.
/// </summary>
private TimeSpan? _nextWashroomReportDue;

/// <summary>
/// Holds the time of the last sign-off or washroom line. Both kinds of line check it against
/// LongAnnounceInterval, so either one blocks the other for ten minutes.
/// </summary>
private TimeSpan? _nextSteadyTimeReport;

/// <summary>
/// Marks the start of the current taxi-out stretch and is reset to null whenever the phase is not
/// TaxiOut.
/// </summary>
private TimeSpan? _flightSafetyBoardingFor;

/// <summary>
/// Marks when the call button became continuously pressed, and is cleared on release.
/// </summary>
private TimeSpan? _callPressedSince;

/// <summary>
/// Holds the time the climb scene started, or the first cruise tick after it. It is the base for
/// the one-hour cruise scene.
/// </summary>
private TimeSpan? _lastProgrammedFlightSafetyBoardingCueAtUtc;

/// <summary>
/// Marks the first tick on which the descent/approach condition held, and is reset to null whenever
/// that condition fails.
/// </summary>
private TimeSpan? _closeFlightSafetyBoardingFor;

/// <summary>
/// Marks when the seat-belt sign first came on during the current airborne stretch.
/// </summary>
private TimeSpan? _steadyBeltsSince;

/// <summary>
/// Holds the previous snapshot, which lets UpdateCrewCalls detect changes in the call button, chime
/// and washroom variables.
/// </summary>
private AircraftState? _lastSnapshot;

/// <summary>
/// Set once the flight reaches cruise or a later airborne phase. It gates the parked scene and
/// arrival chatter, and ResetForPhase clears it at Preflight or TaxiOut.
/// </summary>
private bool _happyToFly;

private TimeSpan? _usArrivalParkedSinceUtc;

private bool _takeoffReminderGiven;

private bool _lateLandingReminderGiven;

/// <summary>
/// Set after 40 s of taxi-out. UpdateForPhase needs it before it gives the takeoff reminder.
/// </summary>
private bool _notReadyBreach;

private FlightPhase? _lastPhase;

/// <summary>
/// Caps briefing due times while the cabin is not ready. SetReadyTime sets it and UpdateCrewCalls
/// clears it.
/// </summary>
private TimeSpan? _boardingBurstSafeBefore;

/// <summary>
/// Any chime edge within 10 s of this time is ignored.
/// </summary>
private TimeSpan? _lastBoardingPlaybackStartedUtc;

/// <summary>
/// Armed by a fresh call-button press in cruise. It is dropped on release or when the phase leaves
/// Cruise.
/// </summary>
private bool _carpetWarningFromCruise;

/// <summary>
/// Set while the boarding variable reads low and consumed when the boarding scene starts, so each
/// boarding scene needs a low-to-high transition.
/// </summary>
private bool _boardingArmed;

private bool _pilotCallPlaying;

private TimeSpan _lastPilotCallStartedAtUtc;

private TimeSpan? _nextSeatCallDue;

private readonly List<LaunchRecord> _scenes = new List<LaunchRecord>();

private readonly List<CalloutMessage> _lines = new List<CalloutMessage>();

private readonly HashSet<string> _cabinEventsDone = new HashSet<string>();

/// <summary>
/// Stores the random extra delay for each slot. It is drawn once and reused until the slot is
/// removed or ResetForPhase clears it.
/// </summary>
private readonly Dictionary<string, TimeSpan> _plannedOffsets = new Dictionary<string, TimeSpan>();

private readonly List<WriteRecord> _writes = new List<WriteRecord>();

/// <summary>
/// Maps each lit seat light id to the time after which UpdateWashrooms may write it back to 0.
/// </summary>
private readonly Dictionary<int, TimeSpan> _washroomFreeAt = new Dictionary<int, TimeSpan>();

/// <summary>
/// Records, per light id, the last reset write and how many have been sent. The count is capped at
/// four.
/// </summary>
private readonly Dictionary<int, (TimeSpan at, int count)> _washroomAnnounceCount = new Dictionary<int, (TimeSpan at, int count)>();

public bool Enabled { get; set; } = true;


public string Reports { get; set; } = StringTable.ReportsDefault();


public bool RunsScenes { get; set; } = true;


public bool CabinAddonRunning { get; set; }

/// <summary>
/// Scenes that are not persistent run only when scenes are on and no cabin add-on is running.
/// </summary>
private bool RunsCabin => RunsScenes && !CabinAddonRunning;

/// <summary>
/// Read together with AddonModeFor by IsClearToAnnounce while the add-on runs.
/// </summary>
public int AddonCabinMode { get; set; }

public TimeSpan AddonModeFor { get; set; }

/// <summary>
/// Either flag, NobodyAboard or Away, forces a zero chance of random briefing delays in
/// PlannedOffset.
/// </summary>
public bool NobodyAboard { get; set; }

public bool Away { get; set; }

public bool SeriousEvents { get; set; } = true;


public List<LaunchRecord> Scenes => _scenes;

public List<CalloutMessage> Lines => _lines;


/// <summary>
/// The 0.5 threshold treats the variable as a boolean.
/// </summary>
public static bool IsCallButtonPressed(AircraftState snapshot)
{
	return snapshot[StringTable.CallButtonLvar()] > 0.5;
}

public static bool IsSignOn(AircraftState snapshot)
{
	return snapshot[StringTable.LoadString355()] > 0.5;
}

/// <summary>
/// Returns null when the variable is absent. The cast truncates, so 2.9 reads as 2.
/// </summary>
private static int? ReadCabinMode(AircraftState snapshot)
{
	if (!snapshot.HasVar(StringTable.LoadString366()))
	{
		return null;
	}
	return (int)snapshot[StringTable.LoadString366()];
}

public string? SecureFor { get; private set; }

/// <summary>
/// The done set is returned as a new list. Planned offsets and timers are not part of the saved
/// tuple.
/// </summary>
public (string? SecureFor, List<string> CabinEvents, bool PerformedWelcome) SaveState()
{
	return (SecureFor, _cabinEventsDone.ToList(), _happyToFly);
}

/// <summary>
/// Replaces rather than merges the done set. A null sequence is treated as empty.
/// </summary>
public void RestoreState(string? secureFor, IEnumerable<string> done, bool performedWelcome)
{
	SecureFor = secureFor;
	_happyToFly = performedWelcome;
	_cabinEventsDone.Clear();
	foreach (string evt in done ?? Array.Empty<string>())
	{
		_cabinEventsDone.Add(evt);
	}
}

public string? NotReadyFor { get; private set; }

public bool LateForLanding { get; private set; }

/// <summary>
/// Returns at most one first-officer reminder per call. The takeoff reminder fires only on the
/// first TakeoffRoll tick, when SecureFor is not the LoadString374 value and the breach flag is
/// set. The late-landing reminder is only checked when the takeoff case does not apply.
/// </summary>
public CalloutMessage? UpdateForPhase(AircraftState snapshot, FlightPhase phase)
{
	CalloutMessage FirstOfficerReminder()
	{
		// Rand(0, 1) % 2 picks index 0 or 1, and the modulo keeps the index in range even if Rand
		// is replaced.
		return new CalloutMessage(snapshot.TimeUtc, Speaker.FirstOfficer, StringTable.TakeoffReminderCue(), CrewPhrases.TakeoffReminders[Rand(0, 1) % 2]);
	}

	// Even when disabled, the flags are reset by phase so that enabling again does not release
	// stale reminders.
	if (!Enabled)
	{
		if (phase == FlightPhase.Preflight || phase == FlightPhase.TaxiIn || phase == FlightPhase.Parked)
		{
			_takeoffReminderGiven = false;
			_lateLandingReminderGiven = false;
			_notReadyBreach = false;
		}
		if (phase == FlightPhase.Cruise)
		{
			_lateLandingReminderGiven = false;
		}
		_lastPhase = phase;
		return null;
	}
	CalloutMessage? entry = null;
	if (phase == FlightPhase.TakeoffRoll && _lastPhase != FlightPhase.TakeoffRoll && SecureFor != StringTable.LoadString374() && _notReadyBreach && !_takeoffReminderGiven)
	{
		_takeoffReminderGiven = true;
		entry = FirstOfficerReminder();
	}
	else if (LateForLanding && !_lateLandingReminderGiven)
	{
		_lateLandingReminderGiven = true;
		entry = FirstOfficerReminder();
	}
	// The resets run after the entry is chosen, so a reminder picked on this tick is still
	// returned.
	if (phase == FlightPhase.Preflight || phase == FlightPhase.TaxiIn || phase == FlightPhase.Parked)
	{
		_takeoffReminderGiven = false;
		_lateLandingReminderGiven = false;
		_notReadyBreach = false;
	}
	// Reaching cruise again re-arms the late-landing reminder for the next descent.
	if (phase == FlightPhase.Cruise)
	{
		_lateLandingReminderGiven = false;
	}
	_lastPhase = phase;
	return entry;
}

public string Events { get; set; } = StringTable.NoneValue();

/// <summary>
/// Null counts as 0. For example, BuildModeVector(3) gives {0, 1, 0, 3}.
/// </summary>
public static int[] BuildModeVector(int? bodyCount)
{
	return new int[4] { 0, 1, 0, bodyCount ?? 0 };
}

/// <summary>
/// While an announcement is pending (NotReadyFor set), due times are capped 30 s after playback
/// starts.
/// </summary>
public void SetReadyTime(TimeSpan playbackStartedUtc)
{
	_lastBoardingPlaybackStartedUtc = playbackStartedUtc;
	if (NotReadyFor != null)
	{
		_boardingBurstSafeBefore = playbackStartedUtc + ReadyMargin;
	}
}

/// <summary>
/// Returns the earlier of dueAt and the cap. For example, dueAt 10:02:10 with a cap of 10:01:30
/// gives 10:01:30.
/// </summary>
private TimeSpan ClampToReady(TimeSpan dueAt)
{
	if (_boardingBurstSafeBefore.HasValue && _boardingBurstSafeBefore.Value < dueAt)
	{
		return _boardingBurstSafeBefore.Value;
	}
	return dueAt;
}

/// <summary>
/// The chance is 10% for occasional events and 30% for frequent ones, and 0 otherwise or when
/// nobody is aboard or away. A hit draws 60 to 150 s, both inclusive under the default Rand. For
/// example, frequent events with a roll of 25 (which is ≤ 30) add Rand(60, 150) seconds. The result
/// is cached, so every tick sees the same due time.
/// </summary>
private TimeSpan PlannedOffset(string slot)
{
	if (_plannedOffsets.TryGetValue(slot, out var value))
	{
		return value;
	}
	int chance = ((!NobodyAboard && !Away) ? ((Events == StringTable.EventsOccasional()) ? 10 : ((Events == StringTable.EventsFrequent()) ? 30 : 0)) : 0);
	value = ((chance > 0 && Rand(1, 100) <= chance) ? TimeSpan.FromSeconds(Rand((int)SeatCallMinDelay.TotalSeconds, (int)SeatCallMaxDelay.TotalSeconds)) : TimeSpan.Zero);
	_plannedOffsets[slot] = value;
	return value;
}

public static bool HasAnyCabinScene(AircraftState snapshot)
{
	return CabinSceneIds.Any((int id) => snapshot[StringTable.SeatPrefix() + id + StringTable.GetString3744()] > 0.5);
}

/// <summary>
/// A lit seat-belt sign always blocks the announcement. Without the add-on, or once three minutes
/// have passed since the due time, it is allowed. Otherwise it waits until no seat variable is
/// active and the add-on mode is 0, or is 2 and has been held for at least 30 s.
/// </summary>
private bool IsClearToAnnounce(AircraftState snapshot, TimeSpan since)
{
	if (IsSignOn(snapshot))
	{
		return false;
	}
	if (!CabinAddonRunning || snapshot.TimeUtc - since >= AddonTimeout)
	{
		return true;
	}
	if (HasAnyCabinScene(snapshot))
	{
		return false;
	}
	return AddonCabinMode == 0 || (AddonCabinMode == 2 && AddonModeFor >= AddonMinDuration);
}

public void UpdateCrewCalls(AircraftState snapshot, FlightPhase phase, FlightProgress? checklists = null)
{
	// The previous snapshot is captured before it is overwritten, because every edge test below
	// compares against it.
	AircraftState? previous = _lastSnapshot;
	_lastSnapshot = snapshot;
	if (!Enabled)
	{
		// An outstanding announcement also clears its briefing markers and offsets, so the
		// briefings can fire again after the service is enabled.
		if (SecureFor != null)
		{
			_cabinEventsDone.Remove(StringTable.TakeoffBriefingSlot());
			_cabinEventsDone.Remove(StringTable.LandingBriefingSlot());
			_plannedOffsets.Remove(StringTable.TakeoffOffsetSlot());
			_plannedOffsets.Remove(StringTable.LandingOffsetSlot());
		}
		SecureFor = null;
		NotReadyFor = null;
		LateForLanding = false;
		_notReadyBreach = false;
		_usArrivalParkedSinceUtc = null;
		_steadyBeltsSince = null;
		_boardingBurstSafeBefore = null;
		_closeFlightSafetyBoardingFor = null;
		_flightSafetyBoardingFor = null;
		_carpetWarningFromCruise = false;
		ResetForPhase(phase);
		return;
	}
	if (SecureFor != null)
	{
		// For the LoadString374 value, reaching cruise or climbing through 10000 ft means the
		// cabin is secured; for the landing value, reaching TaxiIn does.
		bool secured = (SecureFor == StringTable.LoadString374() && (phase == FlightPhase.Cruise || (phase == FlightPhase.Climb && snapshot.Altitude >= 10000.0))) || (SecureFor == StringTable.SecureForLanding() && phase == FlightPhase.TaxiIn);
		bool active = snapshot[StringTable.ActivityLvar()] > 50.0 || phase == FlightPhase.Preflight || phase == FlightPhase.Parked;
		// A stale request is dropped and its markers cleared, which lets the same briefing be
		// scheduled again. Activity above 50, Preflight, Parked, or a phase that does not fit the
		// request all make it stale.
		bool stale = active || (SecureFor == StringTable.LoadString374() && phase == FlightPhase.TaxiIn) || (SecureFor == StringTable.SecureForLanding() && (phase == FlightPhase.TaxiOut || phase == FlightPhase.Cruise));
		if (stale)
		{
			if (SecureFor == StringTable.LoadString374())
			{
				_cabinEventsDone.Remove(StringTable.TakeoffBriefingSlot());
				_cabinEventsDone.Remove(StringTable.TaxiOutSceneSlot());
				_plannedOffsets.Remove(StringTable.TakeoffOffsetSlot());
				_flightSafetyBoardingFor = null;
			}
			else
			{
				_cabinEventsDone.Remove(StringTable.LandingBriefingSlot());
				_cabinEventsDone.Remove(StringTable.ApproachSceneSlot());
				_plannedOffsets.Remove(StringTable.LandingOffsetSlot());
				_closeFlightSafetyBoardingFor = null;
			}
		}
		if (secured || stale)
		{
			SecureFor = null;
		}
	}
	if (snapshot.HasVar(StringTable.BoardingLvar()) && snapshot[StringTable.BoardingLvar()] < 0.5)
	{
		_boardingArmed = true;
	}
	// Boarding scene mode 1 starts once, on the ground in Preflight with cabin state 2, after the
	// boarding variable rises while armed.
	if (phase == FlightPhase.Preflight && snapshot.OnGround && snapshot.GetInt(StringTable.CabinStateLvar()) == 2 && _boardingArmed && snapshot.HasVar(StringTable.BoardingLvar()) && snapshot[StringTable.BoardingLvar()] > 0.5 && MarkDone(StringTable.BoardingSceneSlot()))
	{
		_boardingArmed = false;
		StartScene(snapshot, 1, persist: false);
	}
	if (phase == FlightPhase.TaxiOut)
	{
		// Due time = taxi start + 40 s + planned offset, clamped. For example, taxi at 10:00:00
		// with a 90 s offset is due at 10:02:10.
		_flightSafetyBoardingFor = _flightSafetyBoardingFor ?? snapshot.TimeUtc;
		if (MarkDone(StringTable.TaxiOutSceneSlot()))
		{
			StartScene(snapshot, 4, persist: false);
		}
		if (snapshot.TimeUtc - _flightSafetyBoardingFor >= TaxiHoldDuration)
		{
			_notReadyBreach = true;
		}
		TimeSpan dueAt = ClampToReady(_flightSafetyBoardingFor.Value + TaxiHoldDuration + PlannedOffset(StringTable.TakeoffOffsetSlot()));
		// Activity above 50 holds the takeoff briefing back. MarkDone comes last, so the slot is
		// only consumed when the line actually fires.
		if (snapshot.TimeUtc >= dueAt && IsClearToAnnounce(snapshot, dueAt) && !(snapshot[StringTable.ActivityLvar()] > 50.0) && MarkDone(StringTable.TakeoffBriefingSlot()))
		{
			SecureFor = StringTable.LoadString374();
			QueueLine(snapshot, Speaker.FlightAttendant, StringTable.TakeoffSecureCue(), StringTable.TakeoffSecureText());
		}
	}
	else
	{
		_flightSafetyBoardingFor = null;
	}
	// Covers the case where the climb scene is already marked, for instance after RestoreState,
	// but its timer is null: the cruise scene timer starts now.
	if (!_lastProgrammedFlightSafetyBoardingCueAtUtc.HasValue && phase == FlightPhase.Cruise && _cabinEventsDone.Contains(StringTable.ClimbSceneSlot()))
	{
		_lastProgrammedFlightSafetyBoardingCueAtUtc = snapshot.TimeUtc;
	}
	if ((phase == FlightPhase.Climb || phase == FlightPhase.Cruise) && !snapshot.OnGround && snapshot.Altitude >= 10000.0 && !IsCallButtonPressed(snapshot) && MarkDone(StringTable.ClimbSceneSlot()))
	{
		StartScene(snapshot, 2, persist: false);
		_lastProgrammedFlightSafetyBoardingCueAtUtc = snapshot.TimeUtc;
	}
	// Cruise scene 3 runs once, at least an hour after the climb scene. It needs cabin mode 2, the
	// belt sign off, and at least 30 minutes left before descent.
	if (phase == FlightPhase.Cruise && _lastProgrammedFlightSafetyBoardingCueAtUtc.HasValue && snapshot.TimeUtc - _lastProgrammedFlightSafetyBoardingCueAtUtc.Value >= CruiseCallInterval && !IsCallButtonPressed(snapshot) && !IsSignOn(snapshot) && ReadCabinMode(snapshot) == 2 && TimeToDescent(snapshot) >= ArrivalWindow && MarkDone(StringTable.CruiseSceneSlot()))
	{
		StartScene(snapshot, 3, persist: false);
	}
	bool callPressed = IsCallButtonPressed(snapshot);
	if (callPressed)
	{
		_callPressedSince = _callPressedSince ?? snapshot.TimeUtc;
	}
	else
	{
		_callPressedSince = null;
	}
	bool newlyPressed = callPressed && previous != null && !IsCallButtonPressed(previous);
	if (phase == FlightPhase.Cruise && newlyPressed)
	{
		_carpetWarningFromCruise = true;
	}
	if (!callPressed || phase != FlightPhase.Cruise)
	{
		_carpetWarningFromCruise = false;
	}
	// Fires once the button has been held for 60 s since the fresh press in cruise, then disarms.
	if (_carpetWarningFromCruise && snapshot.TimeUtc - _callPressedSince >= AirborneHoldDuration)
	{
		_carpetWarningFromCruise = false;
		QueueLine(snapshot, Speaker.FlightAttendant, StringTable.CallPressedCue(), StringTable.CallPressedText());
	}
	// A destination elevation above -1000 counts as known. For example, 12000 ft with a 2500 ft
	// field gives 9500, which is under 10000 and starts the landing logic.
	double heightAboveField = ((snapshot.DestinationElevation > -1000.0) ? (snapshot.Altitude - snapshot.DestinationElevation) : snapshot.Altitude);
	if ((phase == FlightPhase.Descent || phase == FlightPhase.Approach) && !snapshot.OnGround && (callPressed || heightAboveField < 10000.0))
	{
		if (MarkDone(StringTable.ApproachSceneSlot()))
		{
			StartScene(snapshot, 4, persist: false);
		}
		_closeFlightSafetyBoardingFor = _closeFlightSafetyBoardingFor ?? snapshot.TimeUtc;
		// Due time = first qualifying tick + 60 s + landing offset, clamped by ClampToReady.
		TimeSpan dueAt = ClampToReady(_closeFlightSafetyBoardingFor.Value + DescentHoldDuration + PlannedOffset(StringTable.LandingOffsetSlot()));
		if (snapshot.TimeUtc >= dueAt && IsClearToAnnounce(snapshot, dueAt) && MarkDone(StringTable.LandingBriefingSlot()))
		{
			SecureFor = StringTable.SecureForLanding();
			QueueLine(snapshot, Speaker.FlightAttendant, StringTable.LandingSecureCue(), StringTable.LandingSecureText());
		}
	}
	else
	{
		_closeFlightSafetyBoardingFor = null;
	}
	// Yields the LoadString374 value during TaxiOut until the takeoff briefing is done. Otherwise
	// it yields the landing value while the descent timer runs without the landing briefing, and
	// null in every other case.
	NotReadyFor = ((phase != FlightPhase.TaxiOut || _cabinEventsDone.Contains(StringTable.TakeoffBriefingSlot())) ? ((_closeFlightSafetyBoardingFor.HasValue && !_cabinEventsDone.Contains(StringTable.LandingBriefingSlot())) ? StringTable.SecureForLanding() : null) : StringTable.LoadString374());
	if (NotReadyFor == null)
	{
		_boardingBurstSafeBefore = null;
	}
	// For example, the descent timer starts at 11:00:00 and at 11:01:05 the aircraft is 4000 ft
	// above the field with no briefing: this is late (65 s ≥ 60 s and 4000 < 5000).
	LateForLanding = NotReadyFor == StringTable.SecureForLanding() && heightAboveField < 5000.0 && _closeFlightSafetyBoardingFor.HasValue && snapshot.TimeUtc - _closeFlightSafetyBoardingFor.Value >= DescentHoldDuration;
	if (IsSignOn(snapshot))
	{
		_steadyBeltsSince = _steadyBeltsSince ?? snapshot.TimeUtc;
	}
	if (phase == FlightPhase.Descent || phase == FlightPhase.Approach || phase == FlightPhase.Landing || snapshot.OnGround)
	{
		_steadyBeltsSince = null;
	}
	// The 15 minutes are counted from when the sign first came on, not from when it went off. For
	// example, sign on at 11:00 and off at 11:10 gives the line at 11:15 if the sign is still off.
	if (_steadyBeltsSince.HasValue && phase == FlightPhase.Cruise && !IsSignOn(snapshot) && snapshot.TimeUtc - _steadyBeltsSince.Value >= SeatCallGap)
	{
		_steadyBeltsSince = null;
		if (!_nextSteadyTimeReport.HasValue || snapshot.TimeUtc - _nextSteadyTimeReport.Value >= LongAnnounceInterval)
		{
			_nextSteadyTimeReport = snapshot.TimeUtc;
			QueueLine(snapshot, Speaker.FlightAttendant, StringTable.SignOffCue(), StringTable.SignOffText());
		}
	}
	UpdateMusic(snapshot, phase);
	UpdateWashrooms(snapshot, phase);
	// Watches the seat variables plus the extra washroom variable. A line fires in the air when
	// any of them moves to about 2 from a value, present in the previous snapshot, that was not
	// near 2.
	IEnumerable<string> source = CabinSceneIds.Select((int id) => StringTable.SeatPrefix() + id + StringTable.GetString3744()).Append(StringTable.ExtraWashroomLvar());
	if (previous != null && !snapshot.OnGround && source.Any((string lvar) => IsValueNearTwo(snapshot, lvar) && previous.HasVar(lvar) && !IsValueNearTwo(previous, lvar)))
	{
		bool washroomDue = !_nextWashroomReportDue.HasValue || snapshot.TimeUtc - _nextWashroomReportDue.Value >= SupportRepeatInterval;
		bool reportDue = !_nextSteadyTimeReport.HasValue || snapshot.TimeUtc - _nextSteadyTimeReport.Value >= LongAnnounceInterval;
		if (washroomDue && reportDue)
		{
			_nextWashroomReportDue = snapshot.TimeUtc;
			_nextSteadyTimeReport = snapshot.TimeUtc;
			QueueLine(snapshot, Speaker.FlightAttendant, StringTable.WashroomCue(), StringTable.WashroomText());
		}
	}
	// Chime presses within 10 s of the start of boarding playback are ignored.
	bool justPlayed = _lastBoardingPlaybackStartedUtc.HasValue && snapshot.TimeUtc - _lastBoardingPlaybackStartedUtc.Value < TimeSpan.FromSeconds(10.0);
	if (!justPlayed && previous != null && snapshot[StringTable.ChimeLvar()] > 0.5 && !(previous[StringTable.ChimeLvar()] > 0.5))
	{
		// When a secure-cabin announcement is still pending, a random not-ready reply replaces the
		// normal chime line.
		_lines.Add((NotReadyFor != null) ? new CalloutMessage(snapshot.TimeUtc, Speaker.FlightAttendant, StringTable.NotReadyChimeCue(), CrewPhrases.NotReadyChimeReplies[Rand(0, 1) % 2]) : new CalloutMessage(snapshot.TimeUtc, Speaker.FlightAttendant, StringTable.ChimeCue(), StringTable.ChimeText()));
	}
	if (checklists != null && checklists.Completed.ContainsKey(StringTable.ChecklistKey()) && MarkDone(StringTable.ChecklistSceneSlot()))
	{
		StartScene(snapshot, 5, persist: false);
	}
	if (phase == FlightPhase.Cruise || phase == FlightPhase.Descent || phase == FlightPhase.Approach || phase == FlightPhase.Landing)
	{
		_happyToFly = true;
	}
	if (RunsScenes && phase == FlightPhase.Parked && _happyToFly && snapshot.OnGround && snapshot[StringTable.ActivityLvar()] > 50.0 && MarkDone(StringTable.ParkedSceneSlot()))
	{
		StartScene(snapshot, 5, persist: true);
	}
	// Chatter needs a flight that reached cruise, stopped engines, and occasional or frequent
	// events. The short check runs at 30 s and the long check at 45 s.
	bool arrivalChatter = phase == FlightPhase.Parked && _happyToFly && snapshot.EnginesStopped && (Events == StringTable.EventsOccasional() || Events == StringTable.EventsFrequent());
	if (arrivalChatter)
	{
		_usArrivalParkedSinceUtc = _usArrivalParkedSinceUtc ?? snapshot.TimeUtc;
		TimeSpan parkedFor = snapshot.TimeUtc - _usArrivalParkedSinceUtc.Value;
		// MarkDone runs before the distance test, so each slot is tried once per flight even when
		// the distance value fails the test.
		if (parkedFor >= ParkedAnnounceDelay && MarkDone(StringTable.ShortDistanceSlot()) && snapshot.HasVar(StringTable.ShortDistanceLvar()) && snapshot[StringTable.ShortDistanceLvar()] < 7.0)
		{
			_lines.Add(new CalloutMessage(snapshot.TimeUtc, Speaker.FlightAttendant, StringTable.ShortDistanceCue(), CrewPhrases.ShortDistanceLines[Rand(0, 1) % 2]));
		}
		if (parkedFor >= ParkedAnnounceDelay + TimeSpan.FromSeconds(15.0) && MarkDone(StringTable.LongDistanceSlot()) && snapshot.HasVar(StringTable.LongDistanceLvar()) && snapshot[StringTable.LongDistanceLvar()] > 21.0)
		{
			_lines.Add(new CalloutMessage(snapshot.TimeUtc, Speaker.FlightAttendant, StringTable.LongDistanceCue(), CrewPhrases.LongDistanceLines[Rand(0, 1) % 2]));
		}
	}
	else if (phase != FlightPhase.Parked)
	{
		_usArrivalParkedSinceUtc = null;
	}
	// This runs last, so slots cleared here can be marked again on the next tick.
	ResetForPhase(phase);
}

/// <summary>
/// Preflight and TaxiOut clear arrival-side slots and the welcome flag. TaxiIn and Parked clear
/// departure and en-route slots, every planned offset, and the cruise scene timer.
/// </summary>
private void ResetForPhase(FlightPhase phase)
{
	if (phase == FlightPhase.Preflight || phase == FlightPhase.TaxiOut)
	{
		_happyToFly = false;
		_cabinEventsDone.Remove(StringTable.ShortDistanceSlot());
		_cabinEventsDone.Remove(StringTable.LongDistanceSlot());
		_cabinEventsDone.Remove(StringTable.ParkedSceneSlot());
		_cabinEventsDone.Remove(StringTable.ChecklistSceneSlot());
		_cabinEventsDone.Remove(StringTable.TaxiInMusicSlot());
	}
	if (phase == FlightPhase.TaxiIn || phase == FlightPhase.Parked)
	{
		foreach (string item in new string[9]
		{
			StringTable.BoardingMusicSlot(),
			StringTable.BoardingSceneSlot(),
			StringTable.TaxiOutSceneSlot(),
			StringTable.TakeoffBriefingSlot(),
			StringTable.ClimbSceneSlot(),
			StringTable.CruiseSceneSlot(),
			StringTable.ApproachSceneSlot(),
			StringTable.LandingBriefingSlot(),
			StringTable.ArrivalSlot()
		})
		{
			_cabinEventsDone.Remove(item);
		}
		_plannedOffsets.Clear();
		_lastProgrammedFlightSafetyBoardingCueAtUtc = null;
	}
}

/// <summary>
/// Time = distance / speed in hours; for example, 120 nm at 480 kt gives 0.25 h, which is 15
/// minutes. A missing variable, or a positive distance at 50 kt or less, gives 24 h, and a present
/// distance of 0 or less gives zero.
/// </summary>
private static TimeSpan TimeToDescent(AircraftState snapshot)
{
	if (!snapshot.HasVar(StringTable.LoadString28()) || !(snapshot.TodDistanceNm > 0.0) || !(snapshot.GroundSpeed > 50.0))
	{
		if (!snapshot.HasVar(StringTable.LoadString28()) || !(snapshot.TodDistanceNm <= 0.0))
		{
			return TimeSpan.FromHours(24.0);
		}
		return TimeSpan.Zero;
	}
	return TimeSpan.FromHours(snapshot.TodDistanceNm / snapshot.GroundSpeed);
}

/// <summary>
/// Returns true only the first time a slot is added, which is what makes every guarded event
/// one-shot.
/// </summary>
private bool MarkDone(string slot)
{
	return _cabinEventsDone.Add(slot);
}

public List<WriteRecord> Writes => _writes;

public string Music { get; set; } = StringTable.DefaultMusic();

public bool RandomSeatCalls { get; set; } = true;

/// <summary>
/// The default adds 1 to max, so both bounds are inclusive. The delegate can be replaced.
/// </summary>
public Func<int, int, int> Rand { get; set; } = (int min, int max) => Random.Shared.Next(min, max + 1);

private void QueueWrite(AircraftState snapshot, string lvar, double value, string what = "")
{
	_writes.Add(new WriteRecord(snapshot.TimeUtc, lvar, value, what));
}

/// <summary>
/// Needs scenes on and the music state variable present. An off reading ends the playing flag only
/// once more than 5 s have passed since the start. TaxiOut, or a cabin state other than 2, stops
/// the music with a write of 0.
/// </summary>
private void UpdateMusic(AircraftState snapshot, FlightPhase phase)
{
	if (!RunsScenes || !snapshot.HasVar(StringTable.LoadString360()))
	{
		return;
	}
	bool flag = snapshot[StringTable.LoadString360()] > 0.5;
	if (_pilotCallPlaying && !flag && snapshot.TimeUtc - _lastPilotCallStartedAtUtc > TimeSpan.FromSeconds(5.0))
	{
		_pilotCallPlaying = false;
	}
	if (phase == FlightPhase.TaxiOut)
	{
		_cabinEventsDone.Remove(StringTable.TaxiInMusicSlot());
	}
	if (_pilotCallPlaying)
	{
		int? cabinState = ((phase == FlightPhase.TaxiOut) ? null : snapshot.GetInt(StringTable.CabinStateLvar()));
		if (phase == FlightPhase.TaxiOut || (cabinState.HasValue && cabinState.Value != 2))
		{
			_pilotCallPlaying = false;
			QueueWrite(snapshot, StringTable.MusicVar(), 0.0, StringTable.MusicStopText());
			return;
		}
	}
	if (Music == StringTable.NoneValue() || _pilotCallPlaying)
	{
		return;
	}
	// Boarding music plays once in Preflight on the ground with cabin state 2 and activity above
	// 50. Taxi-in music plays only with the default music choice, off the runway.
	bool boardingMusic = phase == FlightPhase.Preflight && snapshot.OnGround && snapshot.GetInt(StringTable.CabinStateLvar()) == 2 && snapshot[StringTable.ActivityLvar()] > 50.0;
	bool taxiInMusic = Music == StringTable.DefaultMusic() && phase == FlightPhase.TaxiIn && snapshot.OnGround && !snapshot.OnRunway && snapshot.GetInt(StringTable.CabinStateLvar()) == 2;
	if (!(boardingMusic && MarkDone(StringTable.BoardingMusicSlot())) && !(taxiInMusic && MarkDone(StringTable.TaxiInMusicSlot())))
	{
		return;
	}
	// If music already reads on, the slot is still consumed but nothing is written.
	if (flag)
	{
		return;
	}
	// Picks track 1 to 5, sets volume 25, and then turns the music on.
	int item = Rand(1, 5);
	QueueWrite(snapshot, StringTable.TrackVar(), item, StringTable.LoadString124());
	QueueWrite(snapshot, StringTable.VolumeVar(), 25.0, StringTable.LoadString124());
	QueueWrite(snapshot, StringTable.MusicVar(), 1.0, StringTable.TrackTextPrefix() + item + StringTable.LoadString133());
	_pilotCallPlaying = true;
	_lastPilotCallStartedAtUtc = snapshot.TimeUtc;
}

/// <summary>
/// For each lit seat light, a reset is scheduled 30 to 75 s later. The light is then written to 0
/// up to four times, at least 15 s apart, and an unlit light forgets its state.
/// </summary>
private void UpdateWashrooms(AircraftState snapshot, FlightPhase phase)
{
	if (!RunsCabin || !CabinSceneIds.Any((int id) => snapshot.HasVar(StringTable.SeatPrefix() + id + StringTable.CallSuffix())))
	{
		return;
	}
	foreach (int light in CabinSceneIds)
	{
		if (!(snapshot[StringTable.SeatPrefix() + light + StringTable.CallSuffix()] > 0.5))
		{
			_washroomFreeAt.Remove(light);
			_washroomAnnounceCount.Remove(light);
		}
		else if (!_washroomFreeAt.TryGetValue(light, out var freeAt))
		{
			_washroomFreeAt[light] = snapshot.TimeUtc + TimeSpan.FromSeconds(Rand(30, 75));
		}
		else if (!(snapshot.TimeUtc < freeAt))
		{
			bool isFirst = !_washroomAnnounceCount.TryGetValue(light, out var announced);
			// Also retries when the clock reads earlier than the last write, so a backwards time
			// jump does not stall the resets.
			if (isFirst || (announced.count < 4 && (snapshot.TimeUtc - announced.at >= CueRepeatWindow || snapshot.TimeUtc < announced.at)))
			{
				// On the first write the default count is 0, so 1 is stored.
				_washroomAnnounceCount[light] = (snapshot.TimeUtc, announced.count + 1);
				QueueWrite(snapshot, StringTable.WritePrefix() + light + StringTable.CallSuffix(), 0.0, isFirst ? (StringTable.FirstCallTextStart() + light + StringTable.FirstCallTextEnd()) : StringTable.LoadString124());
			}
		}
	}
	// Random seat calls run only in cruise, airborne at or above 10000 ft, with the call button
	// released. Any other tick clears the schedule.
	if (!RandomSeatCalls || phase != FlightPhase.Cruise || snapshot.OnGround || IsCallButtonPressed(snapshot) || snapshot.Altitude < 10000.0)
	{
		_nextSeatCallDue = null;
		return;
	}
	// The first call is due 8 to 25 minutes after qualifying, and fires only when no seat light is
	// lit. Later calls come 12 to 35 minutes apart.
	_nextSeatCallDue = _nextSeatCallDue ?? snapshot.TimeUtc + TimeSpan.FromMinutes(Rand((int)SeatCallMinWait.TotalMinutes, (int)SeatCallMaxWait.TotalMinutes));
	if (snapshot.TimeUtc < _nextSeatCallDue || CabinSceneIds.Any((int id) => snapshot[StringTable.SeatPrefix() + id + StringTable.CallSuffix()] > 0.5))
	{
		return;
	}
	int num = CabinSceneIds[Rand(0, CabinSceneIds.Length - 1)];
	QueueWrite(snapshot, StringTable.WritePrefix() + num + StringTable.CallSuffix(), 1.0, StringTable.SeatCallTextStart() + num + StringTable.LoadString133());
	_nextSeatCallDue = snapshot.TimeUtc + TimeSpan.FromMinutes(Rand((int)NextSeatCallMinWait.TotalMinutes, (int)NextSeatCallMaxWait.TotalMinutes));
}

/// <summary>
/// When the gate (RunsScenes for persistent scenes, RunsCabin otherwise) is on, a launch is skipped
/// if the cabin already reports the mode. When the gate is off, the mode is not checked and the
/// launch is always recorded.
/// </summary>
private void StartScene(AircraftState snapshot, int mode, bool persist = false)
{
	if ((persist ? RunsScenes : RunsCabin) && ReadCabinMode(snapshot) == mode)
	{
		return;
	}
	_scenes.Add(new LaunchRecord(snapshot.TimeUtc, mode, StatusLabels.GetLabel(mode)));
}

/// <summary>
/// Flight-attendant lines are dropped when reports are off or the cue lacks the cabin prefix. Other
/// speakers always pass.
/// </summary>
private void QueueLine(AircraftState snapshot, Speaker speaker, string lvar, string what)
{
	if (speaker == Speaker.FlightAttendant && (Reports == StringTable.ReportsOff() || !lvar.StartsWith(StringTable.CabinCuePrefix())))
	{
		return;
	}
	_lines.Add(new CalloutMessage(snapshot.TimeUtc, speaker, lvar, what));
}

/// <summary>
/// Only cues that have an alias produce a line, and the alias becomes the spoken text.
/// </summary>
public void AddLineForCue(AircraftState snapshot, string lvar)
{
	if (!Enabled)
	{
		return;
	}
	if (CabinSimulator.keyAliases.TryGetValue(lvar, out var value))
	{
		_lines.Add(new CalloutMessage(snapshot.TimeUtc, Speaker.FlightAttendant, lvar, value));
	}
}

public void AddReportNotice(AircraftState snapshot)
{
	if (Enabled && Reports != StringTable.ReportsOff())
	{
		_lines.Add(new CalloutMessage(snapshot.TimeUtc, Speaker.FlightAttendant, StringTable.ReportNoticeCue(), StringTable.ReportNoticeText()));
	}
}

/// <summary>
/// True when the variable exists and lies strictly between 1.5 and 2.5.
/// </summary>
internal static bool IsValueNearTwo(AircraftState snapshot, string lvar)
{
	return snapshot.HasVar(lvar) && Math.Abs(snapshot[lvar] - 2.0) < 0.5;
}

/// <summary>
/// A variable write queued for the caller, with its tick time and a short description.
/// </summary>
public sealed record WriteRecord(TimeSpan TimeUtc, string Lvar, double Value, string What);
}
