using Aircraft.CabinSound;
using App.Text;
using ZalmeVex.Core;

namespace App.Efb;

/// <summary>Per-flight pause state — programmed pause triggers, the pause log, crew lines and notices.</summary>
public sealed class FlightPauseMonitor
{
    public const double MinimalAirspeed = 80;
    public const string OffTrackLabel = "Off track: ";
    public const double OffTrackMarginNm = 10;
    public const double ManualHoldAdvance = 50;
    public const double ApproachWindowNm = 150;
    public const double ApproachMarginNm = 25;
    public const double DivertToleranceNm = 10;
    public const double HoldWindowMin = 20;
    public const double MinimumGroundSpeedKts = 50;
    public const double LongRangeNm = 150;
    public const string PausedLabel = "Paused: ";
    public const double MaximumRadioAltFt = 10000;

    public PauseAtMode PauseAt { get; set; }
    public string PauseAtValue { get; set; } = StringTable.LoadString124();
    public double MinimumFuelLb { get; set; } = 3000;
    public bool OffTrackChecks { get; set; } = true;

    private FlightPlan? plan;

    public FlightPlan? Plan
    {
        get => plan;
        set
        {
            // Divert and off-track progress is kept only when the destination ident and
            // coordinates stay the same. A new plan object with an identical destination keeps the
            // current state.
            if (!ReferenceEquals(value, plan) &&
                (value?.Destination != plan?.Destination ||
                 value?.DestinationLat != plan?.DestinationLat ||
                 value?.DestinationLon != plan?.DestinationLon))
            {
                ClearDivertState(); lastDestinationNm = double.NaN;
            }
            plan = value;
        }
    }

    public bool DivertUnknown { get; set; }

    /// <summary>A concrete target from a divert, overriding <see cref="FlightPlan.Destination"/>.</summary>
    public (string ident, double lat, double lon)? DivertTo { get; set; }

    public List<ReasonStamp> Pauses { get; } = [];
    public List<CalloutMessage> Lines { get; } = [];
    public List<string> Notices { get; } = [];
    /// <summary>Programmed pause timer has fired.</summary>
    public bool PauseAtFired { get; private set; }

    public double PauseAtNm { get; set; } = 100;

    private readonly HashSet<string> voiceFired = [];
    private double lastDestinationNm = double.NaN;
    private double bestOffTrackNm = double.MaxValue;
    private double lastDivertNm = double.NaN;
    private bool holdNoticeSent;
    private bool divertNoticeSent;
    private bool offTrackArmed = false;
    private TimeSpan? zuluArmedAt;
    private double? waypointDistanceNm;
    private double? etaEstimate;
    private double? etaBaseline;
    private string? lastMissingWaypoint;
    private TimeSpan lastSampleTime;
    private TimeSpan? offTrackSince;
    private double? lastAirportDistanceNm;
    private FlightPhase phase;

    private void CheckAirportDistance(AircraftState state)
    {
        var target = GetRoutePoints(Plan)
            .FirstOrDefault(t => string.Equals(t.ident, PauseAtValue, StringComparison.OrdinalIgnoreCase));
        // A default tuple has a null ident, which means no route point matched. Each missing name
        // is reported only once until the value changes or the pause is re-armed.
        if (target.ident == null)
        {
            if (lastMissingWaypoint != PauseAtValue)
            {
                lastMissingWaypoint = PauseAtValue;
                Notices.Add(StringTable.WaypointNotFoundPrefix() + PauseAtValue.ToUpperInvariant() + StringTable.WaypointNotFoundSuffix());
            }
            return;
        }
        double distanceNm = NavMath.DistanceNm(state[StringTable.LatitudeKey()], state[StringTable.LongitudeKey()], target.lat, target.lon);
        // Samples on the ground still update the last distance, so a crossing that happens while
        // taxiing never fires later in flight.
        if (lastAirportDistanceNm is double previousNm && !state.OnGround)
        {
            // Fires on a crossing of the threshold in either direction, so the pause triggers both
            // when closing in on the target and when moving away from it. The first sample after
            // arming only records a distance, since there is no previous value to compare against.
            if (previousNm > PauseAtNm && distanceNm <= PauseAtNm || previousNm < PauseAtNm && distanceNm >= PauseAtNm)
                FirePause(state, StringTable.DistancePausePrefix() + PauseAtNm.ToString(StringTable.LoadString50()) + StringTable.DistancePauseInfix() + target.ident);
        }
        lastAirportDistanceNm = distanceNm;
    }

