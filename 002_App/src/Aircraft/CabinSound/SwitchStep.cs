using System;

namespace Aircraft.CabinSound {
    public sealed partial record SwitchStep(string Switch,
                                            Func<AircraftState, int> Target,
                                            Func<AircraftState, bool> When = null,
                                            Func<AircraftState, bool> Wait = null,
                                            TimeSpan? WaitTimeout = null);
}
