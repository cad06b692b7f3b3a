using System;

namespace Aircraft.CabinSound {
    /// <summary>
    /// One failed switch setting: flow, switch, intended target and message.
    /// </summary>
    public sealed record FoFailure(TimeSpan TimeUtc, string Flow, string Switch, int Target, string Text);
}