    /// <summary>
    /// One sample: the phase the pause rules read is kept; the armed pause is checked in its mode
    /// (a distance from an airport, a Zulu time, a waypoint passed); and while airborne the fuel,
    /// the track, the way to the destination and the arrival time are watched, each notice given
    /// once until it is re-armed.
    /// </summary>
    public void Update(AircraftState state, FlightPhase phase)
    {
        this.phase = phase;
        // The Zulu time fires when it falls between the last sample's time of day and this one's.
        TimeSpan timeOfDay = GetSimTimeOfDay(state);
        if (PauseAt == PauseAtMode.Zulu && ParseZuluTime(PauseAtValue) is TimeSpan zulu)
        {
            if (zuluArmedAt is TimeSpan from && IsWithinZuluWindow(from, timeOfDay, zulu))
                FirePause(state, StringTable.ZuluPausePrefix() + PauseAtValue.ToUpperInvariant());
            zuluArmedAt = timeOfDay;
        }
        else
            zuluArmedAt = null;
        if (PauseAt == PauseAtMode.Airport)
            CheckAirportDistance(state);
        double lat = state[StringTable.LatitudeKey()], lon = state[StringTable.LongitudeKey()];
        if (PauseAt == PauseAtMode.Waypoint)
        {
            PlanFix? fix = Plan?.Fixes.FirstOrDefault(f => string.Equals(f.Ident, PauseAtValue, StringComparison.OrdinalIgnoreCase) && !double.IsNaN(f.Lat));
            if (fix == null && lastMissingWaypoint != PauseAtValue)
            {
                lastMissingWaypoint = PauseAtValue;
                Notices.Add(StringTable.WaypointNotFoundPrefix() + PauseAtValue.ToUpperInvariant() + StringTable.WaypointNotFoundSuffix());
            }
            // The waypoint is passed once the distance grows again after closing within the
            // off-track margin.
            double? distanceNm = fix == null ? null : NavMath.DistanceNm(lat, lon, fix.Lat, fix.Lon);
            if (waypointDistanceNm is double before && distanceNm > before && before <= OffTrackMarginNm && !state.OnGround)
                FirePause(state, StringTable.WaypointPausePrefix() + fix!.Ident);
            waypointDistanceNm = distanceNm;
        }
        if (state.OnGround || !(state.GroundSpeed > MinimumGroundSpeedKts) || !(state.IndicatedAirspeed > MinimalAirspeed))
            return;
        if (state.Has(StringTable.FuelQuantityKey()) && state[StringTable.FuelQuantityKey()] < MinimumFuelLb && voiceFired.Add(StringTable.MinimumFuelKey()))
            PostNotice(state, StringTable.MinimumFuelPrefix() + state[StringTable.FuelQuantityKey()].ToString(StringTable.LoadString50()));
        if (DivertUnknown && !divertNoticeSent)
        {
            divertNoticeSent = true;
            GetTicket(state, StringTable.DivertUnknownLine(), StringTable.DivertUnknownNotice(), StringTable.LoadString124());
        }
        // Off the planned route by more than the margin, told once until the divert state is cleared.
        if (OffTrackChecks && DivertTo == null && Plan is { } route && NavMath.CrossTrackDistanceNm(lat, lon, route.Fixes) is var offNm
            && offNm < double.MaxValue && offNm > OffTrackMarginNm && !offTrackArmed)
        {
            offTrackArmed = true;
            GetTicket(state, StringTable.OffTrackLine(), OffTrackLabel + offNm.ToString(StringTable.LoadString50()), route.Destination ?? StringTable.NoDestination());
        }
        var (destLat, destLon, dest) = EffectiveDestination();
        if (double.IsNaN(destLat))
            return;
        double toGoNm = NavMath.DistanceNm(lat, lon, destLat, destLon);
        // Flying away from the destination by more than the tolerance since the nearest point.
        lastDivertNm = double.IsNaN(lastDivertNm) ? toGoNm : Math.Min(lastDivertNm, toGoNm);
        if (toGoNm > lastDivertNm + DivertToleranceNm && !divertNoticeSent && phase is FlightPhase.Cruise or FlightPhase.Descent)
        {
            divertNoticeSent = true;
            GetTicket(state, StringTable.DivertLine(), StringTable.DivertNotice() + dest, toGoNm.ToString(StringTable.LoadString50()));
        }
        // Within the approach window the arrival time is estimated; when it slips by the hold window
        // from the first estimate the crew tells of a hold, once.
        if (toGoNm > ApproachWindowNm)
        {
            etaBaseline = etaEstimate = null;
            return;
        }
        etaEstimate = state.TimeUtc.TotalMinutes + toGoNm / state.GroundSpeed * 60;
        etaBaseline ??= etaEstimate;
        if (etaEstimate - etaBaseline > HoldWindowMin && !holdNoticeSent)
        {
            holdNoticeSent = true;
            GetTicket(state, StringTable.HoldLine(), StringTable.HoldNotice() + dest, ((int)(etaEstimate - etaBaseline)).ToString(StringTable.LoadString90()));
        }
    }

