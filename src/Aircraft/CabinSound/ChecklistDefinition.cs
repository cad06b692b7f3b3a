using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeVex.Core;

namespace Aircraft.CabinSound;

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
