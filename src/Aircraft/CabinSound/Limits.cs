using System;
using App.Text;

namespace Aircraft.CabinSound;

/// <summary>The engine selectors' targets and the limits a saved airborne flight is resumed within.</summary>
public static class Limits
{
    public static readonly TimeSpan AirborneStaleAfter = TimeSpan.FromHours(12);

    /// <summary>A selector stays at 2 only while the aircraft is within limits; otherwise it goes to 0.</summary>
    public static int SelectorTarget(AircraftState s, string name) => s.ReadSwitch(name) == 2 && IsWithinLimits(s) ? 2 : 0;

    public static int CenterSelectorTarget(AircraftState s, string name) => SelectorTarget(s, name);

    /// <summary>The reading the arrival selectors are checked against is 10 or lower.</summary>
    public static bool IsWithinLimits(AircraftState s) => s.Has(StringTable.LoadString1390()) && s[StringTable.LoadString1390()] <= 10d;
}
