using System;
using System.Collections.Generic;

namespace Aircraft.CabinSound;

/// <summary>The flight plan as FlightPlanParser reads it from a SimBrief plan.</summary>
public partial class FlightPlan
{
    /// <summary>
    /// Each nullable member stays null unless the parser sets it. The name suffix gives the unit:
    /// Ft, Nm, Lb, Kt or S.
    /// </summary>
    public string? Origin { get; init; }
    public string? Destination { get; init; }
    public string? Alternate { get; init; }
    public string? OriginRunway { get; init; }
    public string? DestinationRunway { get; init; }
    public double? OriginElevationFt { get; init; }
    public double? DestinationElevationFt { get; init; }
    public double? InitialAltitudeFt { get; init; }
    public string? Sid { get; init; }
    public string? Star { get; init; }
    public double? OriginLat { get; init; }
    public double? OriginLon { get; init; }
    public double? DestinationLat { get; init; }
    public double? DestinationLon { get; init; }
    public double? AlternateLat { get; init; }
    public double? AlternateLon { get; init; }
    public string? Route { get; init; }
    public double? RouteDistanceNm { get; init; }
    public string? PlanText { get; init; }
    public string? CruiseProfile { get; init; }
    public string? CostIndex { get; init; }
    public int? AvgWindDirection { get; init; }
    public int? AvgWindSpeedKt { get; init; }
    public int? WindComponentKt { get; init; }
    public bool PlanUnitsKg { get; init; }
    public double? BlockFuelLb { get; init; }
    public double? TakeoffFuelLb { get; init; }
    public double? MinTakeoffFuelLb { get; init; }
    public double? TripBurnLb { get; init; }
    public double? ReserveLb { get; init; }
    public double? LandingFuelLb { get; init; }
    public double? ZeroFuelWeightLb { get; init; }
    public double? TakeoffWeightLb { get; init; }
    public double? LandingWeightLb { get; init; }
    public double? PayloadLb { get; init; }
    public int? Passengers { get; init; }
    public double? EnrouteTimeS { get; init; }
    public string? BlockTime { get; init; }
    public string? Callsign { get; init; }
    public string? Registration { get; init; }
    public string? OriginMetar { get; init; }
    public string? DestinationMetar { get; init; }
    public string? AlternateMetar { get; init; }
    /// <summary>
    /// Both lists default to empty arrays, so reading them without setting them in an initializer
    /// never gives null.
    /// </summary>
    public IReadOnlyList<PlanFix> Fixes { get; init; } = Array.Empty<PlanFix>();
    public IReadOnlyList<PlanStep> Steps { get; init; } = Array.Empty<PlanStep>();
    public int DroppedSteps { get; init; }
    public long? Generated { get; init; }

    /// <summary>The fixes the route chart and leg progress run along.</summary>
    public IReadOnlyList<PlanFix> RouteFixes => Fixes;

    /// <summary>
    /// Hours are not wrapped at 24 and minutes are truncated. 5430 s gives "1:30", and 90000 s
    /// gives "25:00".
    /// </summary>
    public string? EnrouteText => EnrouteTimeS is { } s ? $"{(int)(s / 3600)}:{(int)(s % 3600 / 60):00}" : null;

    /// <summary>
    /// Math.Round rounds halves to even, and the value is padded to three digits. 35050 ft gives
    /// "FL350", 35150 ft gives "FL352", and 5000 ft gives "FL050".
    /// </summary>
    public string? InitialLevelText => InitialAltitudeFt is { } a ? $"FL{Math.Round(a / 100):000}" : null;

    /// <summary>
    /// The sign is always shown except on zero. 12 gives "+12 kt", -7 gives "-7 kt", and 0 gives "0
    /// kt".
    /// </summary>
    public string? WindComponentText => WindComponentKt is { } w ? $"{w:+0;-0;0} kt" : null;
}

/// <summary>A navlog fix; TimeTotalS is the planned time from departure.</summary>
public sealed record PlanFix(string Ident, double Lat, double Lon, double AltitudeFt, string Stage, string? Airway,
    bool SidStar, double? FuelOnboardLb, double? TimeTotalS, double? FuelMinLb);

/// <summary>A planned step climb: the level, the fix it starts at (FixIndex -1 when off the plan) and a note.</summary>
public sealed record PlanStep(int FlightLevel, string Fix, int FixIndex, string? Note);
