/*
 * Immutable pair of a UTC time, held as a TimeSpan, and a reason text.
 */
using System;

namespace App.Efb;

public sealed record ReasonStamp(TimeSpan TimeUtc,
                                 string Why);
