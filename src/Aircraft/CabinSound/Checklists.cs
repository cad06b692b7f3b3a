/*
 * Immutable records for checklists and their items, compared by value, with no behaviour of their
 * own.
 */
using System.Collections.Generic;
using ZalmeVex.Core;

namespace Aircraft.CabinSound;

public sealed record ChecklistItem(string ChecklistId, int Index, string Text, bool Due, bool Done);

/// <summary>
/// Speaking is optional and stays null unless a caller passes it.
/// </summary>
public sealed record Checklist(
    string Id,
    string Name,
    ChecklistStage Stage,
    IReadOnlyList<(string, string, ItemState)> Items,
    string HoldText,
    int? Speaking = null);
