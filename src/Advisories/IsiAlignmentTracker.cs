/*
 * Tracks an alignment from sampled aircraft state: Observe takes each sample in time order, and
 * GetRemainingTime reads the flags it leaves. The first valid sample only seeds the flags. Later
 * samples start a fixed 91-second countdown when the reading rises above 15, and end alignment
 * only after the reading stays at or below 15 for half a second.
 */
using Aircraft.CabinSound;
using App.Text;


namespace Advisories;


/// <summary>
/// Follows the ISI alignment from the simulator variables and estimates the
/// time left until it completes.
/// </summary>
public sealed class IsiAlignmentTracker
{
    public const double ThresholdLevel = 15d;

    public const string AlignmentWaitText = "Waiting for ISI Alignment";

    public static readonly TimeSpan FirstDelay = TimeSpan.FromSeconds(5);

    public static readonly TimeSpan SecondDelay = TimeSpan.FromSeconds(8);

    public static readonly TimeSpan ThirdDelay = TimeSpan.FromSeconds(78);

    public static readonly TimeSpan TotalDelay = FirstDelay + SecondDelay + ThirdDelay;

    public static readonly TimeSpan ShortGap = TimeSpan.FromSeconds(0.5);

    public static readonly TimeSpan MinimumGap = TimeSpan.FromSeconds(3);

    private bool initialized;

    private bool aligning;

    private bool switchOn;

    private TimeSpan? belowSince;

    private TimeSpan? completesAt;

    private TimeSpan? switchedOnAt;

    public void Observe(AircraftState state)
    {
        // Samples without a valid reading change nothing, not even the switch flag.
        if (!state.HasValidValue(StringTable.LoadString2644())) return;

        bool aboveThreshold = state[StringTable.LoadString2644()] > 15;
        bool switchSet = state.GetRoundedValue(StringTable.LoadString1463()).GetValueOrDefault() == 2;
        // Seeding gives no edge, so a tracker first seeing a reading above 15 keeps completesAt
        // null and reports no time for that alignment.
        if (!initialized)
        {
            initialized = true;
            aligning = aboveThreshold;
            switchOn = switchSet;
            return;
        }

        // Only an off-to-on change of the switch records a new switch-on time.
        if (switchSet && !switchOn) switchedOnAt = state.TimeUtc;
        switchOn = switchSet;

        if (aboveThreshold)
        {
            belowSince = null;
            if (!aligning)
            {
                aligning = true;
                completesAt = state.TimeUtc + TotalDelay;
            }
        }
        else if (aligning)
        {
            // Keeps the time of the first low sample; one dip gives a gap of 0, and any high
            // sample clears it.
            belowSince ??= state.TimeUtc;
            TimeSpan? gap = state.TimeUtc - belowSince;
            if (gap >= ShortGap)
            {
                aligning = false;
                completesAt = null;
                belowSince = null;
            }
        }
    }

    /// <summary>
    /// Time left until the alignment completes; the full delay right after the
    /// switch is set; null otherwise.
    /// </summary>
    public TimeSpan? GetRemainingTime(AircraftState state)
    {
        if (!initialized) return null;

        if (aligning)
        {
            TimeSpan? end = completesAt;
            // Example: completesAt 100 s and now 40 s gives 60 s; from 100 s on the result is
            // null.
            return end.HasValue && state.TimeUtc < end.Value ? end.Value - state.TimeUtc : null;
        }

        // Outside alignment the full 91 s shows only during the first 3 s after the switch goes
        // on.
        if (!switchOn || switchedOnAt is not TimeSpan since || state.TimeUtc - since >= MinimumGap) return null;
        return TotalDelay;
    }

    /// <summary>
    /// Countdown text: the time rounded up to whole seconds, as minutes then seconds.
    /// </summary>
    public static string FormatCountdown(TimeSpan remaining)
    {
        // Rounds up: 90.2 s becomes 91, shown as 1 minute and 31 seconds.
        int seconds = (int)Math.Ceiling(remaining.TotalSeconds);
        return $"{seconds / 60}{StringTable.LoadString868()}{(seconds % 60).ToString(StringTable.LoadString90())}";
    }
}