    public void ResetState()
    {
        etaEstimate = null;
        etaBaseline = null;
        DivertUnknown = false;
        holdNoticeSent = false;
        divertNoticeSent = false;
        offTrackArmed = false;
        voiceFired.Clear();
        lastDestinationNm = double.NaN;
        ClearDivertState();
    }

    /// <summary>Time of day in the simulator, falling back to the sample's UTC time.</summary>
    public static TimeSpan GetSimTimeOfDay(AircraftState state)
    {
        double seconds = state.Contains(StringTable.SimTimeKey()) ? state[StringTable.SimTimeKey()] : state.TimeUtc.TotalSeconds;
        // Wraps into the range 0 to 86400 even for negative seconds. For example, -60 gives 86340,
        // which is 23:59.
        return TimeSpan.FromSeconds((seconds % 86400 + 86400) % 86400);
    }

    public void SuppressNotices()
    {
        divertNoticeSent = true;
        offTrackArmed = true;
        // Takes crew notices already posted out of the list and marks the divert and off-track
        // notices as sent.
        Notices.RemoveAll(n => n.StartsWith(StringTable.CrewNoticePrefix()));
    }

    /// <summary>Arms a programmed pause and clears the progress of the previous one.</summary>
    public void ArmPause(PauseAtMode mode, string value, double distanceNm = 100)
    {
        PauseAt = mode;
        PauseAtValue = value.Trim();
        PauseAtNm = distanceNm;
        PauseAtFired = false;
        waypointDistanceNm = null;
        etaEstimate = null;
        etaBaseline = null;
        lastMissingWaypoint = null;
        lastAirportDistanceNm = null;
    }

    /// <summary>Destination, alternate and origin of the given flight plan that carry coordinates,
    /// with upper-cased idents. An ident already listed is not added again.</summary>
    public static List<(string ident, double lat, double lon)> GetRoutePoints(FlightPlan? plan)
    {
        var list = new List<(string ident, double lat, double lon)>();
        if (plan is null)
            return list;

        void Add(string? ident, double? lat, double? lon)
        {
            if (!string.IsNullOrWhiteSpace(ident) &&
                lat is { } la && lon is { } lo &&
                !list.Any(t => t.ident == ident.ToUpperInvariant()))
                list.Add((ident.ToUpperInvariant(), la, lo));
        }

        Add(plan.Destination, plan.DestinationLat, plan.DestinationLon);
        Add(plan.Alternate, plan.AlternateLat, plan.AlternateLon);
        Add(plan.Origin, plan.OriginLat, plan.OriginLon);
        return list;
    }

    /// <summary>Position and ident of the effective destination: the divert target, else the plan's
    /// destination, else the plan's last located fix; NaN coordinates when nothing is known.</summary>
    private (double lat, double lon, string dest) EffectiveDestination()
    {
        if (DivertTo is { } divert)
            return (divert.lat, divert.lon, divert.ident);

        // When the plan has no destination coordinates, the last located fix supplies the position
        // while the destination ident is kept.
        if (Plan is { DestinationLat: { } lat, DestinationLon: { } lon })
            return (lat, lon, Plan.Destination ?? StringTable.NoDestination())
;
        if (Plan?.Fixes.LastOrDefault(f => !double.IsNaN(f.Lat)) is { } fix)
            return (fix.Lat, fix.Lon, Plan.Destination ?? StringTable.NoDestination())
;
        return (double.NaN, double.NaN, StringTable.NoDestination());
    }

    public void ClearDivertState()
    {
        bestOffTrackNm = double.MaxValue;
        lastDivertNm = double.NaN;
        offTrackSince = null;
        offTrackArmed = false;
        // Clears the off-track voice keys so those callouts can fire again after a reset.
        voiceFired.Remove(StringTable.OffTrackReportKey());
        voiceFired.Remove(StringTable.OffTrackKey());
    }

