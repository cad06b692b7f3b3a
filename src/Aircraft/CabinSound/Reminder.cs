/*
 * Immutable reminder record that ties a TimeSpan to a checklist id; Detail defaults to an empty
 * string.
 */
using System;

namespace Aircraft.CabinSound;

public sealed record Reminder(TimeSpan TimeUtc, string ChecklistId, string What, string Detail = "");
