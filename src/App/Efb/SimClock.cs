namespace App.Efb;

/// <summary>
/// Simulator clock. It starts at the simulator's time of day and then accumulates the
/// reported sim-time delta, so a day transition is extra elapsed time rather than the clock
/// value wrapping to a smaller time of day.
/// </summary>
public sealed class SimClock
{
    /// <summary>Largest per-sample step accepted as continuous, in seconds.</summary>
    public const double JumpLimitSeconds = 120.0;

    /// <summary>Seconds of unchanged sim time before the clock is reported as paused.</summary>
    public const double PauseSeconds = 1.0;

    public TimeSpan Now { get; private set; }
    public bool Jumped { get; private set; }

    private double lastSimTicks = double.NaN;
    private double stillSec;

    public bool JumpPending { get; private set; }

    /// <summary>True once per reported discontinuity.</summary>
    public bool ConsumeJump()
    {
        var pending = JumpPending;
        JumpPending = false;
        return pending;
    }

    /// <summary>True once sim time has stood still for <see cref="PauseSeconds"/> seconds.</summary>
    public bool Paused { get; private set; }

    private bool replayLatched;

    /// <summary>
    /// Advances the clock. <paramref name="simTicks"/> is the sim's running time in seconds,
    /// NaN when unread. The first call takes the start time from
    /// <paramref name="timeOfDaySeconds"/>. Returns the new simulation time.
    /// </summary>
    public TimeSpan Advance(double simTicks, double timeOfDaySeconds, double simRate, TimeSpan frameTime)
    {
        Jumped = false;
        if (!replayLatched)
        {
            replayLatched = true;
            // The first call only seeds the clock: time of day wraps to one day, and a NaN or
            // negative value falls back to the machine's UTC time of day.
            Now = !double.IsNaN(timeOfDaySeconds) && timeOfDaySeconds >= 0
                ? TimeSpan.FromSeconds(timeOfDaySeconds % 86400.0)
                : DateTime.UtcNow.TimeOfDay;
            // Seeding here means the next sample's step is measured from this one instead of
            // treating the first reading as a jump.
            lastSimTicks = simTicks;
            return Now;
        }
        // A missing or non-positive rate counts as real time, so a frame step still advances.
        double rate = double.IsNaN(simRate) || simRate <= 0 ? 1.0 : simRate;
        // Frame time is capped at 10 s, so a long stall advances the clock by at most 10 s times
        // the rate.
        double frameDt = Math.Clamp(frameTime.TotalSeconds, 0.0, 10.0);
        double step;
        if (double.IsNaN(simTicks) || double.IsNaN(lastSimTicks))
        {
            step = frameDt * rate;
            Paused = false;
            stillSec = 0;
        }
        else
        {
            step = simTicks - lastSimTicks;
            // The limit grows with frame time and rate: a 60 s frame at 4x allows 960 s, otherwise
            // 120 s holds. Backward steps beyond half a second are also treated as jumps.
            if (step < -0.5 || step > Math.Max(JumpLimitSeconds, Math.Max(0.0, frameTime.TotalSeconds) * rate * 4.0))
            {
                // An implausible step is a discontinuity; hold time for this sample.
                Jumped = true;
                JumpPending = true;
                step = 0;
            }
            // Pause time accumulates in frame seconds, so Paused turns true after one second of
            // wall frames with no sim-time progress.
            if (step < 1e-4) stillSec += frameDt; else stillSec = 0;
            Paused = stillSec >= PauseSeconds;
            // Small backward steps are dropped, so Now never decreases.
            if (step < 0) step = 0;
        }
        lastSimTicks = simTicks;
        Now += TimeSpan.FromSeconds(step);
        return Now;
    }
}