    /// <summary>Whether the armed pause is due within the given number of minutes.</summary>
    public bool IsPauseImminent(AircraftState state, double withinMinutes = 3)
    {
        if (PauseAtFired || state.OnGround)
            return false;

        if (PauseAt == PauseAtMode.Airport && lastAirportDistanceNm is double airportNm && state.GroundSpeed > MinimumGroundSpeedKts)
            return Math.Abs(airportNm - PauseAtNm) / state.GroundSpeed * 60 <= withinMinutes;

        if (PauseAt == PauseAtMode.Zulu && ParseZuluTime(PauseAtValue) is TimeSpan zulu)
        {
            double minutes = (zulu - GetSimTimeOfDay(state)).TotalMinutes;
            // A time already passed today counts as tomorrow. At 23:58 with a target of 0001,
            // -1437 plus 1440 gives 3 minutes.
            if (minutes < 0)
                minutes += FlightBriefing.MinutesPerDay;
            return minutes <= withinMinutes;
        }

        if (PauseAt == PauseAtMode.Waypoint && waypointDistanceNm is double waypointNm && state.GroundSpeed > MinimumGroundSpeedKts)
            return waypointNm / state.GroundSpeed * 60 <= withinMinutes;

        return false;
    }

    /// <summary>Parses an <c>HHMM</c> Zulu time; null when it is not a valid time of day.</summary>
    public static TimeSpan? ParseZuluTime(string text)
    {
        string digits = text.Trim().TrimEnd('Z', 'z').Replace(StringTable.ZuluSeparator(), StringTable.LoadString124());
        // Only exactly four digits are accepted after the Z suffix and separators are stripped, so
        // 930 is rejected and 0930 is needed.
        if (digits.Length != 4 || !int.TryParse(digits, out int value) || value < 0)
            return null;
        int hours = value / 100;
        int minutes = value % 100;
        if (hours < 0 || hours >= 24 || minutes < 0 || minutes >= 60)
            return null;
        return new TimeSpan(hours, minutes, 0);
    }

    /// <summary>Whether <paramref name="target"/> lies after <paramref name="from"/> and no later than
    /// <paramref name="to"/>, allowing the window to wrap past midnight.</summary>
    public static bool IsWithinZuluWindow(TimeSpan from, TimeSpan to, TimeSpan target)
    {
        if (to >= from)
            return target > from && target <= to;
        // A window where to is earlier than from wraps past midnight only if the backward gap is
        // more than 12 hours. For example, 2350 to 0010 wraps, while 1000 to 0900 matches nothing.
        return from - to > TimeSpan.FromHours(12) && (target > from || target <= to);
    }

    private void FirePause(AircraftState state, string message)
    {
        PauseAtFired = true;
        // Turning the mode off makes every trigger one-shot until ArmPause is called again.
        PauseAt = PauseAtMode.Off;
        RecordPause(state, message);
    }

    public void PostNotice(AircraftState state, string message)
    {
        RecordPause(state, message);
    }

    public bool IsAirborneAboveCeiling(AircraftState state)
    {
        bool airborne = !state.OnGround && phase is FlightPhase.Climb or FlightPhase.Cruise or FlightPhase.Descent;
        // Any RadioAlt that is not strictly between 0 and the ceiling passes, including 0, NaN and
        // values at or above 10000 ft.
        return airborne && (!(state.RadioAlt > 0) || !(state.RadioAlt < MaximumRadioAltFt));
    }

    private void RecordPause(AircraftState state, string message)
    {
        // Outside the allowed phases the pause is only noticed and never logged, yet FirePause has
        // already disarmed the trigger.
        if (!IsAirborneAboveCeiling(state)) { Notices.Add(message + StringTable.NotPausedSuffix()); return; }
        Pauses.Add(new(state.TimeUtc, message));
        Notices.Add(StringTable.PausedPrefix() + message + StringTable.LoadString67());
    }

    private void GetTicket(AircraftState state, string line, string notice, string detail)
    {
        Notices.Add(StringTable.CrewNoticePrefix() + notice + StringTable.LoadString67());
        Push(state, StringTable.CrewLinePrefix() + line, detail);
    }

    private void Push(AircraftState state, string text, string detail)
    {
        Lines.Add(new(state.TimeUtc, Speaker.FirstOfficer, text, detail));
    }
}
