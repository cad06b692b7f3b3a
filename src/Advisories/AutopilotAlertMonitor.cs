/*
 * Watches aircraft state samples while the aircraft is airborne with the autopilot engaged, and
 * reports when pitch or roll passes fixed limits or keeps swinging back and forth. Evaluate is the
 * single entry point. It first checks flight conditions, then tests the absolute limits in
 * priority order, then feeds the two trend trackers, and stores the text of the latest detection
 * in Why. The trackers and the last detection time persist between calls, so samples are expected
 * in time order.
 */
using System;
using System.Collections.Generic;
using Aircraft.CabinSound;
using App.Text;

namespace Advisories;

public sealed class AutopilotAlertMonitor
{
    public const double PitchLimit = 35d;
    public const double RollLimit = 22d;
    public const double SinkLimit = 12d;
    public const double PitchTrendDelta = 6d;
    public const double RollTrendDelta = 3d;
    public const int MinCrossings = 3;

    public static readonly TimeSpan TrendWindow = TimeSpan.FromSeconds(10d);
    public static readonly TimeSpan AlertCooldown = TimeSpan.FromMinutes(2d);

    private readonly TrendTracker _pitchTracker = new TrendTracker();
    private readonly TrendTracker _rollTracker = new TrendTracker();
    /// <summary>
    /// Time of the most recent detection, including ones suppressed by cooldown; null until the
    /// first detection.
    /// </summary>
    private TimeSpan? _lastAlertTime;

    public string Why { get; private set; }

    public bool IsInCooldown(AircraftState state)
    {
        if (_lastAlertTime.HasValue)
        {
            // A sample dated two minutes or more after the last detection ends the cooldown.
            return state.TimeUtc - _lastAlertTime.GetValueOrDefault() < AlertCooldown;
        }
        return false;
    }

    public bool Evaluate(AircraftState state)
    {
        // If any condition fails, both trackers are cleared, so an oscillation must build up again
        // from fresh samples once the conditions hold.
        bool active = !state.OnGround
            && state[StringTable.LoadString12()] > 1.01
            && state.Autopilot
            && state.HasValidValue(StringTable.hw())
            && state.HasValidValue(StringTable.RX())
            && !(state.RadioAlt < 1000d);
        if (!active)
        {
            ResetTracker(_pitchTracker);
            ResetTracker(_rollTracker);
            return false;
        }

        double pitch = state[StringTable.hw()];
        // Roll is negated, so RollLimit applies to one side and SinkLimit to the other.
        double roll = -state[StringTable.RX()];
        string reason;

        if (Math.Abs(pitch) > PitchLimit)
        {
            reason = StringTable.GetString3643()
                + Math.Abs(pitch).ToString(StringTable.LoadString50())
                + StringTable.VW();
        }
        else if (roll > RollLimit)
        {
            reason = StringTable.GetString3640()
                + roll.ToString(StringTable.LoadString50())
                + StringTable.GetString3642();
        }
        else if (-roll > SinkLimit)
        {
            reason = StringTable.GetString3640()
                + (-roll).ToString(StringTable.LoadString50())
                + StringTable.GetString3641();
        }
        else if (UpdateTracker(_pitchTracker, pitch, PitchTrendDelta, state.TimeUtc))
        {
            reason = StringTable.GetString3639();
        }
        else if (UpdateTracker(_rollTracker, roll, RollTrendDelta, state.TimeUtc))
        {
            reason = StringTable.GetString3638();
        }
        else
        {
            reason = null;
        }

        if (reason == null)
        {
            return false;
        }

        bool shouldAlert = !IsInCooldown(state);
        // The time is recorded even during cooldown, so a condition that keeps recurring keeps
        // extending the cooldown, and Why still holds the newest reason.
        _lastAlertTime = state.TimeUtc;
        Why = reason;
        ResetTracker(_pitchTracker);
        ResetTracker(_rollTracker);
        return shouldAlert;
    }

    /// <summary>
    /// Follows the value's running extreme and counts a crossing each time the value reverses by at
    /// least minDelta. For example, pitch 0, 8, 1, 9, 2 within 10 seconds with a delta of 6
    /// reverses at 1, 9 and 2, giving three crossings, so it returns true.
    /// </summary>
    private static bool UpdateTracker(TrendTracker tracker, double value, double minDelta, TimeSpan now)
    {
        // Crossings older than TrendWindow are dropped before counting.
        while (tracker.CrossingTimes.Count > 0 && now - tracker.CrossingTimes.Peek() > TrendWindow)
        {
            tracker.CrossingTimes.Dequeue();
        }

        if (double.IsNaN(tracker.LastValue))
        {
            tracker.LastValue = value;
            return false;
        }

        if (tracker.Direction >= 0 && value > tracker.LastValue)
        {
            tracker.LastValue = value;
            tracker.Direction = 1;
            return false;
        }

        if (tracker.Direction <= 0 && value < tracker.LastValue)
        {
            tracker.LastValue = value;
            tracker.Direction = -1;
            return false;
        }

        // Smaller moves against the current direction are ignored, and LastValue stays at the
        // extreme.
        if (Math.Abs(value - tracker.LastValue) >= minDelta)
        {
            if (tracker.Direction != 0)
            {
                tracker.CrossingTimes.Enqueue(now);
            }
            tracker.Direction = value > tracker.LastValue ? 1 : -1;
            tracker.LastValue = value;
        }

        return tracker.CrossingTimes.Count >= MinCrossings;
    }

    private static void ResetTracker(TrendTracker tracker)
    {
        tracker.LastValue = double.NaN;
        tracker.Direction = 0;
        tracker.CrossingTimes.Clear();
    }

    private sealed class TrendTracker
    {
        public int Direction;
        public double LastValue = double.NaN;
        public readonly Queue<TimeSpan> CrossingTimes = new Queue<TimeSpan>();
    }
}
