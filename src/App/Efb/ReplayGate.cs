using System;
using Aircraft.CabinSound;
using App.Text;

namespace App.Efb;
/// <summary>
/// Decides whether queued messages for <see cref="MessageBuffer"/> are held back,
/// from the aircraft state and the time the user last spoke.
/// </summary>
public sealed class ReplayGate
{
    private TimeSpan? aIDrain, userSpoke;
    /// <summary>
    /// Records that the user spoke the given text at the given time.
    /// </summary>
    public void Record(string txt, TimeSpan t) {
        // The drain end only moves forward, so a short phrase spoken after a long one does not
        // shorten the hold.
        var v = t + EstimateDuration(txt);
        if (aIDrain == null || v > aIDrain) {
            aIDrain = v;
        }
        userSpoke = t;
    }
    /// <summary>
    /// Whether queued messages are held for this state.
    /// </summary>
    public bool
    ShouldHold(AircraftState r) {
        if (r[StringTable.uw()] > 0.5 || r[StringTable.uX()] > 0.5)
            return true;

        if (r[StringTable.ux()] > 0.5 || r[StringTable.uY()] > 0.5)
            return true;

        // With no recorded speech aIDrain is null, the comparison is false, and this check never
        // holds.
        if (r.TimeUtc < aIDrain) // still within the user's speech
            return true;

        if (r[StringTable.uy()] > 0.5 || r[StringTable.uZ()] > 0.5) {
            var c = userSpoke;
            // Holds for these states only if the user spoke within the last 20 seconds; without
            // any recorded speech it falls through to false.
            if(c != null) return r.TimeUtc - c <= HoldWindow;
        }
        return false;
    }
    public readonly static TimeSpan HoldWindow =         TimeSpan.FromSeconds(20);
    /// <summary>
    /// Approx the spoken time for a message.
    /// </summary>
    public static TimeSpan
    EstimateDuration(string txt) => TimeSpan.FromSeconds(
            txt.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length / 2.5 + 1);
}
