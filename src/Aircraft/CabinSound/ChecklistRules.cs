/*
 * Defines the checklists as static data and the rules that decide when each one comes due and
 * whether each item is satisfied. A `ChecklistDefinition` holds an ordered array of
 * `ChecklistChallenge` items. There are three kinds of item. Ask items are only read out. Auto
 * items carry a Verify function that returns null when satisfied, or else the text to say. Fo
 * items carry switch steps, which `FirstMismatch` checks in order. Every rule reads the current
 * `AircraftState` and a `FlightProgress`, and most of them count a missing switch or reading as
 * passing. `PushbackCheck` is the one helper here that writes to `FlightProgress`, so repeated
 * calls carry state between checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Advisories;
using App.Efb;
using ZalmeVex.Core;
using static App.Text.StringTable;

namespace Aircraft.CabinSound;

/// <summary>The checklists, their items and flows, and the cockpit checks each item is verified against.</summary>
public static partial class ChecklistRules
{
    /// <summary>
    /// The target lambda always yields 1, whatever the aircraft state. Several Fo items reuse this
    /// same step instance, placing it after another switch step.
    /// </summary>
    public static readonly ChecklistStep MasterCheckStep = new ChecklistStep(LoadString1094(), s => 1, FlightPlan.NeedsCheck, null, null);

    public const string NavManualWarning = "Nav tuning's on manual, we'll check it.";
    public const string NavFmsWarning = "Nav source is still FMS, we'll check it.";
    public const string TransponderOnWarning = "Transponder's still on.";
    public const string TransponderStandbyWarning = "Transponder's still on standby.";

    /// <summary>
    /// A single step with a fixed target of 0. The `ApuChecklist` fuel item uses it both as the Do
    /// list and as the first check in its Verify chain.
    /// </summary>
    private static readonly ChecklistStep[] FuelPanelSteps =
    {
        new ChecklistStep(LoadString1095(), 0, null, null)
    };

    /// <summary>
    /// Four switch steps: three with target 2 and the last with target 1. The `TaxiOutChecklist` Fo
    /// item and Flow use them, and so does the `ApuChecklist` Verify, which compares against this
    /// final arrangement rather than the test sequence.
    /// </summary>
    private static readonly ChecklistStep[] EngineSwitchSteps =
    {
        new ChecklistStep(LoadString1096(), 2, null, null),
        new ChecklistStep(LoadString1097(), 2, null, null),
        new ChecklistStep(LoadString1098(), 2, null, null),
        new ChecklistStep(LoadString1099(), 1, null, null)
    };

    /// <summary>Each engine's switch set as that engine comes up to speed.</summary>
    private static readonly ChecklistStep[] EngineSwitchTestSteps =
    {
        new ChecklistStep(LoadString1099(), 0, null, null),
        new ChecklistStep(LoadString1096(), 0, null, null),
        new ChecklistStep(LoadString1096(), 2, s => EngineAbove(s, 1), TimeSpan.FromSeconds(5d)),
        new ChecklistStep(LoadString1097(), 0, s => EngineBelow(s, 1), TimeSpan.FromSeconds(3d)),
        new ChecklistStep(LoadString1097(), 2, s => EngineAbove(s, 2), TimeSpan.FromSeconds(5d)),
        new ChecklistStep(LoadString1098(), 0, s => EngineBelow(s, 2), TimeSpan.FromSeconds(3d)),
        new ChecklistStep(LoadString1098(), 2, s => EngineAbove(s, 3), TimeSpan.FromSeconds(5d)),
        new ChecklistStep(LoadString1099(), 1, s => EngineBelow(s, 3), TimeSpan.FromSeconds(3d))
    };

    /// <summary>
    /// Two steps with target 2. They are shared by reference with `ShutdownSteps` and with the
    /// `EngineStartChecklist` Flow, so editing an entry here changes all three places.
    /// </summary>
    public static readonly ChecklistStep[] EngineStartSteps =
    {
        new ChecklistStep(LoadString1100(), 2, null, null),
        new ChecklistStep(LoadString1101(), 2, null, null)
    };

    /// <summary>
    /// `EngineThrustMismatch` writes its threshold as its own literal 1100, so the two values are
    /// matched by hand.
    /// </summary>
    public const double EngineDiffLimit = 1100d;
    public const string SpoilersStabTestText = "Spoilers and stab in test";
    /// <summary>
    /// `TaxiInChecklist` uses this value in a WaitFor. It holds an item until this long has passed
    /// since `f.LandedAt`.
    /// </summary>
    public static readonly TimeSpan CoolDownDuration = TimeSpan.FromMinutes(3d);
    public const string EngineCooldownText = "Engine cool-down: three minutes at idle";
    public const string PushbackInProgressText = "Pushback in progress";
    public const string StandbyEnginesText = "Standby: engines shutting down";
    public const string PushbackRequiredQuestion = "Is a pushback required?";
    public const string WaitingPushbackText = "Waiting for the pushback";

    /// <summary>
    /// The targets come from `Limits` and are computed per state on each call. `FirstMismatch`
    /// therefore re-evaluates them on every check, instead of comparing against a fixed number.
    /// </summary>
    private static readonly ChecklistStep[] EngineSelectorSteps =
    {
        new ChecklistStep(LoadString978(), s => Limits.SelectorTarget(s, LoadString978()), null, null, null),
        new ChecklistStep(LoadString979(), s => Limits.SelectorTarget(s, LoadString979()), null, null, null),
        new ChecklistStep(LoadString980(), s => Limits.CenterSelectorTarget(s, LoadString980()), null, null, null)
    };

    /// <summary>
    /// The same as `EngineSelectorSteps` for the first two selectors, but the third selector is
    /// fixed at 0 instead of taking a computed target.
    /// </summary>
    private static readonly ChecklistStep[] EngineSelectorShutdownSteps =
    {
        new ChecklistStep(LoadString978(), s => Limits.SelectorTarget(s, LoadString978()), null, null, null),
        new ChecklistStep(LoadString979(), s => Limits.SelectorTarget(s, LoadString979()), null, null, null),
        new ChecklistStep(LoadString980(), 0, null, null)
    };

    /// <summary>
    /// Each selector's target is 2 only when four things hold: it already reads 2, the reading
    /// `LoadString1390` exists and is ≤ 10, and `Limits.IsWithinLimits` passes. Otherwise the
    /// target is 1. For example, a switch at 2 with the reading at 12 gets target 1, so it is asked
    /// to move.
    /// </summary>
    private static readonly ChecklistStep[] EngineSelectorArrivalSteps = new[] { LoadString978(), LoadString979(), LoadString980() }
        .Select(name => new ChecklistStep(name, s => s.ReadSwitch(name).GetValueOrDefault() != 2 || !s.Has(LoadString1390()) || !(s[LoadString1390()] <= 10d) || !Limits.IsWithinLimits(s) ? 1 : 2, null, null, null))
        .ToArray();

    /// <summary>
    /// All three selectors have target 1. No current flow uses this array.
    /// </summary>
    private static readonly ChecklistStep[] EngineSelectorsOnSteps =
    {
        new ChecklistStep(LoadString978(), 1, null, null),
        new ChecklistStep(LoadString979(), 1, null, null),
        new ChecklistStep(LoadString980(), 1, null, null)
    };

    /// <summary>
    /// All three selectors have target 0. The `ApuChecklist` selector item and the
    /// `TaxiInChecklist` items and Flow use this array.
    /// </summary>
    private static readonly ChecklistStep[] EngineSelectorsOffSteps =
    {
        new ChecklistStep(LoadString978(), 0, null, null),
        new ChecklistStep(LoadString979(), 0, null, null),
        new ChecklistStep(LoadString980(), 0, null, null)
    };

    /// <summary>
    /// These are the three strings `SelectorAnswer` can return, so the offered options cover every
    /// answer it computes.
    /// </summary>
    private static readonly string[] SelectorAnswerOptions = { LoadString983(), LoadString982(), LoadString107() };

    /// <summary>
    /// The four strings the `SecurityChecklist` autobrake Answer can return, plus one extra option.
    /// </summary>
    private static readonly string[] AutobrakeAnswerOptions = { LoadString104(), LoadString105(), LoadString106(), LoadString107(), LoadString984() };

    /// <summary>
    /// A key paired with a builder for the briefing lines. The item's Brief property carries this
    /// pair.
    /// </summary>
    private static readonly (string, Func<AircraftState, FlightProgress, List<string>>) TakeoffBriefingSpec =
        (LoadString81(), (s, f) => BriefingText.TakeoffBriefing(f.BuildBriefing(), f.Perf, f.TransitionAltitude));

    /// <summary>
    /// The key here, `LoadString199`, is the same key that the `CruiseChecklist` briefing item's
    /// When looks for in `f.Briefed`.
    /// </summary>
    private static readonly (string, Func<AircraftState, FlightProgress, List<string>>) ApproachBriefingSpec =
        (LoadString199(), (s, f) => BriefingText.ApproachBriefing(f.BuildBriefing(), f.Perf, f.TransitionLevel, s.ReadSwitch(LoadString924())));

    public const string SimPressurePrefix = "Sim pressure (";

    /// <summary>
    /// Both steps have a fixed target of 2. The third argument checks whether the switch currently
    /// reads 1. `TaxiOutChecklist` uses these steps for an item and at the head of its Flow.
    /// </summary>
    private static readonly ChecklistStep[] PairedSwitchArmSteps =
    {
        new ChecklistStep(LoadString962(), s => 2, s => s.ReadSwitch(LoadString962()).GetValueOrDefault() == 1, null, null),
        new ChecklistStep(LoadString963(), s => 2, s => s.ReadSwitch(LoadString963()).GetValueOrDefault() == 1, null, null)
    };

    /// <summary>Every combination of the three light names, read as one line.</summary>
    public static readonly string[] BriefingLines = new[]
    {
        new[] { LoadString997() },
        new[] { LoadString999() },
        new[] { LoadString1001() },
        new[] { LoadString997(), LoadString999() },
        new[] { LoadString997(), LoadString1001() },
        new[] { LoadString999(), LoadString1001() },
        new[] { LoadString997(), LoadString999(), LoadString1001() }
    }.Select(lights => LoadString1004() + JoinWithAnd(lights) + LoadString1005()).ToArray();

    public const string RollBrakesText = "Check the brakes as you start to roll";
    public const string ThrustReversersText = "Check the thrust reversers";
    public const string TakeoffSetText = "Set TO / TO on the flight director (TOGA button)";
    public const string ApuOffWaitText = "Standby: waiting 15 seconds before APU off";
    public const string ApuShutdownText = "Standby: APU shutting down";
    /// <summary>
    /// The `AfterLandingChecklist` APU item uses this value in its WaitFor. It holds until 15 s
    /// have passed since `f.ApuBleedOffSince`.
    /// </summary>
    public static readonly TimeSpan ApuBleedOffTime = TimeSpan.FromSeconds(15d);
    public const string ApuStartQuestion = "Want me to start the A P U?";
    public const string AutobrakeNotSetText = "Autobrake isn't set.";

    /// <summary>
    /// The single step sets the switch to 4. The `TaxiChecklist` Auto item uses it as Do, and that
    /// item's Verify expects the same value, 4.
    /// </summary>
    public static readonly ChecklistStep[] TcasSteps =
    {
        new ChecklistStep(LoadString1102(), 4, null, null)
    };

    /// <summary>
    /// This is the same switch as in `TcasSteps`, but with a target of 1.
    /// </summary>
    public static readonly ChecklistStep[] StallTestSteps =
    {
        new ChecklistStep(LoadString1102(), 1, null, null)
    };

    public const string WaitingFmsTakeoffText = "Waiting on FMS take-off data.";
    public const string TakeoffArmedText = "Take-off data's armed.";
    public const string ApuComingOnlineText = "Standby: APU coming online";
    /// <summary>
    /// `ApuBleedWait` uses this value. It stops waiting once `ApuAtSpeedSince` lies at least this
    /// far in the past.
    /// </summary>
    public static readonly TimeSpan LandedWaitTime = TimeSpan.FromSeconds(10d);
    public const string FireTestText = "Run the fire test (EMS, TEST page)";
    public const string AltimeterText = "Set the altimeters to QNH: push STD on the BARO knob";
    public const string TcasTestText = "Run the TCAS test (TUNING page, ATC TCAS)";
    public const string StallTestText = "Run the stall test (EMS, TEST page)";
    public const string StallProtectText = "Press and hold AP Disconnect until STALL PROTECT FAIL appears";
    public const string StallReleaseText = "Release AP Disconnect and wait for stall test EICAS messages to clear";
    public const string AuralTestText = "Run aural warning tests 1 and 2 and lamp tests 1 and 2 (EMS, TEST page)";
    public const string RatTestText = "Run the RAT generator test (EMS, TEST page)";
    public static readonly TimeSpan ShortWaitTime = TimeSpan.FromSeconds(3d);
    public const double ThrustFactor = 0.1;
    public const string CvrTestText = "Test the cockpit voice recorder (FO side: press its TEST button)";
    /// <summary>
    /// `TakeoffTrimValue` applies the same base and scale as inline literals.
    /// </summary>
    public const double TakeoffTrimBase = 7d;
    public const double TrimScaleFactor = 0.5193456245131135;
    public const double TrimOffset = 0d;
    public const string StabTrimText = "Standby: trim still moving";
    /// <summary>
    /// `TrimStabWait` uses this value. It holds the trim items for this long after
    /// `StabTrimMovedAt`.
    /// </summary>
    public static readonly TimeSpan StabTrimWait = TimeSpan.FromSeconds(1.5);
    public const string ShuttingDownText = "Shutting down";

    /// <summary>
    /// `ApuAnswer` returns these three strings, plus `LoadString1081` when the reading is absent.
    /// </summary>
    private static readonly string[] ApuAnswerOptions = { LoadString983(), LoadString107(), LoadString1080() };

    /// <summary>Each EMS test and the simulator readings that show it can be run.</summary>
    public static readonly (string, string[])[] EmsTestMap =
    {
        (LoadString862(), new[] { LoadString1103(), LoadString1104(), LoadString1105() }),
        (LoadString1106(), new[] { LoadString1107() }),
        (LoadString1108(), new[] { LoadString1109() }),
        (LoadString1110(), new[] { LoadString1111() }),
        (LoadString884(), new[] { LoadString1112() })
    };

    /// <summary>
    /// The labels at keys 2, 3, 4 and 7 are the same strings that name tests in `EmsTestMap`.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, string> ItemLabels = new Dictionary<int, string>
    {
        [1] = LoadString887(),
        [2] = LoadString862(),
        [3] = LoadString1106(),
        [4] = LoadString1108(),
        [5] = LoadString1113(),
        [6] = LoadString1114(),
        [7] = LoadString1110()
    };

    public const string EmsTestActiveVar = "L:INI_EMS_TEST_ACTIVE";
    public const string EmsTestEndedVar = "L:INI_EMS_TEST_ENDED_ID";
    public const string ApuStartPrompt = "Start the APU or connect ground power";
    public const string ApuStartText = "Start the APU";
    public const string ApuWaitingText = "Waiting for you on the A P U.";

    /// <summary>
    /// This definition is read-and-do. Its Enabled limits it to the first flight of the day, and
    /// the items run in array order.
    /// </summary>
    public static readonly ChecklistDefinition PreStartChecklist = new ChecklistDefinition(LoadString1115(), LoadString1116(), ChecklistType.ReadAndDo, LoadString1117(), new[]
    {
        Ask(LoadString1118(), LoadString1119()),
        Ask(LoadString1120(), LoadString1121()),
        Ask(LoadString1122(), LoadString1123()),
        Auto(LoadString1124(), LoadString1125(), (s, f) => ExpectedSwitchText(s, GetString3685(), 0, GetString3686())),
        Fo(LoadString1126(), LoadString107(),
            new ChecklistStep(LoadString1099(), 0, null, null),
            new ChecklistStep(LoadString1096(), 1, null, null),
            new ChecklistStep(LoadString1097(), 1, null, null),
            new ChecklistStep(LoadString1098(), 1, null, null)),
        Fo(LoadString1127(), LoadString107(), new ChecklistStep(LoadString1128(), 0, null, null)),
        Auto(LoadString1129(), LoadString1130(), (s, f) => ExpectedSwitchText(s, LoadString6(), 1, GetString3687())),
        Auto(LoadString1131(), LoadString1132(), (s, f) => !s.Has(LoadString824()) || !(s[LoadString824()] > 1d) ? null : GetString3688()),
        Auto(LoadString1133(), LoadString1134(), (s, f) => SmallFlagsText(s)),
        Auto(LoadString1135(), LoadString107(), (s, f) => EnginePairText(s)),
        Ask(LoadString1136(), LoadString1137()),
        Auto(LoadString1138(), LoadString1139(), (s, f) => EitherFlagText(s)),
        Auto(LoadString1140(), LoadString1141(), (s, f) => ExpectedSwitchText(s, LoadString1463(), 2, GetString3689())),
        Ask(LoadString1142(), LoadString1143()),
        Auto(LoadString1144(), LoadString1145(), (s, f) => !s.Has(LoadString879()) || f.FireTestDone ? null : GetString3690()),
        Ask(LoadString1146(), LoadString1147()),
        Fo(LoadString1148(), LoadString983(), new ChecklistStep(LoadString1149(), 1, null, null), MasterCheckStep),
        Ask(LoadString1150(), LoadString107()),
        new ChecklistChallenge(LoadString1151(), LoadString1152(), ItemCheck.Fo)
        {
            Do = new[] { ApuStartStep },
            Verify = (s, f) =>
            {
                // A switch value of 1 or 2 passes the item at once. This is the same test
                // `ApuStartStep` negates, so the step stops requesting the switch once the item is
                // satisfied.
                if (s.ReadSwitch(LoadString1026()) is 1 or 2)
                {
                    return null;
                }

                // When the first officer does not handle the APU, the item holds on a fixed text.
                // Otherwise it holds only while `ApuSpoolingText` reports spooling.
                return !f.FoHandlesApu ? GetString3253() : ApuSpoolingText(s);
            },
            HoldSay = s => LoadString2118()
        },
        Fo(LoadString1153(), LoadString983(), new ChecklistStep(LoadString1099(), 1, null, null)) with { WaitFor = ApuBleedWait },
        Auto(LoadString1154(), LoadString983(), (s, f) => ExpectedSwitchText(s, LoadString17(), 1, GetString3691())),
        Ask(LoadString1155(), LoadString1156()) with { When = PreStartItemApplies, WaitSay = LoadString1157() },
        Ask(LoadString1158(), LoadString984())
    })
    {
        // Due only in Preflight with the switch `LoadString1463` at 2 and the engines stopped. It
        // also needs the first-flight status to be known, so the Enabled check has a settled
        // value.
        Due = (s, phase, f) => phase == FlightPhase.Preflight && s.ReadSwitch(LoadString1463()).GetValueOrDefault() == 2 && s.EnginesStopped && f.FirstFlightKnown,
        Enabled = f => f.FirstFlightOfDay
    };

    /// <summary>
    /// The items run in order. Several Verify chains use `FirstOf`, so only the first failing
    /// condition is spoken.
    /// </summary>
    public static readonly ChecklistDefinition ApuChecklist = new ChecklistDefinition(LoadString1159(), LoadString1160(), ChecklistType.ReadAndDo, LoadString1161(), new[]
    {
        Ask(LoadString1162(), LoadString1163()),
        Ask(LoadString1164(), LoadString1119()),
        Ask(LoadString1165(), LoadString1166()),
        Auto(LoadString1167(), LoadString1168(), (s, f) => ExpectedSwitchText(s, GetString3692(), 1, GetString3693())),
        Auto(LoadString1169(), LoadString1170(), CvrTestCheck),
        Auto(LoadString1171(), LoadString1172(), (s, f) => !s.Has(GetString3694()) || !(s[GetString3694()] > 1.5) ? null : GetString3695()),
        new ChecklistChallenge(LoadString1173(), LoadString1174(), ItemCheck.Fo)
        {
            Do = EngineSwitchTestSteps,
            Verify = (s, f) => FirstOf(SecondListText(s), FirstMismatch(s, EngineSwitchSteps)),
            WaitFor = ApuBleedWait
        },
        Auto(LoadString1175(), LoadString1123(), (s, f) => FirstListText(s)),
        Fo(LoadString1176(), LoadString983(), new ChecklistStep(LoadString555(), 0, null, null), new ChecklistStep(LoadString1177(), 0, null, null)),
        Auto(LoadString1178(), LoadString983(), (s, f) => PairFlagText(s)),
        new ChecklistChallenge(LoadString1179(), LoadString1123(), ItemCheck.Fo)
        {
            Do = FuelPanelSteps,
            Verify = (s, f) => FirstOf(
                FirstMismatch(s, FuelPanelSteps),
                ExpectedSwitchText(s, GetString3696(), 0, GetString3697()),
                FlightPlanParser.DescribeBlockFuelDelta(s.Has(LoadString1551()) ? s[LoadString1551()] : null, f.Plan, 500d))
        },
        Auto(LoadString1180(), LoadString1123(), (s, f) => FirstOf(ExpectedSwitchText(s, GetString3698(), 0, GetString3699()), ExpectedSwitchText(s, GetString3700(), 1, GetString3701()))),
        new ChecklistChallenge(LoadString1181(), LoadString1123(), ItemCheck.Fo)
        {
            Do = EngineSelectorsOffSteps,
            Verify = (s, f) => FirstOf(PairNotOneText(s), PairNotZeroText(s), FirstMismatch(s, EngineSelectorsOffSteps))
        },
        Auto(LoadString1182(), LoadString1183(), (s, f) => ThirdListText(s)),
        Fo(LoadString1184(), LoadString983(), new ChecklistStep(LoadString1185(), 1, null, null), new ChecklistStep(LoadString1186(), 1, null, null)),
        Fo(LoadString1187(), LoadString1081(), new ChecklistStep(LoadString1149(), 1, null, null), MasterCheckStep) with { Answer = s => LoadString984() },
        Fo(LoadString1188(), LoadString1172(), new ChecklistStep(LoadString1189(), 2, null, null)),
        Ask(LoadString1190(), LoadString1123()),
        Ask(LoadString1191(), LoadString1081()),
        Ask(LoadString1192(), LoadString1081()),
        Ask(LoadString1193(), LoadString1123()),
        Auto(LoadString1194(), LoadString1195(), (s, f) => EmsTestRequest(s, f, GetString3702(), LoadString884())),
        Ask(LoadString1196(), LoadString1183()),
        Auto(LoadString1197(), LoadString983(), (s, f) => ExpectedSwitchText(s, GetString3703(), 1, GetString3704())),
        Auto(LoadString1198(), LoadString1163(), (s, f) => StallTestCheck(s, f)),
        Auto(LoadString1199(), LoadString1163(), (s, f) => EmsTestRequest(s, f, GetString3705(), LoadString1106(), LoadString1108(), LoadString1113(), LoadString1114())),
        Auto(LoadString1200(), LoadString1163(), (s, f) => EmsTestRequest(s, f, GetString3706(), LoadString1110())),
        Ask(LoadString1201(), LoadString1123()),
        Ask(LoadString1202(), LoadString1123()),
        Ask(LoadString1203(), LoadString1123()),
        Ask(LoadString1204(), LoadString1081()),
        Ask(LoadString1205(), LoadString1081()),
        Ask(LoadString1206(), LoadString1207()),
        Auto(LoadString1208(), LoadString1209(), (s, f) => FourthListText(s)),
        Auto(LoadString1210(), LoadString982(), (s, f) => ExpectedSwitchText(s, GetString3707(), 1, GetString3708()))
    })
    {
        // The Due matches `PreStartChecklist`, but it also accepts later flights once `IsApuReady`
        // holds.
        Due = (s, phase, f) => phase == FlightPhase.Preflight && s.ReadSwitch(LoadString1463()).GetValueOrDefault() == 2 && s.EnginesStopped && f.FirstFlightKnown && (f.FirstFlightOfDay || IsApuReady(s))
    };

    /// <summary>
    /// This definition is flow-then-read. The Flow below covers the paired arm switches and the
    /// final switch arrangement before the items are read.
    /// </summary>
    public static readonly ChecklistDefinition TaxiOutChecklist = new ChecklistDefinition(LoadString1003(), LoadString1211(), ChecklistType.FlowThenRead, LoadString1212(), new[]
    {
        Ask(LoadString1213(), LoadString1123()),
        Fo(LoadString1214(), LoadString982(), PairedSwitchArmSteps) with
        {
            Answer = s => s.ReadSwitch(LoadString962()) == 0 ? LoadString983() : LoadString982(),
            Options = new[] { LoadString982(), LoadString983() }
        },
        Auto(LoadString1215(), LoadString984(), (s, f) => FirstOf(ExpectedSwitchText(s, LoadString789(), 0, GetString3709()), QnhCheck(s, f.DepartureMetar, f.DepartureAtisQnh))) with { Answer = SimPressureText },
        Auto(LoadString1216(), LoadString1156(), (s, f) =>
        {
            // Payload problems take priority. Only when `PayloadChecks.Validate` finds none does
            // the item go on to require both V1 and Vr.
            string problem = PayloadChecks.Validate(s, f.Plan, f.AddonPassengers);
            if (problem == null)
            {
                if (f.Perf.V1.HasValue && f.Perf.Vr.HasValue)
                {
                    return null;
                }

                // This branch is reached when payload is fine but V1 or Vr is still missing, so
                // that missing-speed text is returned instead of null.
                problem = GetString3710();
            }

            return problem;
        }) with
        {
            HoldSay = s => LoadString2116(),
            HoldSayDynamic = (s, f) => PayloadChecks.Validate(s, f.Plan, f.AddonPassengers) != null ? null : LoadString2116(),
            Note = (s, f) => !f.TakeoffDataArmed ? null : LoadString2112()
        },
        Auto(LoadString1208(), LoadString1217(), TrimMismatchText) with { WaitFor = TrimStabWait },
        Ask(LoadString1218(), LoadString1219()),
        Ask(LoadString1220(), LoadString1163()) with { Brief = TakeoffBriefingSpec },
        Auto(LoadString1221(), LoadString1222(), (s, f) => !s.Has(LoadString566()) || !(s[LoadString566()] > 50d) ? null : GetString3711()),
        Fo(LoadString1126(), LoadString1223(), EngineSwitchSteps),
        Auto(LoadString1154(), LoadString983(), (s, f) => ExpectedSwitchText(s, LoadString17(), 1, GetString3691())),
        Fo(LoadString1224(), LoadString1225(), new ChecklistStep(LoadString1226(), 2, null, null)) with { Options = new[] { LoadString1225(), LoadString983() } },
        Ask(LoadString1227(), LoadString1123()),
        Ask(LoadString1228(), LoadString1152()) with { WaitFor = PushbackCheck }
    })
    {
        // The Flow concatenates the two arrays. The paired arm steps are set first, then the four
        // switch steps.
        Flow = PairedSwitchArmSteps.Concat(EngineSwitchSteps).ToArray(),
        Due = (s, phase, f) => phase == FlightPhase.Preflight && s.EnginesStopped && s.ReadSwitch(LoadString1463()).GetValueOrDefault() == 2 && f.FirstFlightKnown && (f.FirstFlightOfDay || IsApuReady(s))
    };

    /// <summary>
    /// The first item's WaitFor `PushbackInProgress` holds it while `IsRolling` reports movement.
    /// The selector item answers with `SelectorStateAnswer`.
    /// </summary>
    public static readonly ChecklistDefinition EngineStartChecklist = new ChecklistDefinition(LoadString875(), LoadString1229(), ChecklistType.FlowThenRead, LoadString1230(), new[]
    {
        Ask(LoadString1151(), LoadString1081()) with { WaitFor = PushbackInProgress, Answer = ApuAnswer, Options = ApuAnswerOptions },
        Ask(LoadString1231(), LoadString1123()),
        new ChecklistChallenge(LoadString1232(), LoadString1233(), ItemCheck.Fo)
        {
            Do = EngineSelectorSteps,
            Verify = (s, f) => FirstMismatch(s, EngineSelectorSteps),
            Answer = SelectorStateAnswer
        },
        Auto(LoadString1136(), LoadString1234(), TakeoffFlapsCheck),
        Auto(LoadString1235(), LoadString1123(), (s, f) => f.FlightControlsToDo == null ? null : GetString3712() + f.FlightControlsToDo) with { WaitFor = SwitchHoldWait },
        Auto(LoadString1236(), LoadString1237(), (s, f) => !s.Has(LoadString824()) || !(s[LoadString824()] > 1d) ? null : GetString3688()) with { WaitFor = SwitchHoldWait },
        Auto(LoadString1210(), LoadString1123(), (s, f) => ExpectedSwitchText(s, GetString3707(), 1, GetString3708())),
        Fo(LoadString1127(), LoadString1238(), new ChecklistStep(LoadString1128(), 1, null, null)) with { WaitFor = PushbackInProgress },
        Fo(LoadString1239(), LoadString1081(), EngineStartSteps) with
        {
            Answer = s =>
            {
                // An unreadable switch answers `LoadString1081`, a value of 2 answers
                // `LoadString983`, and any other value answers `LoadString107`.
                int? state = s.ReadSwitch(LoadString1101());
                if (!state.HasValue)
                {
                    return LoadString1081();
                }

                return state.Value != 2 ? LoadString107() : LoadString983();
            }
        }
    })
    {
        // The Flow covers the selectors first, then the four switches, then the two start steps.
        Flow = EngineSelectorSteps.Concat(EngineSwitchSteps).Concat(EngineStartSteps).ToArray(),
        Due = (s, phase, f) => s.OnGround && s.BothEnginesRunning && !f.EnginesStarting && phase is FlightPhase.Preflight or FlightPhase.TaxiOut
    };

    /// <summary>
    /// Flow-then-read, with no Flow set here. The trim item waits on `TrimStabWait` before
    /// `TrimMismatchText` compares.
    /// </summary>
    public static readonly ChecklistDefinition BeforeTakeoffChecklist = new ChecklistDefinition(LoadString1101(), LoadString1240(), ChecklistType.FlowThenRead, LoadString1241(), new[]
    {
        Auto(LoadString1242(), LoadString1123(), (s, f) => !s.Has(LoadString881()) || !s.Has(LoadString882()) || f.BrakesChecked ? null : GetString3713()),
        Auto(LoadString1243(), LoadString1123(), (s, f) => !f.FirstFlightOfDay || (!s.Has(LoadString782()) && !s.Has(LoadString783()) || f.ReversersChecked) ? null : GetString3714()) with
        {
            Applies = (s, f) => f.FirstFlightOfDay
        },
        Ask(LoadString1244(), LoadString1245()),
        Auto(LoadString1246(), LoadString1217(), (s, f) => ThrustReverserCheck(s)),
        Auto(LoadString1247(), LoadString1248(), (s, f) => FirstOf(
            ExpectedSwitchText(s, GetString3696(), 0, GetString3697()),
            FlightPlanParser.DescribeMinTakeoffFuel(s.Has(LoadString1551()) ? s[LoadString1551()] : null, f.Plan))),
        Auto(LoadString1136(), LoadString1219(), TakeoffFlapsCheck),
        Auto(LoadString1208(), LoadString1219(), TrimMismatchText) with { WaitFor = TrimStabWait }
    })
    {
        // Due during TaxiOut, or during Preflight once the checklist keyed `LoadString875` (the id
        // of `EngineStartChecklist`) is in `f.Completed`. In both cases both engines must be
        // running and not starting.
        Due = (s, phase, f) => s.BothEnginesRunning && !f.EnginesStarting && (phase == FlightPhase.TaxiOut || phase == FlightPhase.Preflight && f.Completed.ContainsKey(LoadString875()))
    };

    /// <summary>
    /// Each taxi step is copied with a When that also requires `OnRunway`. Any existing When is
    /// kept by calling it, and a missing one counts as true.
    /// </summary>
    private static readonly ChecklistStep[] RunwaySteps = FlightPlan.TaxiSteps
        .Select(step => step with { When = s => s.OnRunway && (step.When?.Invoke(s) ?? true) })
        .ToArray();

    /// <summary>
    /// The selector item runs `SelectorMidPosition` before `FirstMismatch`, so a selector at 1 is
    /// reported ahead of any target mismatch.
    /// </summary>
    public static readonly ChecklistDefinition TaxiChecklist = new ChecklistDefinition(LoadString81(), LoadString1249(), ChecklistType.ReadAndDo, LoadString1250(), new[]
    {
        Auto(LoadString1251(), LoadString1217(), (s, f) => null),
        new ChecklistChallenge(LoadString1232(), LoadString107(), ItemCheck.Fo)
        {
            Do = EngineSelectorSteps,
            Answer = SelectorAnswer,
            Options = SelectorAnswerOptions,
            Verify = (s, f) => SelectorMidPosition(s) ?? FirstMismatch(s, EngineSelectorSteps)
        },
        Fo(LoadString1187(), LoadString1081(), RunwaySteps) with
        {
            Answer = s => LoadString984(),
            Verify = (s, f) => FirstMismatch(s, WithoutWingLights(f, RunwaySteps))
        },
        Auto(LoadString1194(), LoadString982(), (s, f) => ExpectedSwitchText(s, LoadString1102(), 4, GetString3715())) with
        {
            HoldSay = s => LoadString2114(),
            Do = TcasSteps
        },
        Ask(LoadString1252(), LoadString1081()),
        Auto(LoadString1253(), LoadString1254(), (s, f) =>
        {
            // A missing V1 always fails. With V1 present, the mismatch summary is returned only
            // when take-off data is armed, and the item passes when it is not armed.
            if (!f.Perf.V1.HasValue)
            {
                return GetString3710();
            }

            return !f.TakeoffDataArmed ? null : StatusReport.FormatSummary(f.TakeoffMismatches, s);
        }),
        Ask(LoadString1227(), LoadString1123())
    })
    {
        // During TaxiOut, either completion key `LoadString1101` (`BeforeTakeoffChecklist`) or
        // `LoadString1308` (`PostFlightChecklist`) makes this due, unless `MustLeaveRunway` is
        // set. `IsReadyForTakeoff` alone is also enough.
        Due = (s, phase, f) => phase == FlightPhase.TaxiOut && ((f.Completed.ContainsKey(LoadString1101()) || f.Completed.ContainsKey(LoadString1308())) && !f.MustLeaveRunway || IsReadyForTakeoff(s, f))
    };

    /// <summary>
    /// The selector item verifies with `SelectorsOffText`, which only fails on a selector reading
    /// 0. `FirstMismatch` is not used on the arrival targets.
    /// </summary>
    public static readonly ChecklistDefinition ArrivalChecklist = new ChecklistDefinition(LoadString1255(), LoadString1256(), ChecklistType.ReadAndDo, LoadString1257(), new[]
    {
        Auto(LoadString1258(), LoadString1259(), (s, f) => ExpectedSwitchText(s, LoadString6(), 0, GetString3716())),
        Auto(LoadString1136(), LoadString1260(), (s, f) => ExpectedSwitchText(s, LoadString7(), 0, GetString3717())),
        Auto(LoadString1251(), LoadString982(), (s, f) => PairNotOneText(s)),
        new ChecklistChallenge(LoadString1232(), LoadString1081(), ItemCheck.Fo)
        {
            Do = EngineSelectorArrivalSteps,
            Verify = (s, f) => SelectorsOffText(s),
            Answer = SelectorStateAnswer
        },
        Auto(LoadString1151(), LoadString107(), (s, f) => !s.Has(LoadString877()) || !(s[LoadString877()] > 5d) ? null : LoadString1027()),
        Ask(LoadString1227(), LoadString1123())
    })
    {
        // Due only while climbing, airborne, with the gear up and flap index 0.
        Due = (s, phase, f) => phase == FlightPhase.Climb && !s.OnGround && !s.GearDown && s.FlapIndex == 0
    };

    /// <summary>
    /// The QNH item applies only when `AboveTransitionAltitude` holds. There it expects the switch
    /// `LoadString789` at 1.
    /// </summary>
    public static readonly ChecklistDefinition DescentChecklist = new ChecklistDefinition(LoadString375(), LoadString1261(), ChecklistType.ReadAndDo, LoadString1262(), new[]
    {
        Ask(LoadString1263(), LoadString984()),
        Ask(LoadString1264(), LoadString1123()),
        new ChecklistChallenge(LoadString1214(), LoadString1081(), ItemCheck.Ask)
        {
            Answer = PairedSwitchAnswer,
            Options = new[] { LoadString983(), LoadString107(), LoadString982() }
        },
        Fo(LoadString1187(), LoadString1081(), FlightPlan.DescentSteps) with { Answer = s => LoadString984() },
        new ChecklistChallenge(LoadString1215(), LoadString984(), ItemCheck.Auto)
        {
            When = AboveTransitionAltitude,
            Verify = (s, f) => ExpectedSwitchText(s, LoadString789(), 1, GetString3718())
        }
    })
    {
        // The altitude test passes at 10,000 ft or above, or near the planned cruise, so flights
        // with a low cruise altitude can still trigger it.
        Due = (s, phase, f) => phase is FlightPhase.Climb or FlightPhase.Cruise && !s.OnGround && !s.GearDown && s.FlapIndex == 0 && (s.Altitude >= 10000d || PhaseTracker.IsNearPlannedCruise(f.PlannedCruiseFt, s.Altitude))
    };

    /// <summary>
    /// Enabled follows `f.CruiseCheck`, so this definition can be switched off per flight.
    /// </summary>
    public static readonly ChecklistDefinition ClimbChecklist = new ChecklistDefinition(LoadString370(), LoadString1265(), ChecklistType.ReadAndDo, LoadString1266(), new[]
    {
        Auto(LoadString1267(), LoadString1268(), (s, f) => !s.Has(LoadString8()) || s.Autopilot ? null : GetString3719()),
        Ask(LoadString1215(), LoadString1269()),
        Auto(LoadString1270(), LoadString1123(), (s, f) => EngineThrustMismatch(s))
    })
    {
        // With a planned cruise of 35,000 ft, the altitude must be at least 33,500 ft as well as
        // 28,500 ft. With no plan, only the 28,500 ft floor applies.
        Due = (s, phase, f) => phase == FlightPhase.Cruise && s.Altitude >= 28500d && (f.PlannedCruiseFt is double cruise ? s.Altitude >= cruise - 1500d : true),
        Enabled = f => f.CruiseCheck
    };

    /// <summary>
    /// The autobrake item plans its Do steps through `DoBy`. A recognised briefing setting gives
    /// one step to that value, and an unknown one gives none.
    /// </summary>
    public static readonly ChecklistDefinition CruiseChecklist = new ChecklistDefinition(LoadString376(), LoadString1271(), ChecklistType.ReadAndDo, LoadString1272(), new[]
    {
        Auto(LoadString1273(), LoadString984(), (s, f) => !s.Has(LoadString29()) || !(s.DestinationElevation < -9000d) ? null : GetString3720()),
        Ask(LoadString1270(), LoadString1123()),
        new ChecklistChallenge(LoadString1274(), LoadString1081(), ItemCheck.Auto)
        {
            Options = new[] { LoadString104(), LoadString105(), LoadString106(), LoadString107(), LoadString1081() },
            Answer = s => s.ReadSwitch(LoadString924()) switch
            {
                1 => LoadString104(),
                2 => LoadString105(),
                3 => LoadString106(),
                0 => LoadString107(),
                _ => LoadString1081()
            },
            Verify = AutobrakeCheck,
            HoldSay = s => LoadString2117(),
            DoBy = f => AutobrakeSetting(f) is int setting
                ? new[] { new ChecklistStep(LoadString924(), setting, null, null) }
                : Array.Empty<ChecklistStep>()
        },
        Ask(LoadString1252(), LoadString1081()),
        Auto(LoadString1275(), LoadString1156(), (s, f) => f.Perf.Vref.HasValue ? null : GetString3721()),
        Ask(LoadString1218(), LoadString1276()) with
        {
            Note = (s, f) =>
            {
                // When the approach is flagged ILS and the nav source FMS, that note wins.
                // Otherwise the note depends on a reading being above 0.5.
                if (f.ApproachIsIls.GetValueOrDefault() && f.NavSourceIsFms.GetValueOrDefault())
                {
                    return LoadString2111();
                }

                // The reading `GetString3722` must exist and exceed 0.5 to return the second note.
                // A missing reading returns null.
                return !s.Has(GetString3722()) || !(s[GetString3722()] > 0.5) ? null : LoadString2110();
            }
        },
        Ask(LoadString1191(), LoadString1081()),
        Ask(LoadString1192(), LoadString1081()),
        Ask(LoadString1277(), LoadString1163()) with
        {
            Brief = ApproachBriefingSpec,
            When = (s, f) => IsApproachBriefed(f) || f.Briefed.Contains(LoadString199()) || s.Altitude < 10000d,
            WaitSay = LoadString1278()
        },
        Ask(LoadString1227(), LoadString1123()),
        new ChecklistChallenge(LoadString1215(), LoadString984(), ItemCheck.Auto)
        {
            When = DescendingBelowTransitionLevel,
            Verify = (s, f) => FirstOf(ExpectedSwitchText(s, LoadString789(), 0, GetString3709()), QnhCheck(s, f.DestinationMetar, f.DestinationAtisQnh)),
            Answer = SimPressureText
        },
        new ChecklistChallenge(LoadString1264(), LoadString1123(), ItemCheck.Ask) { When = DescendingBelowTransitionLevel }
    })
    {
        // The height check goes through `HeightAboveGround`. For example, a field elevation of 500
        // ft and an altitude of 3,400 ft give 2,900 ft, which is below 3,000, so the checklist is
        // not due.
        Due = (s, phase, f) => !s.OnGround && !(HeightAboveGround(s) < 3000d)
            && (phase == FlightPhase.Approach
                || phase == FlightPhase.Descent && (!s.Has(LoadString28()) || s.TodDistanceNm <= 60d)
                || phase == FlightPhase.Cruise && s.Has(LoadString28()) && s.TodDistanceNm > 0d && s.TodDistanceNm <= 60d)
    };

    /// <summary>
    /// The items compare switches against `ParkedSteps` and `PairedSwitchTargets(0)`. The flap item
    /// expects the switch `LoadString7` at 4.
    /// </summary>
    public static readonly ChecklistDefinition ParkedChecklist = new ChecklistDefinition(LoadString858(), LoadString1279(), ChecklistType.ReadAndDo, LoadString1280(), new[]
    {
        Auto(LoadString1258(), LoadString1281(), (s, f) => ExpectedSwitchText(s, LoadString6(), 1, LoadString60())),
        Fo(LoadString1187(), LoadString1081(), FlightPlan.ParkedSteps) with { Answer = s => LoadString984() },
        Fo(LoadString1214(), LoadString1081(), PairedSwitchTargets(0)) with { Answer = PairedSwitchAnswer },
        new ChecklistChallenge(LoadString1232(), LoadString107(), ItemCheck.Ask) { Answer = SelectorAnswer, Options = SelectorAnswerOptions },
        Auto(LoadString1131(), LoadString1282(), (s, f) => !s.Has(LoadString824()) || !(s[LoadString824()] > 1d) ? null : GetString3688()),
        Auto(LoadString1136(), LoadString1283(), (s, f) => ExpectedSwitchText(s, LoadString7(), 4, LoadString58())),
        Ask(LoadString1284(), LoadString1081()),
        Ask(LoadString1227(), LoadString1123())
    })
    {
        // Due once the approach phase is reached and `CalloutGenerator.IsConfiguredForLanding` is
        // true.
        Due = (s, phase, f) => phase == FlightPhase.Approach && CalloutGenerator.IsConfiguredForLanding(s)
    };

    /// <summary>
    /// The last two entries are the same instances as in `EngineStartSteps`, so targets stay in
    /// step with the engine start flow.
    /// </summary>
    private static readonly ChecklistStep[] ShutdownSteps =
    {
        new ChecklistStep(LoadString1285(), 0, null, null),
        new ChecklistStep(LoadString1286(), 1, null, null),
        new ChecklistStep(LoadString1287(), 1, null, null),
        new ChecklistStep(LoadString1288(), 0, null, null),
        new ChecklistStep(LoadString1094(), 0, null, null),
        EngineStartSteps[0],
        EngineStartSteps[1]
    };

    /// <summary>
    /// `WithoutWingLights` filters the steps item before checking. When the first officer does not
    /// handle wing lights, that switch is never requested.
    /// </summary>
    public static readonly ChecklistDefinition ShutdownChecklist = new ChecklistDefinition(LoadString1289(), LoadString1290(), ChecklistType.ReadAndDo, LoadString1291(), new[]
    {
        Auto(LoadString1136(), LoadString1081(), (s, f) => null) with
        {
            Answer = s => !s.Has(LoadString7()) || !(s[LoadString7()] < 0.5) ? LoadString1081() : LoadString757()
        },
        Fo(LoadString1187(), LoadString1081(), ShutdownSteps) with
        {
            Answer = s => LoadString984(),
            Verify = (s, f) => FirstMismatch(s, WithoutWingLights(f, ShutdownSteps))
        },
        new ChecklistChallenge(LoadString1292(), LoadString1293(), ItemCheck.Fo)
        {
            Do = EngineSelectorShutdownSteps,
            Verify = (s, f) => FirstMismatch(s, EngineSelectorShutdownSteps),
            Answer = SelectorStateAnswer
        },
        Ask(LoadString1151(), LoadString1081()) with
        {
            Instead = (s, f) => !f.FoHandlesApu || !s.Has(LoadString877()) || s[LoadString877()] > 50d ? null : LoadString1455(),
            Answer = ApuAnswer,
            Options = ApuAnswerOptions
        }
    })
    {
        // Due in TaxiIn, or when Parked with the engines still running, in either case only off
        // the runway.
        Due = (s, phase, f) => (phase == FlightPhase.TaxiIn || phase == FlightPhase.Parked && !s.EnginesStopped) && !s.OnRunway
    };

    /// <summary>
    /// The cool-down item has a WaitFor that holds until `CoolDownDuration` has passed since
    /// landing. Its `HoldAfter` adds a further 5 s.
    /// </summary>
    public static readonly ChecklistDefinition TaxiInChecklist = new ChecklistDefinition(LoadString874(), LoadString1294(), ChecklistType.FlowThenRead, LoadString1295(), new[]
    {
        Ask(LoadString1296(), LoadString1081()),
        Auto(LoadString1297(), LoadString1123(), (s, f) => ApuSpoolingText(s)),
        Auto(LoadString1133(), LoadString1134(), (s, f) => SmallFlagsText(s)),
        Auto(LoadString1135(), LoadString107(), (s, f) => !EnginesShutDown(s) ? LoadString2136() : null) with
        {
            HoldSay = s => LoadString2115(),
            WaitFor = (s, f) => !EnginesShutDown(s) && f.LandedAt is TimeSpan landed && s.TimeUtc - landed < CoolDownDuration ? GetString3723() : null,
            HoldAfter = TimeSpan.FromSeconds(5d)
        },
        Fo(LoadString1214(), LoadString107(), PairedSwitchTargets(1)),
        Fo(LoadString1298(), LoadString107(),
            new ChecklistStep(LoadString1226(), 1, null, null),
            new ChecklistStep(LoadString1100(), 1, null, null),
            new ChecklistStep(LoadString1101(), 1, null, null)) with
        {
            WaitFor = (s, f) => !EnginesShutDown(s) || s.EnginesStopped ? null : GetString3724()
        },
        Fo(LoadString1232(), LoadString107(), EngineSelectorsOffSteps),
        Fo(LoadString1127(), LoadString107(), new ChecklistStep(LoadString1128(), 0, null, null)),
        Fo(LoadString1126(), LoadString107(),
            new ChecklistStep(LoadString1099(), 0, null, null),
            new ChecklistStep(LoadString1096(), 1, null, null),
            new ChecklistStep(LoadString1097(), 1, null, null),
            new ChecklistStep(LoadString1098(), 1, null, null))
    })
    {
        // Every Flow step is copied with a When that requires `EnginesStopped`, keeping any
        // existing When. No switch in this flow is requested while an engine still runs.
        Flow = PairedSwitchTargets(1)
            .Concat(new[]
            {
                new ChecklistStep(LoadString1226(), 1, null, null),
                new ChecklistStep(LoadString1100(), 1, null, null),
                new ChecklistStep(LoadString1101(), 1, null, null)
            })
            .Concat(EngineSelectorsOffSteps)
            .Concat(new[]
            {
                new ChecklistStep(LoadString1099(), 0, null, null),
                new ChecklistStep(LoadString1096(), 1, null, null),
                new ChecklistStep(LoadString1097(), 1, null, null),
                new ChecklistStep(LoadString1098(), 1, null, null)
            })
            .Select(step => step with { When = s => s.EnginesStopped && (step.When?.Invoke(s) ?? true) })
            .ToArray(),
        Due = (s, phase, f) => phase == FlightPhase.Parked && (s.EnginesStopped || f.Completed.ContainsKey(LoadString1289()))
            || phase == FlightPhase.Preflight && f.EnginesHaveRun && s.EnginesStopped
            || phase == FlightPhase.TaxiIn && IsParkedSafely(s) && f.Completed.ContainsKey(LoadString1289())
    };

    /// <summary>
    /// Flow-then-read. The APU and light items depend on timing fields in `FlightProgress`.
    /// </summary>
    public static readonly ChecklistDefinition AfterLandingChecklist = new ChecklistDefinition(LoadString1299(), LoadString1300(), ChecklistType.FlowThenRead, LoadString1301(), new[]
    {
        Ask(LoadString1296(), LoadString1081()),
        Fo(LoadString1184(), LoadString107(), new ChecklistStep(LoadString1185(), 0, null, null), new ChecklistStep(LoadString1186(), 0, null, null)),
        Fo(LoadString1188(), LoadString107(), new ChecklistStep(LoadString1189(), 1, null, null)),
        Auto(LoadString1191(), LoadString1302(), (s, f) => SingleFlagText(s)),
        Ask(LoadString1303(), LoadString107()),
        Fo(LoadString1304(), LoadString107(), new ChecklistStep(LoadString555(), 1, null, null), new ChecklistStep(LoadString1177(), 1, null, null)),
        Fo(LoadString1305(), LoadString107(), new ChecklistStep(LoadString1095(), 2, null, null)),
        Fo(LoadString1306(), LoadString107(), new ChecklistStep(LoadString880(), 0, null, null)),
        Auto(LoadString1151(), LoadString107(), (s, f) => ApuStartWaitText(s)) with
        {
            WaitFor = (s, f) => f.ApuBleedOffSince is TimeSpan since && s.TimeUtc - since < ApuBleedOffTime ? GetString3725() : null
        },
        Fo(LoadString1187(), LoadString107(),
            new ChecklistStep(LoadString1149(), 0, null, null),
            new ChecklistStep(LoadString1285(), 0, null, null),
            new ChecklistStep(LoadString1288(), 0, null, null),
            new ChecklistStep(LoadString1094(), 0, null, null),
            new ChecklistStep(LoadString1286(), 1, null, null),
            new ChecklistStep(LoadString1287(), 1, null, null),
            new ChecklistStep(LoadString1100(), 1, null, null)) with
        {
            WaitFor = (s, f) => !s.Has(LoadString877()) || !(s[LoadString877()] > 5d) ? null : GetString3726()
        },
        Auto(LoadString1140(), LoadString107(), (s, f) => ExpectedSwitchText(s, LoadString1463(), 0, GetString3727())),
        Ask(LoadString1307(), LoadString107()),
        Auto(LoadString1306(), LoadString982(), (s, f) => ExpectedSwitchText(s, LoadString880(), 1, GetString3728()))
    })
    {
        // The Flow sets three switches. Due returns false for every state, so this predicate never
        // selects the checklist.
        Flow = new[]
        {
            new ChecklistStep(LoadString1185(), 0, null, null),
            new ChecklistStep(LoadString1186(), 0, null, null),
            new ChecklistStep(LoadString1189(), 1, null, null)
        },
        Due = (s, phase, f) => false
    };

    /// <summary>
    /// `InSequence` is false, and the definition appears only in `AllChecklistsWithExtras`.
    /// </summary>
    public static readonly ChecklistDefinition PostFlightChecklist = new ChecklistDefinition(LoadString1308(), LoadString1309(), ChecklistType.FlowThenRead, LoadString1310(), new[]
    {
        Ask(LoadString1155(), LoadString1156()),
        Auto(LoadString1311(), LoadString1156(), (s, f) => f.Perf.V1.HasValue ? null : GetString3710()),
        Ask(LoadString1218(), LoadString1219()),
        Ask(LoadString1244(), LoadString1245()),
        Auto(LoadString1136(), LoadString1217(), TakeoffFlapsCheck),
        Auto(LoadString1208(), LoadString1217(), TrimMismatchText) with { WaitFor = TrimStabWait },
        Ask(LoadString1220(), LoadString1163()) with { Brief = TakeoffBriefingSpec },
        Ask(LoadString1270(), LoadString1123())
    })
    {
        InSequence = false
    };

    /// <summary>
    /// `InSequence` is false, and the definition appears only in `AllChecklistsWithExtras`.
    /// </summary>
    public static readonly ChecklistDefinition SecurityChecklist = new ChecklistDefinition(LoadString859(), LoadString1312(), ChecklistType.FlowThenRead, LoadString1257(), new[]
    {
        new ChecklistChallenge(LoadString1274(), LoadString984(), ItemCheck.Ask)
        {
            // Switch values 1–3 map to the matching options. Every other value, including 0 and
            // unreadable, maps to `LoadString984`.
            Options = AutobrakeAnswerOptions,
            Answer = s => s.ReadSwitch(LoadString924()) switch
            {
                1 => LoadString104(),
                2 => LoadString105(),
                3 => LoadString106(),
                _ => LoadString984()
            }
        },
        Auto(LoadString1313(), LoadString984(), (s, f) => f.Perf.Vref.HasValue ? null : GetString3721()),
        Ask(LoadString1277(), LoadString1163()) with { Brief = ApproachBriefingSpec },
        Ask(LoadString1270(), LoadString1123()),
        Ask(LoadString1227(), LoadString1123())
    })
    {
        InSequence = false
    };

    /// <summary>
    /// The fourteen definitions that carry Due predicates or run in sequence.
    /// </summary>
    public static readonly ChecklistDefinition[] AllChecklists =
    {
        PreStartChecklist, ApuChecklist, TaxiOutChecklist, EngineStartChecklist, BeforeTakeoffChecklist, TaxiChecklist, ArrivalChecklist,
        DescentChecklist, ClimbChecklist, CruiseChecklist, ParkedChecklist, ShutdownChecklist, TaxiInChecklist, AfterLandingChecklist
    };

    /// <summary>
    /// Appends the two out-of-sequence definitions to the fourteen, giving sixteen.
    /// </summary>
    public static readonly ChecklistDefinition[] AllChecklistsWithExtras = AllChecklists.Concat(new[] { PostFlightChecklist, SecurityChecklist }).ToArray();

    /// <summary>
    /// An expression-bodied property, so each access creates a new step. The target is always 2,
    /// and the third argument is true while the switch reads neither 1 nor 2.
    /// </summary>
    public static ChecklistStep ApuStartStep => new ChecklistStep(LoadString1026(), s => 2, s => s.ReadSwitch(LoadString1026()) is not (1 or 2), null, null);

    private static ChecklistChallenge Ask(string id, string label) => new ChecklistChallenge(id, label, ItemCheck.Ask);

    /// <summary>
    /// The Verify supplied here is the item's only check. A null return means the item is
    /// satisfied.
    /// </summary>
    private static ChecklistChallenge Auto(string id, string label, Func<AircraftState, FlightProgress, string> verify) =>
        new ChecklistChallenge(id, label, ItemCheck.Auto) { Verify = verify };

    /// <summary>
    /// Verify runs `FirstMismatch` over the same steps as Do, so what is requested and what is
    /// checked stay consistent unless a later `with` replaces Verify.
    /// </summary>
    private static ChecklistChallenge Fo(string id, string label, params ChecklistStep[] steps) =>
        new ChecklistChallenge(id, label, ItemCheck.Fo) { Do = steps, Verify = (s, f) => FirstMismatch(s, steps) };

    /// <summary>The text for a switch that reads other than expected; null when it matches or is not shown.</summary>
    public static string ExpectedSwitchText(AircraftState state, string name, int expected, string text)
    {
        // An unreadable switch yields null, so items on aircraft without that switch pass.
        int? value = state.ReadSwitch(name);
        return value.HasValue && value.Value != expected ? text : null;
    }

    /// <summary>
    /// Returns the same array unchanged when the first officer handles wing lights. Otherwise it
    /// returns a copy without the steps for `LoadString1288`.
    /// </summary>
    private static ChecklistStep[] WithoutWingLights(FlightProgress progress, ChecklistStep[] steps)
    {
        if (!progress.FoHandlesWingLights)
        {
            return steps.Where(step => step.Switch != LoadString1288()).ToArray();
        }

        return steps;
    }

    /// <summary>The request for the first step whose switch is not where it should be, or null once all match.</summary>
    private static string FirstMismatch(AircraftState state, ChecklistStep[] steps)
    {
        foreach (ChecklistStep step in steps)
        {
            // Steps whose When is false are skipped, so a gated step cannot fail while its
            // condition is off.
            if (step.When != null && !step.When(state))
            {
                continue;
            }

            // The target is computed from the state on every call, because `Target` can depend on
            // live readings.
            int target = step.Target(state);
            int? actual = state.ReadSwitch(step.Switch);
            // A switch the state cannot read is treated as matching. Only a known, different value
            // produces a request.
            if (actual.HasValue && actual.Value != target)
            {
                // Looks up the switch label in `SwitchTable.Entries` and appends the phrase
                // `ChecklistRunner.PhraseFor` gives for the target value.
                return LoadString47() + SwitchTable.Entries[step.Switch].Label.ToLowerInvariant() + LoadString77() + ChecklistRunner.PhraseFor(step.Switch, target);
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the first non-null text. Argument order therefore sets which problem is spoken when
    /// several fail.
    /// </summary>
    private static string FirstOf(params string[] holds) => holds.FirstOrDefault(hold => hold != null);

    /// <summary>
    /// Creates two new steps with the given fixed target on each call, for the same pair of
    /// switches as `PairedSwitchArmSteps`.
    /// </summary>
    private static ChecklistStep[] PairedSwitchTargets(int target) => new[]
    {
        new ChecklistStep(LoadString962(), target, null, null),
        new ChecklistStep(LoadString963(), target, null, null)
    };

    /// <summary>
    /// The reading name is a prefix plus the engine number. A missing reading returns true, so the
    /// test step it gates is not blocked.
    /// </summary>
    private static bool EngineAbove(AircraftState state, int engine)
    {
        string name = LoadString964() + engine;
        return !state.Has(name) || state[name] >= 2500d;
    }

    /// <summary>
    /// This is the lower counterpart of `EngineAbove`: below 1,500 instead of at or above 2,500. A
    /// missing reading also counts as true.
    /// </summary>
    private static bool EngineBelow(AircraftState state, int engine)
    {
        string name = LoadString964() + engine;
        return !state.Has(name) || state[name] < 1500d;
    }

    public static string EngineThrustMismatch(AircraftState state)
    {
        // The factor is the third reading when it exists and is above 1, and 6.7 otherwise. With
        // no factor reading, a difference of 200 gives 1,340 > 1,100 and returns the text, while
        // 150 gives 1,005 and returns null.
        if (!state.Has(LoadString965()) || !state.Has(LoadString966())
            || !(Math.Abs(state[LoadString965()] - state[LoadString966()]) * (state.Has(LoadString967()) && state[LoadString967()] > 1d ? state[LoadString967()] : 6.7) > 1100d))
        {
            return null;
        }

        return LoadString968();
    }

    public static bool IsRolling(AircraftState state)
    {
        // Never reports rolling in the air.
        if (!state.OnGround)
        {
            return false;
        }

        // A reading below 2.5 alone counts as rolling.
        if (state.Has(LoadString969()) && state[LoadString969()] < 2.5)
        {
            return true;
        }

        // Either reading above 0.5, or a second reading within 0.5 of 5, counts as rolling.
        if (state[LoadString970()] > 0.5 || Math.Abs(state[LoadString971()] - 5d) < 0.5)
        {
            return true;
        }

        // Below 1 unit of ground speed, or without both readings needed for the angle test, this
        // is not rolling.
        if (state.GroundSpeed < 1d || !state.Has(LoadString972()) || !state.Has(LoadString855()))
        {
            return false;
        }

        // Takes the signed angle between one reading and the sum of two others, wrapped into
        // −180…180. For example, 10 against 200 gives −190 → 350 → 170. The state counts as
        // rolling when that angle exceeds 120.
        return Math.Abs(((state[LoadString972()] - (state[LoadString855()] + state[LoadString888()])) % 360d + 540d) % 360d - 180d) > 120d;
    }

    private static bool EnginesShutDown(AircraftState state)
    {
        // Without both readings, the state's own `EnginesStopped` decides.
        if (!state.Has(LoadString18()) || !state.Has(LoadString19()))
        {
            return state.EnginesStopped;
        }

        // Both readings must be at or below 0.5 for the engines to count as shut down.
        return !(state[LoadString18()] > 0.5) && !(state[LoadString19()] > 0.5);
    }

    private static string PushbackInProgress(AircraftState state, FlightProgress progress) => IsRolling(state) ? LoadString973() : null;

    public static string PushbackCheck(AircraftState state, FlightProgress progress)
    {
        // Returns null when no pushback question is asked or the answer was no.
        if (!progress.AskPushback || progress.PushbackWanted == false)
        {
            return null;
        }

        // An unanswered question holds the item on the question text.
        if (!progress.PushbackWanted.HasValue)
        {
            return LoadString974();
        }

        if (IsRolling(state))
        {
            // Records that movement was seen. Later calls, after the aircraft stops, then fall
            // through to null instead of waiting again.
            progress.PushbackSeen = true;
            return LoadString973();
        }

        // Holds on a waiting text until movement has been seen at least once.
        return !progress.PushbackSeen ? LoadString975() : null;
    }

    /// <summary>
    /// This indexes the reading without checking `Has` first, unlike most helpers here.
    /// </summary>
    private static string SwitchHoldWait(AircraftState state, FlightProgress progress) => state[LoadString976()] > 0.5 ? LoadString977() : null;

    private static string SelectorMidPosition(AircraftState state)
    {
        // Unreadable selectors count as 0 here. The text is returned when any selector reads 1.
        if (state.ReadSwitch(LoadString978()).GetValueOrDefault() != 1
            && state.ReadSwitch(LoadString979()).GetValueOrDefault() != 1
            && state.ReadSwitch(LoadString980()).GetValueOrDefault() != 1)
        {
            return null;
        }

        return LoadString981();
    }

    private static string SelectorAnswer(AircraftState state)
    {
        // Any selector at 2 answers `LoadString983`. Otherwise only the first selector decides: 1
        // answers `LoadString982`, and anything else answers `LoadString107`.
        if (state.ReadSwitch(LoadString978()).GetValueOrDefault() != 2 && state.ReadSwitch(LoadString979()).GetValueOrDefault() != 2
            && state.ReadSwitch(LoadString980()).GetValueOrDefault() != 2)
        {
            return state.ReadSwitch(LoadString978()).GetValueOrDefault() != 1 ? LoadString107() : LoadString982();
        }

        return LoadString983();
    }

    public static string SimPressureText(AircraftState state)
    {
        // With no pressure reading, a fixed answer is returned instead of a formatted value.
        if (!state.Has(LoadString790()))
        {
            return LoadString984();
        }

        bool inHg = state.ReadSwitch(LoadString986()).GetValueOrDefault() == 1;
        // The sim reading (inHg) is converted to hPa before formatting; the formatter then
        // receives the inHg flag so it can show the right unit.
        return LoadString985() + LevelPhrases.FormatPressure(state[LoadString790()] * 33.8638866667, inHg);
    }

    /// <summary>Compares the set altimeter with the reported QNH; null when it matches or nothing is known to check against.</summary>
    public static string QnhCheck(AircraftState state, MetarReport metar, Altimeter atis = null)
    {
        // Returns null when there is no setting reading, or when the switch `LoadString789` reads
        // 1.
        if (!state.Has(LoadString790()) || state.ReadSwitch(LoadString789()).GetValueOrDefault() == 1)
        {
            return null;
        }

        // A METAR report becomes an `Altimeter` only when it carries a QNH value. When neither
        // METAR nor ATIS gives one, nothing is checked.
        Altimeter reported = metar?.Qnh is double qnh ? new Altimeter(qnh, metar.QnhIsHpa) : null;
        if (reported == null && atis == null)
        {
            return null;
        }

        double setting = state[LoadString790()];
        // The ATIS unit is preferred. When ATIS is null, `reported` is non-null at this point,
        // because the both-null case has already returned.
        bool isHpa = atis?.IsHpa ?? reported.IsHpa;
        // The simulator value is used only inside 25–33, so it counts as inHg. It is rounded to a
        // whole hPa (×33.8638866667) or to hundredths of an inHg, in the unit just chosen.
        Altimeter simulated = state.Has(LoadString791()) && state[LoadString791()] > 25d && state[LoadString791()] < 33d
            ? new Altimeter(isHpa ? Math.Round(state[LoadString791()] * 33.8638866667) : Math.Round(state[LoadString791()] * 100d) / 100d, isHpa)
            : null;
        // The METAR is trusted against the sim when there is no sim value, or when the two differ
        // by at most 2 hPa. For example, if `reported.InHg` is 29.92 and the sim reads 29.80, 0.12
        // × 33.86 ≈ 4.1 hPa fails.
        bool reportedMatchesSim = reported != null && (simulated == null || Math.Abs(state[LoadString791()] - reported.InHg) * 33.8638866667 <= 2d);

        // The setting passes if it matches ATIS or the sim value. It can also match the METAR, but
        // only when there is no ATIS or the METAR agrees with the sim.
        if (atis?.MatchesPressure(setting) == true || simulated?.MatchesPressure(setting) == true || reported != null && (atis == null | reportedMatchesSim) && reported.MatchesPressure(setting))
        {
            return null;
        }

        // ATIS text takes priority when asking for a new setting.
        if (atis != null)
        {
            return LoadString987() + atis.Text;
        }

        // Without ATIS, the METAR value is asked for when it agrees with the sim.
        if (reportedMatchesSim)
        {
            return LoadString987() + reported.Text;
        }

        // Reached only with a non-null reported that disagrees with a non-null simulated, so the
        // sim value is asked for, with a suffix.
        return LoadString987() + simulated.Text + LoadString988();
    }

    public static string AltimeterSettingText(AircraftState state, MetarReport metar, Altimeter atis = null)
    {
        // Needs a sim pressure reading inside 25–33. Otherwise there is nothing to compare.
        if (!(state.Has(LoadString791()) && state[LoadString791()] > 25d && state[LoadString791()] < 33d))
        {
            return null;
        }

        Altimeter reported = metar?.Qnh is double qnh ? new Altimeter(qnh, metar.QnhIsHpa) : null;
        // ATIS is preferred over the METAR as the target.
        Altimeter target = atis ?? reported;
        if (target == null)
        {
            return null;
        }

        // Within 2 hPa of the target, nothing is said.
        if (Math.Abs(state[LoadString791()] - target.InHg) * 33.8638866667 <= 2d)
        {
            return null;
        }

        // The sim value is rounded in the target's unit. The source and closing words are chosen
        // by whether ATIS or the METAR gave the target.
        Altimeter simulated = new Altimeter(target.IsHpa ? Math.Round(state[LoadString791()] * 33.8638866667) : Math.Round(state[LoadString791()] * 100d) / 100d, target.IsHpa);
        string source = atis != null ? LoadString990() : LoadString989();
        string tail = atis != null ? LoadString992() : LoadString991();
        return LoadString993() + simulated.Text + LoadString994() + source + LoadString397() + target.Text + LoadString995() + tail;
    }

    private static string PairedSwitchAnswer(AircraftState state)
    {
        // A value of 0 answers `LoadString983`, a value of 1 answers `LoadString107`, and every
        // other value, including unreadable, answers `LoadString982`.
        return state.ReadSwitch(LoadString962()) switch
        {
            0 => LoadString983(),
            1 => LoadString107(),
            _ => LoadString982()
        };
    }

    private static string TakeoffFlapsCheck(AircraftState state, FlightProgress progress)
    {
        // An unreadable flap switch passes.
        int? flaps = state.ReadSwitch(LoadString7());
        if (!flaps.HasValue)
        {
            return null;
        }

        // A planned flap index must match exactly.
        if (progress.TakeoffFlapIndex is int planned)
        {
            return flaps.Value != planned ? LoadString996() : null;
        }

        // With no plan, any index from 1 to 3 is accepted.
        return flaps.Value < 1 || flaps.Value > 3 ? LoadString996() : null;
    }

    /// <summary>
    /// Adds at most three names, always in the same order. `JoinWithAnd` and `BriefingLines` rely
    /// on that order.
    /// </summary>
    public static List<string> ActiveLightsList(AircraftState state)
    {
        List<string> lights = new List<string>();
        if (state.Has(LoadString997()) && state[LoadString997()] > 0.5)
        {
            lights.Add(LoadString997());
        }

        if (state.Has(LoadString998()) && state[LoadString998()] > 0.5)
        {
            lights.Add(LoadString999());
        }

        if (state.Has(LoadString1000()) && state[LoadString1000()] > 0.5)
        {
            lights.Add(LoadString1001());
        }

        return lights;
    }

    public static string JoinWithAnd(IReadOnlyList<string> items)
    {
        // The pair formed by the second and third names, in this order, gets a fixed phrase
        // instead of being joined.
        if (items.Count == 2 && items[0] == LoadString999() && items[1] == LoadString1001())
        {
            return LoadString1002();
        }

        // With more than two items, only the first three are used. `ActiveLightsList` never
        // returns more.
        if (items.Count > 2)
        {
            return items[0] + LoadString62() + items[1] + LoadString636() + items[2];
        }

        return string.Join(LoadString636(), items);
    }

    /// <summary>
    /// Returns null for every item except `LoadString1003`, and for that item when no light is on.
    /// The text it builds matches an entry of `BriefingLines`.
    /// </summary>
    public static string ListedItemText(string item, AircraftState state)
    {
        if (item == LoadString1003())
        {
            List<string> lights = ActiveLightsList(state);
            if (lights != null && lights.Count > 0)
            {
                return LoadString1004() + JoinWithAnd(lights) + LoadString1005();
            }
        }

        return null;
    }

    private static string PairNotOneText(AircraftState state)
    {
        // An unreadable switch does not count. Both switches off target return one text, and a
        // single one returns its own text.
        bool first = state.ReadSwitch(LoadString1006()) is int a && a != 1;
        bool second = state.ReadSwitch(LoadString1007()) is int b && b != 1;
        if (first && second)
        {
            return LoadString1010();
        }

        if (first)
        {
            return LoadString1009();
        }

        return second ? LoadString1008() : null;
    }

    private static string PairNotZeroText(AircraftState state)
    {
        // The same pattern as `PairNotOneText`, for two other switches, against the value 0.
        bool first = state.ReadSwitch(LoadString1011()) is int a && a != 0;
        bool second = state.ReadSwitch(LoadString1012()) is int b && b != 0;
        if (first && second)
        {
            return LoadString1015();
        }

        if (first)
        {
            return LoadString1014();
        }

        return second ? LoadString1013() : null;
    }

    private static string EnginePairText(AircraftState state)
    {
        // Each engine switch counts only when readable and non-zero.
        bool first = state.ReadSwitch(LoadString18()) is int a && a != 0;
        bool second = state.ReadSwitch(LoadString19()) is int b && b != 0;
        if (first && second)
        {
            return LoadString1018();
        }

        if (first)
        {
            return LoadString1017();
        }

        return second ? LoadString1016() : null;
    }

    private static string SelectorsOffText(AircraftState state)
    {
        // Checks the selectors in order and reports only the first one reading 0. Unreadable
        // selectors are ignored.
        if (state.ReadSwitch(LoadString978()) == 0)
        {
            return LoadString1019();
        }

        if (state.ReadSwitch(LoadString979()) == 0)
        {
            return LoadString1020();
        }

        if (state.ReadSwitch(LoadString980()) == 0)
        {
            return LoadString1021();
        }

        return null;
    }

    public static string ThrustReverserCheck(AircraftState state)
    {
        // Without both readings, this passes.
        if (state.Has(LoadString21()) && state.Has(LoadString22()))
        {
            // `Math.Round` rounds halves to even by default, so 9.5 becomes 10 and 8.5 becomes 8.
            // Any pair other than 10 and 9 returns the text.
            if ((int)Math.Round(state[LoadString21()]) != 10 || (int)Math.Round(state[LoadString22()]) != 9)
            {
                return LoadString1022();
            }
        }

        return null;
    }

    /// <summary>The approach is set up and can be briefed: ApproachSetupCheck finds nothing missing.</summary>
    public static bool IsApproachBriefed(FlightProgress progress) => ApproachSetupCheck(progress) == null;

    public static string ApproachSetupCheck(FlightProgress progress)
    {
        // Both missing returns a combined text before the single-item texts are tried.
        if (progress.Briefing.Approach == null && !progress.Perf.Vref.HasValue)
        {
            return LoadString1025();
        }

        if (progress.Briefing.Approach == null)
        {
            return LoadString1024();
        }

        return progress.Perf.Vref.HasValue ? null : LoadString1023();
    }

    public static string ApuStartWaitText(AircraftState state)
    {
        // A readable start switch decides by itself: any non-zero value returns the text.
        int? start = state.ReadSwitch(LoadString1026());
        if (start.HasValue)
        {
            return start.Value != 0 ? LoadString1027() : null;
        }

        // Without the switch, a reading above 5 returns the same text.
        return state.Has(LoadString877()) && state[LoadString877()] > 5d ? LoadString1027() : null;
    }

    public static int? AutobrakeSetting(FlightProgress progress)
    {
        // Lower-casing before comparing makes the match case-insensitive. A missing briefing value
        // gives null.
        string setting = progress.Briefing.Autobrake?.ToLowerInvariant();
        if (setting == null)
        {
            return null;
        }

        if (setting == LoadString162() || setting == LoadString1029())
        {
            return 1;
        }

        if (setting == LoadString1028() || setting == LoadString163())
        {
            return 2;
        }

        if (setting == LoadString1030() || setting == LoadString164())
        {
            return 3;
        }

        if (setting == LoadString165())
        {
            return 0;
        }

        // An unrecognised string gives null, which the `CruiseChecklist` `DoBy` turns into an
        // empty step list.
        return null;
    }

    public static string AutobrakeCheck(AircraftState state, FlightProgress progress)
    {
        // Only when both the planned and the actual value are known and differ. The label switch
        // covers 0 and anything else under its default.
        if (AutobrakeSetting(progress) is int planned && state.ReadSwitch(LoadString924()) is int actual && actual != planned)
        {
            string label = planned switch
            {
                1 => LoadString162(),
                2 => LoadString163(),
                3 => LoadString164(),
                _ => LoadString165()
            };
            return LoadString1031() + label + LoadString1032();
        }

        return null;
    }

    public static string ApuBleedWait(AircraftState state, FlightProgress progress)
    {
        // Settled when the reading is missing or the switch `LoadString1033` reads 1.
        bool settled = !state.Has(LoadString877()) || state.ReadSwitch(LoadString1033()).GetValueOrDefault() == 1;
        if (!settled)
        {
            // Otherwise the state is settled only while the start switch reads neither 1 nor 2.
            settled = !(state.ReadSwitch(LoadString1026()) is 1 or 2);
        }

        if (settled)
        {
            return null;
        }

        // An unsettled state still passes once `ApuAtSpeedSince` lies at least `LandedWaitTime`
        // (10 s) in the past.
        if (progress.ApuAtSpeedSince is TimeSpan since && state.TimeUtc - since >= LandedWaitTime)
        {
            return null;
        }

        return LoadString1034();
    }

    private static bool IsFlagOn(AircraftState state, string name, double threshold = 0.5)
    {
        // The reading name is a prefix plus `name`. A missing reading counts as off.
        return state.Has(LoadString1035() + name) && state[LoadString1035() + name] > threshold;
    }

    private static string ListText(string single, string plural, string tail, params (bool, string)[] parts)
    {
        // Keeps only the names whose flag is true, in the order given. No active flag gives null.
        List<string> active = parts.Where(part => part.Item1).Select(part => part.Item2).ToList();
        if (active.Count == 0)
        {
            return null;
        }

        // Two or more names are joined with one separator between the leading names and another
        // before the last, so three names read as the first, separator, second, other separator,
        // third.
        string joined = active.Count == 1
            ? active[0]
            : string.Join(LoadString62(), active.Take(active.Count - 1)) + LoadString636() + active[active.Count - 1];
        // The count picks the single or plural opening and middle word. `LoadString77` is placed
        // between every part, then the tail.
        return (active.Count == 1 ? single : plural) + LoadString77() + joined + LoadString77() + (active.Count == 1 ? LoadString1037() : LoadString1036()) + LoadString77() + tail;
    }

    private static string SmallFlagsText(AircraftState state)
    {
        // These flags use a low threshold of 0.03 instead of the usual 0.5.
        bool first = IsFlagOn(state, LoadString1038(), 0.03);
        bool second = IsFlagOn(state, LoadString1039(), 0.03);
        if (first && second)
        {
            return LoadString1042();
        }

        if (first)
        {
            return LoadString1041();
        }

        return second ? LoadString1040() : null;
    }

    private static string EitherFlagText(AircraftState state)
    {
        // Either flag alone triggers the same text.
        if (!IsFlagOn(state, LoadString1043()) && !IsFlagOn(state, LoadString1044()))
        {
            return null;
        }

        return LoadString1045();
    }

    private static string FirstListText(AircraftState state)
    {
        return ListText(LoadString1046(), LoadString1047(), LoadString165(),
            (IsFlagOn(state, LoadString1048()), LoadString1049()),
            (IsFlagOn(state, LoadString1050()), LoadString1051()),
            (IsFlagOn(state, LoadString1052()), LoadString1053()),
            (IsFlagOn(state, LoadString1054()), LoadString1055()));
    }

    private static string SecondListText(AircraftState state)
    {
        // Each listed name is active when either of its two flags is on.
        return ListText(LoadString1056(), LoadString1057(), LoadString1058(),
            (IsFlagOn(state, LoadString1059()) || IsFlagOn(state, LoadString1060()), LoadString1061()),
            (IsFlagOn(state, LoadString1062()) || IsFlagOn(state, LoadString1063()), LoadString1064()));
    }

    private static string ThirdListText(AircraftState state)
    {
        // The same string serves as both the single and the plural opening.
        return ListText(LoadString1065(), LoadString1065(), LoadString1066(),
            (IsFlagOn(state, LoadString1067()), LoadString1068()),
            (IsFlagOn(state, LoadString1069()), LoadString1070()),
            (IsFlagOn(state, LoadString1071()), LoadString1072()));
    }

    public static double? TakeoffTrimValue(AircraftState state)
    {
        if (!state.Has(LoadString878()))
        {
            return null;
        }

        // Rounded to one decimal. A reading of 2 gives 7 + 1.0387 = 8.0387, which becomes 8.0.
        return Math.Round(7d + 0.5193456245131135 * state[LoadString878()], 1);
    }

    public static string TrimStabWait(AircraftState state, FlightProgress progress)
    {
        // Holds only when a planned trim exists and the trim moved less than `StabTrimWait` ago.
        // Without a plan there is nothing to wait for.
        if (progress.TakeoffTrim.HasValue && progress.StabTrimMovedAt is TimeSpan moved && state.TimeUtc - moved < StabTrimWait)
        {
            return LoadString1073();
        }

        return null;
    }

    public static string TrimMismatchText(AircraftState state, FlightProgress progress)
    {
        // Both values are compared at one decimal. A plan of 8.04 rounds to 8.0 and matches an
        // actual 8.0. A plan of 8.06 rounds to 8.1 and fails by 0.1.
        if (progress.TakeoffTrim is double planned && TakeoffTrimValue(state) is double actual && !(Math.Abs(actual - Math.Round(planned, 1)) <= 0.049999999))
        {
            return LoadString1074() + FormatNumber(planned) + LoadString1075() + FormatNumber(actual) + LoadString133();
        }

        return null;
    }

    private static string FourthListText(AircraftState state)
    {
        return ListText(LoadString1076(), LoadString1077(), LoadString165(),
            (IsFlagOn(state, LoadString1078()), LoadString1049()),
            (IsFlagOn(state, LoadString1079()), LoadString1051()));
    }

    private static string ApuAnswer(AircraftState state)
    {
        // An absent reading answers `LoadString1081`, and a reading at or below 50 answers
        // `LoadString107`.
        if (!state.Has(LoadString877()))
        {
            return LoadString1081();
        }

        if (!(state[LoadString877()] > 50d))
        {
            return LoadString107();
        }

        // Above 50, a start switch at 0 answers `LoadString1080`, and any other or unreadable
        // value answers `LoadString983`.
        return state.ReadSwitch(LoadString1026()) == 0 ? LoadString1080() : LoadString983();
    }

    private static string SelectorStateAnswer(AircraftState state)
    {
        // Unreadable selectors are dropped before the answer is chosen.
        List<int> values = new[] { LoadString978(), LoadString979(), LoadString980() }
            .Select(name => state.ReadSwitch(name))
            .Where(value => value.HasValue)
            .Select(value => value.Value)
            .ToList();
        if (values.Count == 0)
        {
            return LoadString1081();
        }

        // Any 2 wins first, then all 0, then all 1. A mix such as 1, 0, 1 falls through to
        // `LoadString1081`.
        if (values.Any(value => value == 2))
        {
            return LoadString983();
        }

        if (values.All(value => value == 0))
        {
            return LoadString107();
        }

        if (values.All(value => value == 1))
        {
            return LoadString982();
        }

        return LoadString1081();
    }

    private static string SingleFlagText(AircraftState state) => IsFlagOn(state, LoadString1082()) ? LoadString1083() : null;

    private static string CvrTestCheck(AircraftState state, FlightProgress progress)
    {
        // Passes when the reading is absent or the test has already been recorded.
        if (!state.Has(LoadString883()) || progress.CvrTested)
        {
            return null;
        }

        return LoadString1084();
    }

    private static string PairFlagText(AircraftState state)
    {
        // Both above 0.5 gives a combined text. Otherwise each flag alone has its own text.
        bool first = state.Has(LoadString1085()) && state[LoadString1085()] > 0.5;
        bool second = state.Has(LoadString1086()) && state[LoadString1086()] > 0.5;
        if (first && second)
        {
            return LoadString1089();
        }

        if (first)
        {
            return LoadString1088();
        }

        return second ? LoadString1087() : null;
    }

    /// <summary>The call when any of the EMS tests can be run in this aircraft and has not been done yet.</summary>
    private static string EmsTestRequest(AircraftState state, FlightProgress progress, string call, params string[] tests)
    {
        // Looks up each test's readings in `EmsTestMap`. An unlisted test gives a default tuple
        // with a null array, which falls back to `LoadString885`. A test is pending when any of
        // its readings exists and it is not yet in `EmsTestsDone`.
        bool pending = tests.Any(test =>
            (EmsTestMap.FirstOrDefault(entry => entry.Item1 == test).Item2 ?? new[] { LoadString885() }).Any(state.Has)
            && !progress.EmsTestsDone.Contains(test));
        return pending ? call : null;
    }

    private static string StallTestCheck(AircraftState state, FlightProgress progress)
    {
        // If the test cannot be run here, or is already done, the item passes.
        if (EmsTestRequest(state, progress, LoadString1090(), LoadString862()) == null)
        {
            return null;
        }

        // After the pusher step, the text depends on whether the message has been seen. Before it,
        // the first instruction is returned.
        if (progress.StallPusherDone)
        {
            return !progress.StallProtectCasSeen ? LoadString1091() : LoadString1092();
        }

        return LoadString1090();
    }

    public static bool IsApuReady(AircraftState state)
    {
        // Ready when the reading is missing or at least 95. Below 95, readiness needs the switch
        // `LoadString1033` at 1.
        bool ready = state.Has(LoadString877()) && !(state[LoadString877()] >= 95d)
            ? state.ReadSwitch(LoadString1033()).GetValueOrDefault() == 1
            : true;
        if (!ready)
        {
            // When that fails, the start switch at 1 or 2 still counts as ready.
            ready = state.ReadSwitch(LoadString1026()) is 1 or 2;
        }

        return ready;
    }

    private static string ApuSpoolingText(AircraftState state)
    {
        // Speaks only while the reading exists, is below 95 and the switch `LoadString1033` is not
        // 1. Unlike `IsApuReady`, it does not look at the start switch.
        if (!state.Has(LoadString877()) || !(state[LoadString877()] < 95d) || state.ReadSwitch(LoadString1033()).GetValueOrDefault() == 1)
        {
            return null;
        }

        return LoadString1093();
    }

    /// <summary>The item waits while the standby instrument is still aligning.</summary>
    private static bool PreStartItemApplies(AircraftState state, FlightProgress progress) => !progress.StandbyAligning;

    /// <summary>
    /// `DescentChecklist` uses this to gate its QNH item, which applies only airborne at or above
    /// the transition altitude.
    /// </summary>
    private static bool AboveTransitionAltitude(AircraftState state, FlightProgress progress) => !state.OnGround && state.Altitude >= progress.TransitionAltitude;

    /// <summary>
    /// Requires a descent rate steeper than 300 below the transition level. Level flight below the
    /// level does not qualify.
    /// </summary>
    private static bool DescendingBelowTransitionLevel(AircraftState state, FlightProgress progress) =>
        !state.OnGround && state.Altitude < progress.TransitionLevel && state.VerticalSpeed < -300d;

    public static bool IsReadyForTakeoff(AircraftState state, FlightProgress progress)
    {
        // On the ground and on a runway are required, and `MustLeaveRunway` blocks the check.
        if (!state.OnGround || !state.OnRunway || progress.MustLeaveRunway)
        {
            return false;
        }

        // Settled means at least 20 s on the runway according to `OnRunwaySince`.
        bool settled = progress.OnRunwaySince is TimeSpan since && (state.TimeUtc - since).TotalSeconds >= 20d;
        // The briefing runway is preferred, with the plan's origin runway as fallback.
        double? heading = ParseRunwayHeading(progress.Briefing.TakeoffRunway ?? progress.Plan?.OriginRunway);
        if (heading is double runwayHeading && state.Has(LoadString855()))
        {
            // The same wrap as `IsRolling` gives the heading error. For example, heading 265 on
            // runway 27 (270) gives 5, which is within 45. Otherwise being settled and nearly
            // stopped still counts.
            return Math.Abs(((state[LoadString855()] - runwayHeading) % 360d + 540d) % 360d - 180d) <= 45d || settled && state.GroundSpeed < 3d;
        }

        // Without a runway heading or a heading reading, only the 20 s on the runway decides.
        return settled;
    }

    public static double HeightAboveGround(AircraftState state)
    {
        // Any elevation not above −1000, including very low values and NaN, falls back to radio
        // altitude.
        if (!(state.DestinationElevation > -1000d))
        {
            return state.RadioAlt;
        }

        return state.Altitude - state.DestinationElevation;
    }

    public static double? ParseRunwayHeading(string runway)
    {
        if (runway == null)
        {
            return null;
        }

        // Keeps only the digits. For example, "27L" gives "27" and 270.
        string digits = new string(runway.Where(char.IsDigit).ToArray());
        // More than two digits, or a number outside 1–36, gives null. "123" and "0" both fail.
        if (digits.Length is < 1 or > 2 || !int.TryParse(digits, out int number) || number < 1 || number > 36)
        {
            return null;
        }

        return number * 10;
    }

    /// <summary>
    /// All four conditions must hold: on the ground, ground speed below 1, parking brake set and
    /// off the runway.
    /// </summary>
    public static bool IsParkedSafely(AircraftState state) => state.OnGround && state.GroundSpeed < 1d && state.ParkingBrake && !state.OnRunway;

    /// <summary>
    /// Invariant culture keeps the decimal separator the same whatever the system locale.
    /// </summary>
    internal static string FormatNumber(double value) => value.ToString(LoadString1314(), CultureInfo.InvariantCulture);
}
