using System;
using System.Collections.Generic;
using System.Linq;
using App.Text;
using ZalmeVex.Core;

namespace Aircraft.CabinSound;

/// <summary>A line the crew says (or, Silent, only logs).</summary>
public sealed record CalloutMessage(TimeSpan TimeUtc, Speaker Speaker, string Id, string Text)
{
    public bool Silent { get; init; }
}

/// <summary>A switch the first officer sets: the switch, its target and the code sent to the simulator.</summary>
public sealed record FoCommand(TimeSpan TimeUtc, string Switch, int Target, string Code, string Text);

/// <summary>An ATC uplink as UplinkParser reads it; Min is the message id an answer goes to.</summary>
public sealed record ClearanceMessage(TimeSpan TimeUtc, string From, string Text, int? DistanceNm, string? Phase, UplinkKind Kind, int? LevelFt)
{
    public int? Min { get; init; }

    public bool NeedsAnswer => Min is not null;

    public bool IsClearance => Kind is UplinkKind.Climb or UplinkKind.Descend or UplinkKind.Maintain;
}

/// <summary>Wind and altimeter of a weather report.</summary>
public sealed record WindReport(int? WindDirection, int? WindSpeed, int? WindGust, double? Qnh);

/// <summary>What the take-off and approach briefings are built from.</summary>
public sealed class Briefing
{
    public string? Departure { get; set; }
    public string? Destination { get; set; }
    public string? TakeoffRunway { get; set; }
    public string? Sid { get; set; }
    public string? Approach { get; set; }
    public string? FmsApproach { get; set; }
    public string? ArrPerfRunway { get; set; }
    public string? RunwayOverride { get; set; }
    public string? Autobrake { get; set; }
    public string? TakeoffFlaps { get; set; }
    public double? MagVarEast { get; set; }
    public double? Minimums { get; set; }
    public double? MissedApproachAltitude { get; set; }
    public double? InitialAltitude { get; set; }
    public double? GlideslopeAngle { get; set; }
    public double? ArrPerfQnh { get; set; }
    public int? DestinationOatC { get; set; }
    public int? ArrPerfOatC { get; set; }
    public List<string> DepartureHazards { get; set; } = new();
    public List<string> DestinationHazards { get; set; } = new();
    public WindReport? DepartureWeather { get; set; }
    public WindReport? DestinationWeather { get; set; }
}

/// <summary>An approach of the destination's navdata: its name, type code and missed-approach altitude.</summary>
public sealed record ApproachProcedure(string Name, int Type, double? MissedApproachFt)
{
    /// <summary>The approaches of the hub's airport message; null when it lists none.</summary>
    public static List<ApproachProcedure>? Parse(string json)
    {
        using var document = System.Text.Json.JsonDocument.Parse(json);
        if (!document.RootElement.TryGetProperty(StringTable.ApproachesField(), out var list) || list.ValueKind != System.Text.Json.JsonValueKind.Array)
            return null;
        return list.EnumerateArray()
            .Where(item => item.TryGetProperty(StringTable.ApproachNameField(), out var name) && name.ValueKind == System.Text.Json.JsonValueKind.String)
            .Select(item => new ApproachProcedure(item.GetProperty(StringTable.ApproachNameField()).GetString()!,
                item.TryGetProperty(StringTable.ApproachTypeField(), out var type) && type.TryGetInt32(out int kind) ? kind : 0,
                item.TryGetProperty(StringTable.MissedAltitudeField(), out var missed) && missed.TryGetDouble(out double feet) ? feet : null))
            .ToList();
    }
}

/// <summary>Whether the other cabin add-on runs beside the crew's own cabin.</summary>
public sealed class CabinAddonAdvisor
{
    public bool Running { get; set; }
}
