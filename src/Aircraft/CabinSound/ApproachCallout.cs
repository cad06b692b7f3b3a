/*
 * One approach callout: time, id, text, optional completion time.
 */
using System;

namespace Aircraft.CabinSound;

public sealed record ApproachCallout(TimeSpan TimeUtc, string Id, string Text, TimeSpan? Done = null);
