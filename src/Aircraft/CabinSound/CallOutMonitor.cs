/*
 * Watches a stream of aircraft states passed to Evaluate and turns them into first-officer
 * call-outs in Lines, plus a seatbelt signal in BeltsWanted that lasts for one call. Each call
 * clears BeltsWanted first. On the ground it resets the episode flags and timers and returns.
 * Otherwise it runs the level-hold check, then the load-factor turbulence logic with its rough and
 * calm timers, then the top-of-descent and descent-start call-outs. All timers are stamps taken
 * from state.TimeUtc, so the elapsed-time comparisons assume states arrive in time order.
 */
using Advisories;
using App.Text;
using ZalmeVex.Core;

namespace Aircraft.CabinSound;

/// <summary>
/// Stateful turbulence/sentence observer with hysteresis anchors.
/// </summary>
public sealed class CallOutMonitor
{
    public const double LoadFactorTolerance = 0.15;
    public static readonly TimeSpan SustainedRoughTime = TimeSpan.FromSeconds(4);
    public static readonly TimeSpan ShortWindow = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan CalmClearTime = TimeSpan.FromMinutes(5);
    public const string HigherCruiseSuggestion = "We've been held down for a while, should we ask for higher?";
    public const double CruiseCaptureBand = 4000;
    public const double LevelVerticalSpeedLimit = 300;
    public static readonly TimeSpan LevelHoldTime = TimeSpan.FromMinutes(5);
    public const double AltitudeChangeLimit = 1000;

    private readonly List<CalloutMessage> lines = [];
    private double holdAltitude = double.NaN;
    private double suggestionAltitude = double.NaN;
    private TimeSpan? holdSince;
    private bool suggestionMade;
    private TimeSpan? roughSince;
    private TimeSpan? lastRough;
    private TimeSpan? calmSince;
    private bool todAnnounced;

    public List<CalloutMessage> Lines => lines;
    public double? PlannedCruiseFt { get; set; }

    private void TrackLevelHold(AircraftState state, FlightPhase phase)
    {
        var level = Math.Abs(state.VerticalSpeed) < LevelVerticalSpeedLimit;
        // With PlannedCruiseFt = 35000 and the 4000 ft band, only altitudes below 31000 count as
        // held down. A null plan never counts.
        var belowCruise = PlannedCruiseFt is { } planned && state.Altitude < planned - CruiseCaptureBand;
        // Leaving climb or descent, or reaching the band, drops the hold timer. holdAltitude keeps
        // its last value.
        if (phase is not (FlightPhase.Climb or FlightPhase.Descent) || !belowCruise)
        {
            holdSince = null;
            return;
        }

        // The timer restarts whenever altitude drifts 300 ft or more from the anchored
        // holdAltitude. A slow drift therefore never accumulates five minutes.
        if (holdSince is null || double.IsNaN(holdAltitude) || Math.Abs(state.Altitude - holdAltitude) >= LevelVerticalSpeedLimit)
        {
            holdSince = state.TimeUtc;
            holdAltitude = state.Altitude;
        }
        // The suggestion re-arms once altitude has moved at least 1000 ft from where it was last
        // made. This allows one call-out per held-down level.
        if (suggestionMade && !double.IsNaN(suggestionAltitude) && Math.Abs(state.Altitude - suggestionAltitude) >= AltitudeChangeLimit) suggestionMade = false;
        // The suggestion needs both a vertical speed under 300 ft/min at this sample and five
        // minutes anchored near one altitude.
        if (!suggestionMade && level && holdSince is { } since && state.TimeUtc - since >= LevelHoldTime)
        {
            suggestionMade = true;
            suggestionAltitude = state.Altitude;
            Lines.Add(new CalloutMessage(state.TimeUtc, Speaker.FirstOfficer,
                StringTable.Pk(),
                StringTable.PL()));
        }
    }

    /// <summary>Seatbelt sign command raised by the last evaluation, if any.</summary>
    public int? BeltsWanted { get; private set; }
    public bool TurbulenceSigns { get; private set; }

