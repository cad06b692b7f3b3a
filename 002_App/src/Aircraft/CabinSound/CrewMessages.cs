using System;
using System.Collections.Generic;
using System.Linq;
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
public sealed record ApproachProcedure(string Name, int Type, double? MissedApproachFt);

/// <summary>A checklist: its items, when it is due and enabled, and the flow done before it is read.</summary>
public sealed class ChecklistDefinition
{
    public ChecklistDefinition(string id, string name, ChecklistType type, string title, ChecklistChallenge[] items)
    {
        Id = id;
        Name = name;
        Type = type;
        Title = title;
        Items = items;
    }

    public string Id { get; }
    public string Name { get; }
    public ChecklistType Type { get; }
    public string Title { get; }
    public ChecklistChallenge[] Items { get; }
    public Func<AircraftState, FlightPhase, FlightProgress, bool>? Due { get; init; }
    public Func<FlightProgress, bool> Enabled { get; init; } = _ => true;
    public ChecklistStep[] Flow { get; init; } = Array.Empty<ChecklistStep>();
    public bool InSequence { get; init; }
}

/// <summary>One checklist item: challenge, response, how it is checked, and what the first officer does for it.</summary>
public sealed record ChecklistChallenge(string Challenge, string Response, ItemCheck Check)
{
    public ChecklistStep[]? Do { get; init; }
    public Func<FlightProgress, ChecklistStep[]>? DoBy { get; init; }
    public Func<AircraftState, FlightProgress, string>? Verify { get; init; }
    public Func<AircraftState, FlightProgress, string>? WaitFor { get; init; }
    public Func<AircraftState, FlightProgress, string>? Note { get; init; }
    public Func<AircraftState, FlightProgress, string>? HoldSayDynamic { get; init; }
    public Func<AircraftState, FlightProgress, string>? Instead { get; init; }
    public Func<AircraftState, string>? Answer { get; init; }
    public Func<AircraftState, string>? HoldSay { get; init; }
    public string[] Options { get; init; } = Array.Empty<string>();
    public string? WaitSay { get; init; }
    public TimeSpan? HoldAfter { get; init; }
    public Func<AircraftState, FlightProgress, bool>? When { get; init; }
    public Func<AircraftState, FlightProgress, bool>? Applies { get; init; }
    public (string, Func<AircraftState, FlightProgress, List<string>>)? Brief { get; init; }

    /// <summary>The response said for this state: the dynamic answer when there is one.</summary>
    public string ResponseFor(AircraftState state) => Answer?.Invoke(state) ?? Response;

    /// <summary>The switch steps the first officer sets for this item.</summary>
    public IEnumerable<ChecklistStep> Steps(FlightProgress context) => DoBy?.Invoke(context) ?? Do ?? Enumerable.Empty<ChecklistStep>();
}

/// <summary>Whether the other cabin add-on runs beside the crew's own cabin.</summary>
public sealed class CabinAddonAdvisor
{
    public bool Running { get; set; }
}

/// <summary>Held by CopilotSession; nothing reads it yet.</summary>
public sealed class CompressionTracker
{
}
