using System;

namespace Aircraft.CabinSound {
    public sealed partial record SwitchStep(string Switch,
                                            Func<AircraftState, int> Target,
                                            Func<AircraftState, bool> When = null,
                                            Func<AircraftState, bool> Wait = null,
                                            TimeSpan? WaitTimeout = null);
}

namespace Aircraft.CabinSound {
    public sealed partial record SwitchStep {
        /// <summary>A fixed target, optionally waiting for a condition up to a time-out.</summary>
        public SwitchStep(string Switch, int target, Func<AircraftState, bool> Wait = null, TimeSpan? WaitTimeout = null)
            : this(Switch, _ => target, null, Wait, WaitTimeout) { }
    }
}
