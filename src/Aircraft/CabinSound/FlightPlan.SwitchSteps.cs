using System;
using System.Linq;
using App.Text;

namespace Aircraft.CabinSound {
    public partial class FlightPlan {
        public const double LOW = 10000;

        public const double HIGH = 18000;

        public static bool IsHigh(AircraftState s) {
            // Counts as high only with a valid reading that rounds to 2 or more: 1.6 counts, 1.4
            // does not.
            return s.HasValidValue(StringTable.FT()) && !((int)Math.Round(s[StringTable.FT()]) < 2);
        }

        public static int HighTarget(AircraftState s) {
            return IsHigh(s)? 2: 0;
        }

        static int HighFlag(AircraftState s) {
            return IsHigh(s)? 1: 0;
        }

        /// <summary>
        /// Builds a new array on each call; Initial holds the same steps as a separate array.
        /// </summary>
        static SwitchStep[] Baseline() {
            return
            [
                new SwitchStep(StringTable.Ms(), 0),
                new SwitchStep(StringTable.MT(), 1),
                new SwitchStep(StringTable.Mt(), 1),
                new SwitchStep(StringTable.kE(), 2),
                new SwitchStep(StringTable.ke(), 2)
            ];
        }

        /// <summary>
        /// Applies only while the gear is down. It is shared as the third step of Primary.
        /// </summary>
        public static readonly SwitchStep GearDownStep
            = new SwitchStep(StringTable.kE(), HighTarget, k => k.GearDown);

        public static readonly SwitchStep[] Primary =
        [
            new SwitchStep(StringTable.MT(), HighTarget),
            new SwitchStep(StringTable.Mt(), HighTarget),
            GearDownStep,
            new SwitchStep(StringTable.ke(), 2)
        ];

        public static readonly SwitchStep[] LowLevel =
        [
            new SwitchStep(StringTable.kE(), HighTarget),
            new SwitchStep(StringTable.ke(), k => 2, k => k.Altitude < LOW)
        ];

        public static readonly SwitchStep[] Minimal =
        [
            new SwitchStep(StringTable.kE(), 1)
        ];

        public static readonly SwitchStep[] Standby =
        [
            new SwitchStep(StringTable.MT(), 1),
            new SwitchStep(StringTable.Mt(), 1),
            new SwitchStep(StringTable.kE(), 1),
            new SwitchStep(StringTable.ke(), 0)
        ];

        public static readonly SwitchStep[] Armed =
        [
            new SwitchStep(StringTable.MU(), 1),
            new SwitchStep(StringTable.kB(), HighFlag),
            new SwitchStep(StringTable.ke(), 0)
        ];

        public static readonly SwitchStep[] Disarmed =
        [
            new SwitchStep(StringTable.MU(), 0),
            new SwitchStep(StringTable.kB(), 0),
            new SwitchStep(StringTable.ke(), 1)
        ];

        /// <summary>
        /// Armed without its final step, appended to Full after Primary.
        /// </summary>
        static readonly SwitchStep[] ArmedTail =
        [
            new SwitchStep(StringTable.MU(), 1),
            new SwitchStep(StringTable.kB(), HighFlag)
        ];

        public static readonly SwitchStep[] BaselineOff =
        [
            ..Baseline(),
            new SwitchStep(StringTable.MU(), 0),
            new SwitchStep(StringTable.kB(), 0)
        ];

        public static readonly SwitchStep[] Full =
        [
            new SwitchStep(StringTable.Ms(), 1),
            ..Primary,
            ..ArmedTail
        ];

        public static readonly SwitchStep[] Initial =
        [
            new SwitchStep(StringTable.Ms(), 0),
            new SwitchStep(StringTable.MT(), 1),
            new SwitchStep(StringTable.Mt(), 1),
            new SwitchStep(StringTable.kE(), 2),
            new SwitchStep(StringTable.ke(), 2)
        ];

        /// <summary>
        /// Every Standby step runs only at or above LOW. The second-switch target is 1 from HIGH
        /// up, otherwise 0. At 12000 it is 0, at 20000 it is 1, and at 9000 nothing runs.
        /// </summary>
        public static readonly SwitchStep[] StandbyAboveLow
            = Standby.Select(s => (s.Switch == StringTable.ke()
                                       ? new SwitchStep(StringTable.ke(), k => k.Altitude >= HIGH? 1: 0)
                                       : s) with {
                                      When = k => k.Altitude >= LOW
                                  })
                     .ToArray();

        // The tables under the names the checklists and the first officer's flows use.
        public static bool NeedsCheck(AircraftState s) => IsHigh(s);
        public static readonly SwitchStep[] TaxiSteps = Full;
        public static readonly SwitchStep[] RunwayLightsOnFlow = Armed;
        public static readonly SwitchStep[] TaxiOutLightsOffFlow = Disarmed;
        public static readonly SwitchStep[] TaxiInLightsOffFlow = Initial;
        public static readonly SwitchStep[] ParkedSteps = BaselineOff;
        public static readonly SwitchStep[] Climb10000Flow = StandbyAboveLow;
        public static readonly SwitchStep[] Descent10000Flow = LowLevel;
        public static readonly SwitchStep[] DescentSteps = LowLevel;
        public static readonly SwitchStep[] ClimbTransitionFlow = Standby;
        public static readonly SwitchStep[] DescentTransitionFlow = Primary;
        public static readonly SwitchStep[] GearDownFlow = Primary;
        public static readonly SwitchStep[] GearUpFlow = Minimal;
    }
}
