using System;
using ZalmeVex.Core;

namespace App.Efb;

/// <summary>
/// A single change of flight phase, with the time it happened and the reason.
/// </summary>
public sealed record PhaseTransition(TimeSpan TimeUtc, FlightPhase From, FlightPhase To, string Why);
