/*
 * Holds one timestamped set of named simulator values and turns them into typed readings. Every
 * lookup goes through the indexer, which yields NaN for an absent name. The typed properties then
 * map that NaN to false, zero or null depending on their type. Boolean readings treat a value
 * above 0.5 as set, and integer readings either round or truncate. A block of alias members
 * forwards to the same checks and rounding under other names, and the static helpers measure time
 * of day across midnight.
 */
using System;
using System.Collections.Generic;
using App.Text;

namespace Aircraft.CabinSound;

/// <summary>
/// Snapshot of the simulator variables at one point in time, with typed
/// getters for the values the rest of the program reads.
/// </summary>
public sealed class AircraftState
{
    private readonly IReadOnlyDictionary<string, double> values;

    public AircraftState(TimeSpan timeUtc, IReadOnlyDictionary<string, double> values)
    {
        this.TimeUtc = timeUtc;
        this.values = values;
    }

    public TimeSpan TimeUtc { get; }

    /// <summary>
    /// Time from <paramref name="recordedStart"/> to <paramref name="wallClockNow"/>;
    /// a negative difference is taken to cross midnight and gets one day added.
    /// </summary>
    public static TimeSpan WrappedTimeDifference(TimeSpan recordedStart, TimeSpan wallClockNow)
    {
        var difference = wallClockNow - recordedStart;
        // For example, start 23:50 and now 00:10 give minus 23:40, and adding one day gives 00:20.
        return difference < TimeSpan.Zero ? difference + TimeSpan.FromDays(1) : difference;
    }

    /// <summary>
    /// With no recorded start the result is null rather than a zero span.
    /// </summary>
    public static TimeSpan? WrappedTimeDifference(TimeSpan? recordedStart, TimeSpan wallClockNow)
        => recordedStart is { } recorded ? WrappedTimeDifference(recorded, wallClockNow) : null;

    /// <summary>
    /// Value of <paramref name="key"/>, or NaN when the variable is not present.
    /// </summary>
    public double this[string key] =>
        values.TryGetValue(key, out var value) ? value : double.NaN;

    /// <summary>
    /// A name stored with a NaN value fails this check the same way as a missing name.
    /// </summary>
    public bool HasValidValue(string key) =>
        values.ContainsKey(key) && !double.IsNaN(values[key]);

    public IEnumerable<string> GetVariableNames() => values.Keys;

    // The names the crew's files read the same checks under.
    public bool Has(string key) => HasValidValue(key);
    public bool IsBound(string key) => HasValidValue(key);
    public bool Contains(string key) => HasValidValue(key);
    public bool HasVar(string key) => HasValidValue(key);
    public bool HasVariable(string key) => HasValidValue(key);
    public bool Valid(string key) => HasValidValue(key);
    public int? ReadSwitch(string key) => GetRoundedValue(key);
    public int? SwitchPosition(string key) => GetRoundedValue(key);
    public int? GetSwitch(string key) => GetRoundedValue(key);
    public int? GetInt(string key) => GetRoundedValue(key);
    public int? IntOrNull(string key) => GetRoundedValue(key);
    public double Ias => IndicatedAirspeed;
    public double Epr1 => EnginePressureRatio1;
    public static TimeSpan Elapsed(TimeSpan recordedStart, TimeSpan wallClockNow) => WrappedTimeDifference(recordedStart, wallClockNow);

    public double IndicatedAirspeed => this[StringTable.LoadString0()];
    public double GroundSpeed => this[StringTable.LoadString1()];
    public double RadioAlt => this[StringTable.LoadString2()];
    public double Altitude => this[StringTable.LoadString3()];
    public double VerticalSpeed => this[StringTable.LoadString4()];
    /// <summary>
    /// Comparisons with NaN are false, so each flag like this reads false when its variable is
    /// missing.
    /// </summary>
    public bool OnGround => this[StringTable.LoadString5()] > 0.5;
    public bool GearDown => this[StringTable.LoadString6()] > 0.5;
    /// <summary>
    /// Missing becomes 0, and the value is rounded, so 2.6 gives flap index 3.
    /// </summary>
    public int FlapIndex => (int)Math.Round(ValueOrZero(StringTable.LoadString7()));
    public bool Autopilot => this[StringTable.LoadString8()] > 0.5;
    public double EnginePressureRatio1 => this[StringTable.LoadString9()];
    public double DisplayedEpr1 => this[StringTable.LoadString10()];
    public double SelectedAltitude => this[StringTable.LoadString11()];
    public double SimRate => this[StringTable.LoadString12()];
    public bool LocReceived => this[StringTable.LoadString13()] > 0.5;
    public bool GsReceived => this[StringTable.LoadString14()] > 0.5;
    public double LocNeedle => this[StringTable.LoadString15()];
    public double GsNeedle => this[StringTable.LoadString16()];
    public bool ParkingBrake => this[StringTable.LoadString17()] > 0.5;

    /// <summary>
    /// True if either of the first two flags is set or the third value exceeds 50.
    /// </summary>
    public bool EnginesRunning =>
        this[StringTable.LoadString18()] > 0.5 ||
        this[StringTable.LoadString19()] > 0.5 ||
        this[StringTable.LoadString20()] > 50.0;

    /// <summary>
    /// These casts truncate rather than round, so 2.9 gives 2 and a missing value gives 0.
    /// </summary>
    public int LateralMode => (int)ValueOrZero(StringTable.LoadString21());
    public int VerticalMode => (int)ValueOrZero(StringTable.LoadString22());
    public int FmsPhase => (int)ValueOrZero(StringTable.LoadString23());
    public bool OnRunway => this[StringTable.LoadString24()] > 0.5;
    public bool ReverseSelected => this[StringTable.LoadString25()] > 0.5;
    public bool GroundSpoilersDeployed => this[StringTable.LoadString26()] > 0.5 || this[StringTable.LoadString27()] > 0.5;
    public double TodDistanceNm => this[StringTable.LoadString28()];
    public double DestinationElevation => this[StringTable.LoadString29()];

    /// <summary>
    /// All four terms must hold, but the last is written as a negation, so a missing LoadString30
    /// value (NaN) does not block the result.
    /// </summary>
    public bool BothEnginesRunning =>
        this[StringTable.LoadString18()] > 0.5 && this[StringTable.LoadString19()] > 0.5 &&
        this[StringTable.LoadString20()] > 55.0 && !(this[StringTable.LoadString30()] <= 55.0);

    /// <summary>
    /// Every term is negated, so variables that are missing count as stopped.
    /// </summary>
    public bool EnginesStopped =>
        !(this[StringTable.LoadString18()] > 0.5) && !(this[StringTable.LoadString19()] > 0.5) &&
        !(this[StringTable.LoadString20()] > 20.0) && !(this[StringTable.LoadString30()] > 20.0);

    /// <summary>
    /// Value of <paramref name="key"/> rounded to an integer, or null when it is not present.
    /// </summary>
    public int? GetRoundedValue(string key)
    {
        var value = this[key];
        // Math.Round defaults to rounding halves to even, so 2.5 gives 2 and 3.5 gives 4.
        return double.IsNaN(value) ? (int?)null : (int)Math.Round(value);
    }

    private double ValueOrZero(string key)
    {
        var value = this[key];
        return double.IsNaN(value) ? 0.0 : value;
    }
}
