using System;
using System.Collections.Generic;
using System.Linq;
using App.Text;
using ZalmeVex.Core;

namespace Aircraft.CabinSound;

/// <summary>
/// Flap and gear prompts on the approach leg. A prompt is remembered the first time it is due and
/// marked done once its setting is made.
/// </summary>
public sealed class ApproachCallouts
{
    /// <summary>Radio altitude above which the distance fallback no longer prompts.</summary>
    public const double MaxRadioAltitude = 5000;

    /// <summary>
    /// Due takes the owning instance so rules can read approach state and update the hysteresis
    /// flag; Satisfied depends on the aircraft state alone.
    /// </summary>
    private sealed record CalloutRule(string Id, string Text, double MaxIas, Func<ApproachCallouts, AircraftState, bool> Due, Func<AircraftState, bool> Satisfied);

    private readonly Dictionary<string, ApproachCallout> _prompted = [];
    private bool _belowRemained;

    /// <summary>
    /// Order matters: Evaluate walks these in sequence and stops at the first one not yet
    /// satisfied, so a later flap prompt can never show before an earlier one is made.
    /// </summary>
    private static readonly CalloutRule[] Periphery =
    [
        new(StringTable.LoadString52(), StringTable.LoadString53(), 225, (s, a) => s.IsLowerAuthority(a), static a => a.FlapIndex >= 1),
        new(StringTable.LoadString54(), StringTable.LoadString55(), 210, (s, a) => a.LocReceived && (CopilotSession.IsLocalizerLocked(a) || !a.IsBound(StringTable.LoadString45()) || a[StringTable.LoadString45()] <= 15) || s.ShouldPrompt(a, 6, 15), static a => a.FlapIndex >= 2),
        new(StringTable.LoadString56(), StringTable.LoadString57(), 210, (s, a) => s.HasGlideslope is not false && a.LateralMode == 6 || s.ShouldPrompt(a, 5, 11), static a => a.FlapIndex >= 3),
        new(StringTable.LoadString46(), StringTable.LoadString58(), 185, (s, a) => a.VerticalMode == 7 || s.ShouldPrompt(a, 3, 9), static a => a.FlapIndex >= 4)
    ];

    private static readonly CalloutRule Gear =
        new(StringTable.LoadString59(), StringTable.LoadString60(), 200, (s, a) => a.VerticalMode == 7 || IsOnGlideslope(a) && a.LateralMode == 6 || s.ShouldPrompt(a, 3, 9), static a => a.GearDown);

    public bool? IsIls { get; set; }

    public bool? HasGlideslope { get; set; }

    public double? FafDistanceNm { get; set; }

    public bool PastFaf { get; set; }

    public bool FmsReports { get; set; }

    public static bool IsOnGlideslope(AircraftState s) => s.GsReceived && Math.Abs(s.GsNeedle) <= 60;

    /// <summary>
    /// Distance gate: inside <paramref name="fafNm"/> of the FAF, or past it; without a FAF distance,
    /// within <paramref name="postFafNm"/> on the DME while low enough.
    /// </summary>
    private bool ShouldPrompt(AircraftState s, double fafNm, double postFafNm)
    {
        // With an ILS glideslope being received, the distance fallback is suppressed and only the
        // mode-based triggers prompt.
        if (IsIls is true && HasGlideslope is not false && s.GsReceived)
            return false;
        if (PastFaf)
            return true;
        if (FafDistanceNm is { } fix)
            return fix <= fafNm;
        // Last resort with no FAF distance: the DME value must be bound and within range, the FMS
        // must not be reporting, and a missing or NaN radio altitude still passes.
        return !FmsReports && s.IsBound(StringTable.LoadString45()) && s[StringTable.LoadString45()] <= postFafNm && !(s.RadioAlt > MaxRadioAltitude);
    }

    /// <summary>True at or below 250 kt; once true it holds up to 260 kt.</summary>
    private bool IsLowerAuthority(AircraftState s) => _belowRemained = !(s.Ias > (_belowRemained ? 260 : 250));

    /// <summary>Prompts that have fired, with Done set once their setting was made.</summary>
    public IReadOnlyCollection<ApproachCallout> Prompts => _prompted.Values;

    /// <summary>Most urgent unsatisfied prompt on the approach leg, or null.</summary>
    public ApproachCallout? Current { get; private set; }

    /// <summary>The next setting to come when nothing is due right now, or null.</summary>
    public string? ComingUp { get; private set; }

    public ApproachCallout? Evaluate(AircraftState s, FlightPhase phase)
    {
        Current = null;
        ComingUp = null;
        // Climbing faster than 500 fpm counts as off the approach, so nothing is prompted and any
        // previous Current is cleared.
        if (phase != FlightPhase.Approach || s.VerticalSpeed > 500)
            return null;

        ApproachCallout? flaps = null;
        foreach (var rule in Periphery)
        {
            if (rule.Satisfied(s))
            {
                MarkDone(rule, s);
                continue;
            }

            if (rule.Due(this, s))
                flaps = Remember(rule, s);
            // Stops at the first unsatisfied rule whether or not it is due, so only one flap
            // prompt is considered per pass.
            break;
        }

        ApproachCallout? gear = null;
        if (Gear.Satisfied(s))
            MarkDone(Gear, s);
        else if (Gear.Due(this, s))
            gear = Remember(Gear, s);

        if (gear is null && flaps is null)
        {
            var next = Periphery.FirstOrDefault(rule => !rule.Satisfied(s));
            // Once the last flap step or every flap step is set, the gear becomes the next item
            // unless it is already down.
            if (next is null || next.Id == StringTable.LoadString46())
                ComingUp = Gear.Satisfied(s) ? next?.Text.Substring(StringTable.LoadString47().Length) : StringTable.LoadString48();
            else
                ComingUp = next.Text.Substring(StringTable.LoadString47().Length);
        }

        // Flaps win over a due gear prompt only while below the third flap step, before the FAF
        // and with a flap prompt pending; otherwise the gear prompt takes priority.
        Current = gear is null || s.FlapIndex < 3 && flaps is not null && !PastFaf ? flaps ?? gear : gear;
        return Current;
    }

    /// <summary>Clears all prompts and the approach state for a new arrival.</summary>
    public void Reset()
    {
        _prompted.Clear();
        PastFaf = false;
        Current = null;
        FafDistanceNm = null;
        // Also drops the speed hysteresis so the next arrival starts with the lower 250 kt
        // threshold.
        _belowRemained = false;
    }

    private ApproachCallout Remember(CalloutRule rule, AircraftState s)
    {
        var text = s.Ias > rule.MaxIas
            ? rule.Text + StringTable.LoadString49() + rule.MaxIas.ToString(StringTable.LoadString50()) + StringTable.LoadString51()
            : rule.Text;

        // The first trigger time is kept; later passes only refresh the text, for example adding
        // the speed limit once IAS exceeds MaxIas.
        if (!_prompted.ContainsKey(rule.Id))
            _prompted[rule.Id] = new ApproachCallout(s.TimeUtc, rule.Id, text, null);
        // Returns a copy with the current text, while the stored entry keeps the text it had when
        // first prompted.
        return _prompted[rule.Id] with
        {
            Text = text
        };
    }

    private void MarkDone(CalloutRule rule, AircraftState s)
    {
        // Only prompts that were shown get marked, and only once, so Done holds the first time the
        // setting was seen.
        if (!_prompted.TryGetValue(rule.Id, out var call) || call.Done.HasValue)
            return;
        _prompted[rule.Id] = call with
        {
            Done = s.TimeUtc
        };
    }
}
