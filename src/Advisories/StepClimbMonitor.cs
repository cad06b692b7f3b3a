/*
 * Emits acC codes while the LoadString12 value is above 1.01 and acb codes to bring it back to the
 * recorded level, driven by the reason string ResolveReason produces. Update runs two phases,
 * slowing and restoring, each limited to 15 s and throttled to one code per second. Codes
 * accumulate in Codes and transitions in Log; nothing here removes them. Wall supplies the clock
 * for all timing.
 */
using System;
using System.Collections.Generic;
using Aircraft.CabinSound;
using App.Text;

namespace Advisories;

public sealed class StepClimbMonitor {
    public const double ClimbWindowSeconds = 15;

    public bool Enabled { get; set; } = true;

    public Func<AircraftState, TimeSpan> Wall { get; set; } = static s => s.TimeUtc;

    public string Reason { get; private set; }
    public const string StepClimbTag = "step climb";

    private double restoreRate;
    private string slowReason;
    private bool restoring;
    private TimeSpan restoreStart;
    private TimeSpan? lastRestoreCode;
    private bool slowing;
    private TimeSpan? lastSlowCode;
    private TimeSpan slowStart;
    private readonly List<string> codes = [];
    private readonly List<string> log = [];

    public List<string> Codes => codes;

    public List<string> Log => log;

    /// <summary>
    /// Checks run in order and the first match wins: ground, custom text, priority, descending,
    /// climbing, level-off, then the LoadString28 test. With LoadString28 at 2 and ground speed
    /// 480, 2 / 480 * 60 = 0.25 ≤ 15 gives aCz; at 200 the result is 25 and null is returned.
    /// </summary>
    public static string ResolveReason(AircraftState state, bool climbing, bool descending, bool levelOff, bool priority = false, string customText = null) {
        if (state.OnGround) return null;

        if (customText != null) return StringTable.aCX() + customText + StringTable.LoadString133();

        if (priority) return StringTable.aCx();

        if (descending) return StringTable.aCY();

        if (climbing) return StringTable.aCy();

        if (levelOff) return StringTable.aCZ();

        if (state.HasValidValue(StringTable.LoadString28()) && state[StringTable.LoadString28()] > 0 && state.GroundSpeed > 50
            && state[StringTable.LoadString28()] / state.GroundSpeed * 60 <= ClimbWindowSeconds) return StringTable.aCz();

        return null;
    }

    /// <summary>
    /// A restore starts only when the reason clears after a climbing (aCy) slowdown while still
    /// enabled, so disabling forces the reason to null but never starts a restore.
    /// </summary>
    public void Update(AircraftState state, string reason) {
        if (!Enabled) reason = null;
        var turn = !state.HasValidValue(StringTable.LoadString8()) || state.Autopilot;
        var now = Wall(state);

        if (reason != Reason) {
            if (reason != null) {
                restoring = false;
                if (state[StringTable.LoadString12()] > 1.01) {
                    slowing = true;
                    slowStart = now;
                    // Capped at 4: a value of 6 records 4 as the level a later restore aims for.
                    restoreRate = Math.Min(state[StringTable.LoadString12()], 4);
                    slowReason = reason;
                    Log.Add(StringTable.acA() + reason);
                }
            } else if (Enabled && Reason == StringTable.aCy() && slowReason == StringTable.aCy()
                       && !state.OnGround && turn && restoreRate > 1.01 && state[StringTable.LoadString12()] < restoreRate - 0.01) {
                slowing = false;
                restoring = true;
                restoreStart = now;
                lastRestoreCode = null;
                Log.Add(StringTable.aca() + restoreRate.ToString(StringTable.Wn())
                        + StringTable.acB());
            }

            if (reason == null) {
                slowReason = null;
            }

            Reason = reason;
        }

        if (restoring) {
            // With restoreRate 4, a value of 3.995 reaches the 3.99 threshold and ends the
            // restore; so does turn becoming false, landing, or exceeding 15 s.
            if (state[StringTable.LoadString12()] >= restoreRate - 0.01
                || !turn || state.OnGround
                || now - restoreStart > TimeSpan.FromSeconds(15)) {
                restoring = false;
                return;
            }

            // lastRestoreCode was nulled at restore start, so the first acb is immediate and later
            // ones come at most once per second.
            if (lastRestoreCode is { } last && now - last < TimeSpan.FromSeconds(1)) return;

            Codes.Add(StringTable.acb());
            lastRestoreCode = now;
        } else if (slowing) {
            if (!(state[StringTable.LoadString12()] > 1.01) || now - slowStart > TimeSpan.FromSeconds(15)) {
                slowing = false;
                return;
            }

            if (lastSlowCode is { } last && now - last < TimeSpan.FromSeconds(1)) return;

            Codes.Add(StringTable.acC());
            lastSlowCode = now;
        }
    }

    /// <summary>
    /// Lazily halves the value while it is above 1.01, at most eight times, yielding acC each time.
    /// A value of 4 gives two codes (4, then 2, stopping at 1), and very large values give eight.
    /// The state is read on first enumeration.
    /// </summary>
    public IEnumerable<string> GenerateCodes(AircraftState state) {
        var directive = state[StringTable.LoadString12()];
        for (var t = 0; t < 8 && directive > 1.01; t++) {
            directive /= 2;
            yield return StringTable.acC();
        }
    }
}