    public void Evaluate(AircraftState state, FlightPhase phase, FlightPhase previousPhase, double targetAltitude)
    {
        // BeltsWanted is cleared on every call, so a sign change is reported only for the single
        // evaluation that decides it.
        BeltsWanted = null;
        if (state.OnGround)
        {
            todAnnounced = false;
            TurbulenceSigns = false;
            lastRough = calmSince = roughSince = null;
            holdSince = null;
            suggestionMade = false;
            return;
        }

        TrackLevelHold(state, phase);

        if (state.HasValidValue(StringTable.Pl()))
        {
            // The angle is taken in degrees and the expected load is 1/cos of it. For example, 30
            // gives about 1.155. At 60 or more, or with no valid value, 1.0 is expected.
            var expected = state.HasValidValue(StringTable.hw()) && Math.Abs(state[StringTable.hw()]) < 60
                ? 1 / Math.Cos(state[StringTable.hw()] * Math.PI / 180)
                : 1.0;
            // A deviation of 0.15 or more counts as rough. For example, a reading of 1.2 against
            // an expected 1.0 is rough.
            if (Math.Abs(state[StringTable.Pl()] - expected) >= LoadFactorTolerance)
            {
                // Rough samples more than two seconds apart start a new episode, so sustained time
                // is measured from the first sample of an unbroken run.
                if (lastRough is not { } last || state.TimeUtc - last > ShortWindow)
                {
                    roughSince = state.TimeUtc;
                }
                lastRough = state.TimeUtc;
                calmSince = null;
                // The sign turns on only when roughness has lasted more than four seconds above
                // 10000 ft in climb or descent, and the rounded JN value is nonzero.
                if (!TurbulenceSigns && state.Altitude > 10000 &&
                    phase is FlightPhase.Climb or FlightPhase.Descent &&
                    roughSince is { } since && state.TimeUtc - since > SustainedRoughTime &&
                    state.GetRoundedValue(StringTable.JN()) != 0)
                {
                    TurbulenceSigns = true;
                    BeltsWanted = 0;
                }
            }
            else if (lastRough is not { } previous || state.TimeUtc - previous > ShortWindow)
            {
                roughSince = null;
                if (TurbulenceSigns && state.Altitude > 10000 &&
                    phase is FlightPhase.Climb or FlightPhase.Descent)
                {
                    // Calm time is counted from the last rough sample. For example, a last rough
                    // at 10:00 clears the sign at 10:05.
                    calmSince ??= lastRough ?? state.TimeUtc;
                    if (state.TimeUtc - calmSince >= CalmClearTime)
                    {
                        TurbulenceSigns = false;
                        calmSince = null;
                        BeltsWanted = 1;
                    }
                }
                else
                {
                    calmSince = null;
                }
            }
        }

        // The announcement is made once per flight; the flag resets only on the ground. For
        // example, 40 nm at 240 kt gives 10 minutes, which falls inside the 5 to 15 minute window.
        if (!todAnnounced && phase == FlightPhase.Cruise &&
            state.HasValidValue(StringTable.LoadString28()) &&
            state.TodDistanceNm > 0 && state.GroundSpeed > 50)
        {
            var minutes = state.TodDistanceNm / state.GroundSpeed * 60;
            if (minutes <= 15 && minutes >= 5)
            {
                todAnnounced = true;
                AddLine(state, StringTable.PM(),
                    StringTable.Pm());
            }
        }

        // Fires when the caller reports the Cruise-to-Descent transition. The target is rounded to
        // the nearest 100 ft, so 11960 is spoken as 12000.
        if (phase == FlightPhase.Descent && previousPhase == FlightPhase.Cruise && targetAltitude > 0)
        {
            AddLine(state, StringTable.PN(),
                StringTable.Pn() +
                LevelPhrases.ThousandsToWords((int)(Math.Round(targetAltitude / 100) * 100)));
        }
    }

    private void AddLine(AircraftState state, string text, string speech)
    {
        Lines.Add(new CalloutMessage(state.TimeUtc, Speaker.FirstOfficer, text, speech));
    }
}
