/*
 * Turns a stream of aircraft state snapshots, each paired with a flight phase, into crew callout
 * messages, one EvaluateCallouts call per snapshot. Each callout has a string id, and the
 * firedCallouts set records which ids have been given, so an id plays once until a reset step or a
 * re-arm condition removes it. Fields hold the previous snapshot and phase, armed flags, and
 * timers stamped from state.TimeUtc, so the code can detect crossings between consecutive frames
 * and conditions held over time. Takeoff, climb, altitude, approach, go-around and landing checks
 * run in a fixed order inside EvaluateCallouts. ResetForDeparture, ResetApproach, EndGoAround and
 * the public ResetFlight each clear a chosen set of ids and timers. GetCalloutGroup and GroupsOff
 * only mark a message Silent; the message is still returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Advisories;
using App.Text;
using ZalmeVex.Core;

namespace Aircraft.CabinSound;

/// <summary>
/// Crew callout engine. Inputs are a stream of AircraftState snapshots; outputs are
/// CalloutMessage records for the host to play or display.
/// </summary>
public sealed class CalloutGenerator
{
    public const double IdleThreshold = 0.0001;
    public const double FourHundredFeet = 400d;
    public const string FourHundredFeetText = "Four hundred feet";
    public const string TenThousandLightsOffText = "Ten thousand feet, lights off";
    public const string TenThousandLightsOnText = "Ten thousand feet, lights on";
    public const string FlightLevelChangeText = "Flight level change set";
    public const string StableText = "Stable";
    public const string UnstableText = "Unstable";
    public const string UnstableGoAroundText = "Unstable, go around?";
    public const double MinimumClimbRadioAltitude = 20d;
    public const double TwoThousandFeet = 2000d;
    public const double FiveHundredFeet = 500d;
    /// <summary>
    /// Compared against the absolute LocNeedle value, and only while LateralMode is 6, both in the
    /// deviation callouts and in IsStabilizedApproach.
    /// </summary>
    public const double LocalizerDeviationLimit = 63.5;
    /// <summary>
    /// Compared against the absolute GsNeedle value while VerticalMode is 6 or 7, and only above a
    /// radio altitude of 200 in both places that use it.
    /// </summary>
    public const double GlideslopeDeviationLimit = 59.5;
    public const string SpoilersDeployedText = "Spoilers deployed";
    /// <summary>
    /// During Landing, the state counts as reversing only when both values under the LoadString782
    /// and LoadString783 keys are at or above this value; if either key is absent, ReverseSelected
    /// decides instead.
    /// </summary>
    public const double ReverseEprThreshold = 25d;
    public const double ReverserIdleLimit = 2d;

    /// <summary>
    /// Ids in this set always produce messages with Silent set, whatever GroupsOff holds. Both ids
    /// are also in ApproachCalloutIds, so approach resets re-enable them like the others.
    /// </summary>
    public static readonly HashSet<string> SilencedCallouts = new(StringComparer.Ordinal)
    {
        StringTable.LoadString723(), StringTable.LoadString717()
    };

    /// <summary>
    /// Wait between the 1000 ft crossing callout and the stable or unstable verdict. The verdict is
    /// dropped if height falls to 500 first.
    /// </summary>
    public static readonly TimeSpan LowHeightWarningDelay = TimeSpan.FromSeconds(1.5);
    /// <summary>
    /// How long an unstable state must last below 500 ft before the prompt fires, used when the
    /// 1000 ft verdict was stable or was never given.
    /// </summary>
    public static readonly TimeSpan SinkDelayLong = TimeSpan.FromSeconds(2.5);
    /// <summary>
    /// Shorter persistence used when the 1000 ft verdict was already unstable, so the prompt comes
    /// sooner.
    /// </summary>
    public static readonly TimeSpan SinkDelayShort = TimeSpan.FromSeconds(1);
    /// <summary>
    /// A go-around that neither cleans up nor sinks is ended after this time by EvaluateGoAround.
    /// </summary>
    public static readonly TimeSpan GoAroundTimeout = TimeSpan.FromMinutes(4);
    /// <summary>
    /// A deviation condition must stay active this long, measured from its first active frame,
    /// before it fires.
    /// </summary>
    public static readonly TimeSpan ConditionHoldTime = TimeSpan.FromSeconds(2);
    /// <summary>
    /// A deviation condition must stay inactive this long before its id is removed from
    /// firedCallouts and can fire again.
    /// </summary>
    public static readonly TimeSpan ConditionClearTime = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Minimum gap between two firings of the same deviation id, kept in lastCalloutTime.
    /// </summary>
    public static readonly TimeSpan RepeatCooldown = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Every id cleared by ResetApproach, EndGoAround, ResetForDeparture and ResetFlight. It
    /// includes the flap, flap-speed and go-around ids, so each new approach or go-around can
    /// announce them again.
    /// </summary>
    private static readonly string[] ApproachCalloutIds =
    {
        StringTable.LoadString734(), StringTable.LoadString722(), StringTable.LoadString692(), StringTable.LoadString710(),
        StringTable.LoadString705(), StringTable.LoadString723(), StringTable.LoadString733(), StringTable.LoadString706(),
        StringTable.LoadString702(), StringTable.LoadString729(), StringTable.LoadString716(), StringTable.LoadString717(),
        StringTable.LoadString718(), StringTable.LoadString700(), StringTable.LoadString736(), StringTable.LoadString727(),
        StringTable.LoadString711(), StringTable.LoadString737(), StringTable.LoadString714(), StringTable.LoadString693(),
        StringTable.LoadString715(), StringTable.LoadString724(), StringTable.LoadString725(), StringTable.LoadString735(),
        StringTable.LoadString826(), StringTable.LoadString827(), StringTable.LoadString828(), StringTable.LoadString829(),
        StringTable.LoadString772(), StringTable.LoadString810(), StringTable.LoadString811(), StringTable.LoadString812(),
        StringTable.LoadString813(), StringTable.LoadString814(), StringTable.LoadString815(), StringTable.LoadString817(),
        StringTable.LoadString818(), StringTable.LoadString819(), StringTable.LoadString820(), StringTable.LoadString822()
    };

    /// <summary>
    /// Climb ids cleared by ResetFlight. They are also appended to DepartureCalloutIds.
    /// </summary>
    private static readonly string[] ClimbCalloutIds =
    {
        StringTable.LoadString699(), StringTable.LoadString701(), StringTable.LoadString707(), StringTable.LoadString703(),
        StringTable.LoadString704(), StringTable.LoadString712(), StringTable.LoadString719(), StringTable.LoadString708(),
        StringTable.LoadString720(), StringTable.LoadString709(), StringTable.LoadString721(), StringTable.LoadString728(),
        StringTable.LoadString730()
    };

    /// <summary>
    /// Takeoff and landing ids followed by all climb ids. Static initializers run in textual order,
    /// so ClimbCalloutIds is already built when Concat runs here; moving this field above it would
    /// hand Concat a null array and throw.
    /// </summary>
    private static readonly string[] DepartureCalloutIds = new[]
    {
        StringTable.LoadString690(), StringTable.LoadString696(), StringTable.LoadString698(), StringTable.LoadString114(),
        StringTable.LoadString747(), StringTable.LoadString731(), StringTable.LoadString732(), StringTable.LoadString726(),
        StringTable.LoadString694(), StringTable.LoadString695(), StringTable.LoadString697()
    }.Concat(ClimbCalloutIds).ToArray();

    /// <summary>
    /// Indexed by flap setting minus one: entry 0 is the id the in-position callout uses for flaps
    /// 1, and so on up to flaps 4.
    /// </summary>
    private static readonly string[] FlapCalloutIds =
    {
        StringTable.LoadString693(), StringTable.LoadString715(), StringTable.LoadString724(), StringTable.LoadString725()
    };

    /// <summary>
    /// Parallel to FlapCalloutIds, again indexed by flap setting minus one, for the
    /// once-per-setting speed check made when flaps are selected.
    /// </summary>
    private static readonly string[] FlapSpeedCalloutIds =
    {
        StringTable.LoadString826(), StringTable.LoadString827(), StringTable.LoadString828(), StringTable.LoadString829()
    };

    /// <summary>
    /// Speed limits for flap settings 1 to 4, indexed by setting minus one. A selection counts as
    /// within limit at up to the limit plus 0.5; for flaps 3 that means 210.4 passes and 210.6 does
    /// not.
    /// </summary>
    public static readonly int[] FlapSpeedLimits = { 225, 210, 210, 185 };

    public static readonly string[] SpeedCalloutKeys =
    {
        StringTable.LoadString830(), StringTable.LoadString831(), StringTable.LoadString832(), StringTable.LoadString833(),
        StringTable.LoadString797(), StringTable.LoadString834(), StringTable.LoadString835(), StringTable.LoadString836()
    };

    /// <summary>
    /// Supplies V1, Vr, V2, Vfto, ArrVfto, Vref and TakeoffEpr. A null value switches off the
    /// checks that depend on it: a null V1 makes the lifted comparison false, for example.
    /// </summary>
    private PerformanceSettings perf;
    public PerformanceSettings Perf
    {
        get => perf;
        set => perf = value;
    }

    private double transitionAltitude;
    /// <summary>
    /// Used as the climb boundary in FormatSelectedAltitude and the transition callouts. The
    /// constructor sets it to 18000 unless told otherwise.
    /// </summary>
    public double TransitionAltitude
    {
        get => transitionAltitude;
        set => transitionAltitude = value;
    }

    /// <summary>
    /// Zero or less means unset, and the code falls back to TransitionAltitude wherever it needs a
    /// level. The constructor leaves it at zero.
    /// </summary>
    private double transitionLevel;
    public double TransitionLevel
    {
        get => transitionLevel;
        set => transitionLevel = value;
    }

    public CalloutGenerator(PerformanceSettings perf, double transitionAltitude = 18000d)
    {
        this.perf = perf;
        TransitionAltitude = transitionAltitude;
    }

    /// <summary>
    /// Mark an altitude as set by the aircraft. A matching selected-altitude change
    /// within two minutes is not announced.
    /// </summary>
    public void MarkAircraftSetAltitude(double altitude, TimeSpan time)
    {
        // Read in EvaluateCallouts: a later selected altitude within 50 of this value, seen less
        // than two minutes after the mark, is adopted without a callout.
        aircraftSetAltitude = altitude;
        aircraftSetAltitudeTime = time;
    }

    /// <summary>
    /// Starts as NaN, so the difference test against it is false until MarkAircraftSetAltitude is
    /// first called.
    /// </summary>
    private double aircraftSetAltitude = double.NaN;

    /// <summary>
    /// Central record of given callouts: EmitCallout only emits an id that it can add here, and
    /// every re-arm or reset works by removing ids.
    /// </summary>
    private readonly HashSet<string> firedCallouts = new();
    /// <summary>
    /// Starts true, so a first frame that is already on the ground is never treated as a touchdown.
    /// </summary>
    private bool wasOnGround = true;
    /// <summary>
    /// NaN compares unequal to every value, so the first valid selected altitude counts as a change
    /// and starts its settle timer.
    /// </summary>
    private double lastSelectedAltitude = double.NaN;
    /// <summary>
    /// NaN means nothing announced yet. The first valid selection is adopted silently, and only
    /// later changes of 100 or more can be announced.
    /// </summary>
    private double announcedSelectedAltitude = double.NaN;
    /// <summary>
    /// Null on the first call. Nearly every crossing test requires a previous snapshot, so no
    /// crossing fires on the first frame.
    /// </summary>
    private AircraftState? previousState;
    private FlightPhase? previousPhase;
    /// <summary>
    /// Time takeoff EPR was first reached in the current roll. It is cleared whenever EPR drops
    /// below the target, so the two-second hold must be continuous.
    /// </summary>
    private TimeSpan? takeoffThrustSince;
    /// <summary>
    /// 0 until the first 10,000 ft crossing, then 1 after an upward crossing and -1 after a
    /// downward one. The same direction cannot fire twice in a row.
    /// </summary>
    private int tenThousandDirection;
    /// <summary>
    /// Set once the aircraft reaches 10,300 and cleared at each crossing. Together with the 9,700
    /// flag, this stops small oscillations around 10,000 from re-firing.
    /// </summary>
    private bool aboveTenThousandArmed;
    private bool belowTenThousandArmed;

    private TimeSpan aircraftSetAltitudeTime;

    /// <summary>
    /// Host predicate asked whether a newly selected altitude was set automatically. When it
    /// returns true, the announcement is skipped.
    /// </summary>
    private Func<double, AircraftState, bool>? setByAircraft;

    public Func<double, AircraftState, bool>? SetByAircraft
    {
        get => setByAircraft;
        set => setByAircraft = value;
    }

    /// <summary>
    /// Time the selected altitude last changed. Both the 3 s settle for the proximity alert and the
    /// 2 s settle for announcing a new selection count from it.
    /// </summary>
    private TimeSpan selectedAltitudeChangedAt;
    /// <summary>
    /// Set once the target has been more than 1000 ft away after settling. The proximity alert
    /// needs it, so a selection made close by does not trigger the alert.
    /// </summary>
    private bool selectedAltitudeFarAway;
    /// <summary>
    /// Latched when the low approach window or RunwayFinal is seen. The altitude-based go-around
    /// test requires it.
    /// </summary>
    private bool approachArmed;
    /// <summary>
    /// Lowest altitude in the current approach, used to detect a sustained climb that discontinues
    /// the approach.
    /// </summary>
    private double lowestApproachAltitude = double.MaxValue;

    // Transition altitude / level crossing state, re-armed with hysteresis.
    private bool transitionAltitudeArmed;
    private bool transitionLevelArmed;
    /// <summary>
    /// True after a flap increase and false after a decrease or a reset sync. Only while true can
    /// the in-position callout fire.
    /// </summary>
    private bool flapsExtending;
    /// <summary>
    /// Set when an approach is discontinued or a go-around ends. It blocks a second discontinue
    /// count until descent faster than 300 fpm resumes.
    /// </summary>
    private bool approachDiscontinued;

    /// <summary>
    /// Time of the last upward transition-altitude crossing. Re-arming below TA minus 500 is
    /// refused for 60 s after it unless descending.
    /// </summary>
    private TimeSpan? transitionAltitudeCrossedAt;
    private TimeSpan? transitionLevelCrossedAt;
    private TimeSpan? touchdownAt;
    private TimeSpan? climbingAboveLowestSince;
    /// <summary>
    /// Set by EndGoAround; altitude-based go-around detection is refused for 60 s after it.
    /// </summary>
    private TimeSpan? goAroundEndedAt;

    /// <summary>
    /// Counts only go-arounds that ended with gear up and flaps 0, not those ended by sink, timeout
    /// or phase change.
    /// </summary>
    public int GoAroundsCleanedUp
    {
        get => goAroundsCleanedUp;
        private set => goAroundsCleanedUp = value;
    }

    private int goAroundsCleanedUp;

    /// <summary>
    /// Incremented once per discontinued approach in the approach block.
    /// </summary>
    public int Discontinued
    {
        get => discontinued;
        private set => discontinued = value;
    }

    private int discontinued;

    /// <summary>
    /// Compared with state.Altitude, so it must use the same reference. The callouts fire on
    /// descending crossings of minimums plus 500 and plus 100, and the non-precision check fires
    /// below minimums minus 50.
    /// </summary>
    public double? Minimums
    {
        get => minimums;
        set => minimums = value;
    }

    private double? minimums;

    /// <summary>
    /// Clamped to 0..10 wherever it is read. It widens only the upper speed band above Vref, never
    /// the lower one.
    /// </summary>
    public double GustAdditive
    {
        get => gustAdditive;
        set => gustAdditive = value;
    }

    private double gustAdditive;

    /// <summary>
    /// Enables the autopilot-below-minimums callout. It has no effect unless Minimums is set.
    /// </summary>
    public bool NonPrecision
    {
        get => nonPrecision;
        set => nonPrecision = value;
    }

    private bool nonPrecision;

    /// <summary>
    /// True from go-around detection until EndGoAround. While true, EvaluateGoAround replaces the
    /// normal approach callouts.
    /// </summary>
    private bool goingAround;
    private TimeSpan goAroundStartedAt;
    /// <summary>
    /// Start of a continuous sink below -300 fpm after the go-around climb callout. Ten seconds of
    /// it ends the go-around.
    /// </summary>
    private TimeSpan? goAroundSinkSince;
    /// <summary>
    /// Holds the boundary value last seen by the transition block. When TransitionAltitude or
    /// TransitionLevel changes, the value changes and the armed flags are derived again.
    /// </summary>
    private double transitionBoundaryKey = double.NaN;
    /// <summary>
    /// Lowest radio altitude in the current approach. The altitude stored beside it is the
    /// reference from which a go-around climb is measured.
    /// </summary>
    private double lowestRadioAlt = double.MaxValue;
    private double altitudeAtLowestRadioAlt = double.NaN;
    /// <summary>
    /// Time of the gear-up callout, shared by the climb and go-around paths. The gear-retracted
    /// callout waits on it.
    /// </summary>
    private TimeSpan? gearUpAt;
    /// <summary>
    /// Start of the 1.5 s wait between the 1000 ft crossing and the stable or unstable verdict.
    /// </summary>
    private TimeSpan? thousandFeetAt;
    private TimeSpan? unstableSince;
    /// <summary>
    /// True when the 1000 ft verdict was unstable. It selects the short sink delay for the
    /// low-height prompt.
    /// </summary>
    private bool unstableCalled;
    /// <summary>
    /// Latched once speed has come down near Vref while configured for landing. The speed deviation
    /// condition needs it above 500 ft radio.
    /// </summary>
    private bool speedCaptured;
    /// <summary>
    /// Peak airspeed during the ground roll, used by the rejected-takeoff check.
    /// </summary>
    private double maxTakeoffIas;
    private double maxTakeoffEpr;
    /// <summary>
    /// -1 means unsynced: the next EvaluateConfigurationCallouts call only records the current
    /// flaps and emits nothing.
    /// </summary>
    private int lastFlapIndex = -1;
    /// <summary>
    /// Set when the reversing callout fires. The reverser-idle callout needs it and clears it.
    /// </summary>
    private bool reversersDeployed;

    /// <summary>
    /// Per deviation id, the time its condition became active; removed when it goes inactive.
    /// </summary>
    private readonly Dictionary<string, TimeSpan> conditionStart = new();
    /// <summary>
    /// Per deviation id, the time its condition became inactive; the id is re-armed after
    /// ConditionClearTime.
    /// </summary>
    private readonly Dictionary<string, TimeSpan> conditionClear = new();
    /// <summary>
    /// Per deviation id, the time it last fired, used for RepeatCooldown.
    /// </summary>
    private readonly Dictionary<string, TimeSpan> lastCalloutTime = new();

    /// <summary>
    /// Group names from GetCalloutGroup. A callout whose group is in this set is returned with
    /// Silent set.
    /// </summary>
    public HashSet<string> GroupsOff { get; } = new();

    /// <summary>
    /// Builds the spoken text for a new selected altitude, choosing a flight-level or altitude
    /// phrase by comparing the rounded target with the transition limit.
    /// </summary>
    public string FormatSelectedAltitude(double selectedAltitude, double currentAltitude)
    {
        // Math.Round on a double rounds midpoints to even: 12350 gives 123.5, then 124 and 12400,
        // while 12250 gives 12200.
        double rounded = Math.Round(selectedAltitude / 100d) * 100d;
        bool climbing = rounded > currentAltitude;
        // Climbing compares with TransitionAltitude; descending or level uses TransitionLevel when
        // set, otherwise TransitionAltitude.
        double limit = climbing ? TransitionAltitude : TransitionLevel > 0d ? TransitionLevel : TransitionAltitude;
        // When climbing with a limit below 18000, the target must be above the limit to be a
        // flight level; otherwise reaching the limit is enough. With TA 5000, a climb to 5000
        // gives an altitude phrase; with TA 18000, a climb to 18000 gives a flight level. A limit
        // of zero gives an altitude phrase.
        string text = limit > 0d && ((climbing && limit < 18000d) ? rounded > limit : rounded >= limit)
            ? StringTable.LoadString688() + LevelPhrases.SpokenFlightLevel(((int)Math.Round(rounded / 100d)).ToString(StringTable.LoadString76(), CultureInfo.InvariantCulture), false)
            : LevelPhrases.SpokenAltitude(rounded);
        // Capitalises only the first character and appends the LoadString689 suffix.
        return char.ToUpperInvariant(text[0]) + text.Substring(1) + StringTable.LoadString689();
    }

    /// <summary>
    /// Arms are tested in order with ordinal string equality, and the first match wins. Ids not
    /// listed, such as the flap-speed, go-around and autopilot-disconnect ids, fall into the
    /// LoadString124 group.
    /// </summary>
    public static string GetCalloutGroup(string id)
    {
        // Map a callout id onto its group, so GroupsOff can silence a callout.
        return id switch
        {
            var k when k == StringTable.LoadString719() || k == StringTable.LoadString690() || k == StringTable.LoadString696()
                       || k == StringTable.LoadString698() || k == StringTable.LoadString699() || k == StringTable.LoadString114()
                       || k == StringTable.LoadString701() || k == StringTable.LoadString703() || k == StringTable.LoadString704()
                       || k == StringTable.LoadString707() || k == StringTable.LoadString708() || k == StringTable.LoadString709()
                       || k == StringTable.LoadString712() || k == StringTable.LoadString720() || k == StringTable.LoadString721()
                => StringTable.LoadString81(),
            var k when k == StringTable.LoadString730() || k == StringTable.LoadString691() || k == StringTable.LoadString713()
                       || k == StringTable.LoadString728() || k == StringTable.LoadString731() || k == StringTable.LoadString732()
                => StringTable.LoadString738(),
            var k when k == StringTable.LoadString737() || k == StringTable.LoadString692() || k == StringTable.LoadString693()
                       || k == StringTable.LoadString705() || k == StringTable.LoadString710() || k == StringTable.LoadString714()
                       || k == StringTable.LoadString715() || k == StringTable.LoadString722() || k == StringTable.LoadString723()
                       || k == StringTable.LoadString724() || k == StringTable.LoadString725() || k == StringTable.LoadString734()
                       || k == StringTable.LoadString735()
                => StringTable.LoadString199(),
            var k when k == StringTable.LoadString694() || k == StringTable.LoadString695() || k == StringTable.LoadString697()
                       || k == StringTable.LoadString716() || k == StringTable.LoadString717() || k == StringTable.LoadString726()
                => StringTable.LoadString739(),
            var k when k == StringTable.LoadString700() || k == StringTable.LoadString711() || k == StringTable.LoadString718()
                       || k == StringTable.LoadString727() || k == StringTable.LoadString733() || k == StringTable.LoadString736()
                => StringTable.LoadString740(),
            var k when k == StringTable.LoadString702() || k == StringTable.LoadString706() || k == StringTable.LoadString729()
                => StringTable.LoadString741(),
            _ => StringTable.LoadString124()
        };
    }

    /// <summary>True while a go-around is in progress.</summary>
    public bool GoingAround => goingAround;

    /// <summary>
    /// True once the localizer capture id has fired. It turns false again when approach ids are
    /// cleared.
    /// </summary>
    public bool LocalizerAliveCalled => firedCallouts.Contains(StringTable.LoadString734());

    /// <summary>
    /// When set and no on-ground frame has been seen, the first climb callout is marked as given
    /// without a message. The climb callouts that depend on it still work.
    /// </summary>
    public bool StartedInTheAir
    {
        get => startedInTheAir;
        set => startedInTheAir = value;
    }

    private bool startedInTheAir;
    private bool hasBeenOnGround;
    private bool runwayFinal;

    /// <summary>
    /// Host flag that opens the approach window and allows the 1000 ft callout even without a
    /// landing configuration.
    /// </summary>
    public bool RunwayFinal
    {
        get => runwayFinal;
        set => runwayFinal = value;
    }

    /// <summary>
    /// Runs every check for one snapshot and returns the messages emitted by it. Crossings compare
    /// against previousState, which is replaced only at the very end, so the caller must pass
    /// snapshots in time order.
    /// </summary>
    public List<CalloutMessage> EvaluateCallouts(AircraftState state, FlightPhase phase)
    {
        List<CalloutMessage> messages = [];

        // firedCallouts.Add returns false for an id already given, so a second request for the
        // same id, in this frame or a later one, emits nothing. Messages are stamped with the
        // snapshot time.
        void EmitCallout(string id, string text, Speaker speaker = Speaker.FirstOfficer)
        {
            if (firedCallouts.Add(id))
                messages.Add(new CalloutMessage(state.TimeUtc, speaker, id, text)
                {
                    Silent = SilencedCallouts.Contains(id) || GroupsOff.Contains(GetCalloutGroup(id))
                });
        }

        // A null time counts as not recent; otherwise recent means less than 60 s before this
        // snapshot.
        bool WasRecentlyTriggered(TimeSpan? time)
        {
            if (time.HasValue)
                return state.TimeUtc - time.GetValueOrDefault() < TimeSpan.FromSeconds(60);
            return false;
        }

        // Once set, this flag stays set for the life of the instance; none of the reset methods
        // clear it.
        if (state.OnGround) hasBeenOnGround = true;

        var p = previousState;
        // Ten-thousand-foot crossings are checked only airborne and with a previous frame. For
        // example, a climb from 9,900 to 10,050 with direction 0 fires the upward call. A later
        // dip from 10,050 to 9,990 fires nothing, because the downward branch needs the 10,300
        // flag, which was cleared at the upward crossing and is set again only on reaching 10,300.
        if (p != null && !state.OnGround)
        {
            if (state.Altitude >= 10300) aboveTenThousandArmed = true;
            if (state.Altitude <= 9700) belowTenThousandArmed = true;

            if (p.Altitude < 10000 && state.Altitude >= 10000 && tenThousandDirection != 1 && (tenThousandDirection == 0 || belowTenThousandArmed))
            {
                tenThousandDirection = 1;
                belowTenThousandArmed = aboveTenThousandArmed = false;
                // Both ids are removed so this crossing can fire even if it fired on an earlier
                // climb.
                firedCallouts.Remove(StringTable.LoadString730());
                firedCallouts.Remove(StringTable.LoadString728());
                EmitCallout(StringTable.LoadString728(), StringTable.LoadString742(), Speaker.FirstOfficer);
            }
            else if (p.Altitude > 10000 && state.Altitude <= 10000 && tenThousandDirection != -1 && (tenThousandDirection == 0 || aboveTenThousandArmed))
            {
                tenThousandDirection = -1;
                belowTenThousandArmed = aboveTenThousandArmed = false;
                firedCallouts.Remove(StringTable.LoadString728());
                firedCallouts.Remove(StringTable.LoadString730());
                EmitCallout(StringTable.LoadString730(), StringTable.LoadString743(), Speaker.FirstOfficer);
            }
        }

        // A return from TakeoffRoll to TaxiOut clears all takeoff state, so the next roll starts
        // its callouts from scratch.
        if (previousPhase == FlightPhase.TakeoffRoll && phase == FlightPhase.TaxiOut) ResetForDeparture();

        if (phase == FlightPhase.TakeoffRoll)
        {
            // With no TakeoffEpr the thrust callout never fires. Otherwise the target must hold
            // for 2 s: reached at 100.0 s, it fires on the first frame at or after 102.0 s.
            var takeoffEpr = perf.TakeoffEpr;
            if (takeoffEpr != null && HasReachedEpr(state, takeoffEpr.GetValueOrDefault()))
            {
                if (takeoffThrustSince == null) takeoffThrustSince = state.TimeUtc;

                var held = state.TimeUtc - takeoffThrustSince;
                if (held >= TimeSpan.FromSeconds(2))
                    EmitCallout(StringTable.LoadString690(), StringTable.LoadString744(), Speaker.FirstOfficer);
            }
            else
                takeoffThrustSince = null;

            // The 80-knot threshold is fixed and does not depend on perf.
            if (state.Ias >= 80) EmitCallout(StringTable.LoadString696(), StringTable.LoadString745(), Speaker.FirstOfficer);

            var v1 = perf.V1;
            // Fires 2 knots early: with V1 = 140, it fires at 138.
            if (v1 != null && state.Ias >= v1 - 2)
                EmitCallout(StringTable.LoadString698(), StringTable.LoadString113(), Speaker.FirstOfficer);

            var vr = perf.Vr;
            if (vr != null && state.Ias >= vr)
                EmitCallout(StringTable.LoadString114(), StringTable.LoadString746(), Speaker.FirstOfficer);

            // Peak airspeed and EPR are tracked only on the ground so the rejected-takeoff test
            // compares against ground-roll values.
            if (state.OnGround)
            {
                if (!double.IsNaN(state.Ias)) maxTakeoffIas = Math.Max(maxTakeoffIas, state.Ias);

                // Displayed EPR is preferred when present, falling back to Epr1. The same choice
                // is made in the go-around code.
                double epr = !double.IsNaN(state.DisplayedEpr1) ? state.DisplayedEpr1 : state.Epr1;
                if (!double.IsNaN(epr)) maxTakeoffEpr = Math.Max(maxTakeoffEpr, epr);

                // Thrust counts as reduced when EPR has fallen at least 0.1 from a peak above 1.2,
                // or reverse or ground spoilers are in use.
                bool thrustReduced = (!double.IsNaN(epr) && maxTakeoffEpr > 1.2 && epr <= maxTakeoffEpr - 0.1)
                          || state.ReverseSelected || state.GroundSpoilersDeployed;
                // Below V1 means the Vr callout has not fired and the peak speed is under V1. A
                // null V1 makes the comparison false, so the test passes.
                bool belowV1 = !firedCallouts.Contains(StringTable.LoadString114()) && !(maxTakeoffIas >= perf.V1);
                // Also needs a peak of at least 60 knots and a 5-knot loss. For example, a peak of
                // 95 knots, a current 89 knots and EPR down from 1.45 to 1.30 fire the captain
                // callout.
                if (thrustReduced && belowV1 && maxTakeoffIas >= 60 && maxTakeoffIas - state.Ias >= 5)
                    EmitCallout(StringTable.LoadString747(), StringTable.LoadString748(), Speaker.Captain);
            }
        }

        if (phase == FlightPhase.TakeoffRoll || phase == FlightPhase.Climb)
        {
            var v2 = perf.V2;
            // V2 needs either the ground or a radio altitude below 1500, and also the Vr callout
            // already given. If perf has no Vr, merely being airborne suffices.
            if (v2 != null && state.Ias >= v2.GetValueOrDefault()
                           && (state.OnGround || state.RadioAlt < 1500)
                           && (perf.Vr == null ? !state.OnGround : firedCallouts.Contains(StringTable.LoadString114())))
                EmitCallout(StringTable.LoadString699(), StringTable.LoadString115(), Speaker.FirstOfficer);
        }

        if (phase == FlightPhase.Climb && !state.OnGround)
        {
            // Triggers at 300 fpm or more between 20 and 3000 ft radio. If evaluation began
            // airborne with no ground contact yet, the id is only marked, so the later climb
            // callouts can still fire.
            if (state.VerticalSpeed >= 300 && state.RadioAlt >= 20 && state.RadioAlt < 3000 && !firedCallouts.Contains(StringTable.LoadString701()))
            {
                if (StartedInTheAir && !hasBeenOnGround)
                    firedCallouts.Add(StringTable.LoadString701());
                else
                    EmitCallout(StringTable.LoadString701(), StringTable.LoadString749(), Speaker.FirstOfficer);
            }

            // Fires on the frame that crosses 400 ft radio upward, but only below 1500 and after
            // the LoadString701 id.
            if (firedCallouts.Contains(StringTable.LoadString701()) && p != null && p.RadioAlt < 400 && state.RadioAlt >= 400 && state.RadioAlt < 1500)
                EmitCallout(StringTable.LoadString707(), StringTable.LoadString750(), Speaker.FirstOfficer);

            // The gear-up callout fires on the frame the gear indication goes from down to up, and
            // starts gearUpAt for the completion callout.
            if (p != null && p.GearDown && !state.GearDown && firedCallouts.Contains(StringTable.LoadString701()))
            {
                EmitCallout(StringTable.LoadString703(), StringTable.LoadString751(), Speaker.Captain);
                gearUpAt = state.TimeUtc;
            }
            if (gearUpAt != null)
            {
                var t = gearUpAt.GetValueOrDefault();
                // With the LoadString752 value present, completion means it is at most 0.0001.
                // Without it, 8 s after the gear-up callout is assumed.
                if (!state.GearDown && (state.Has(StringTable.LoadString752())
                        ? state[StringTable.LoadString752()] <= 0.0001
                        : (state.TimeUtc - t) >= TimeSpan.FromSeconds(8)))
                {
                    EmitCallout(StringTable.LoadString704(), StringTable.LoadString753(), Speaker.FirstOfficer);
                    gearUpAt = null;
                }
            }

            // Mode, autopilot and flap-retraction climb callouts apply only below 5000 ft radio,
            // after the LoadString701 id.
            if (firedCallouts.Contains(StringTable.LoadString701()) && state.RadioAlt < 5000)
            {
                // Edge test: fires only on the frame VerticalMode becomes 3.
                if (state.VerticalMode == 3
                    && p != null && p.VerticalMode != 3)
                    EmitCallout(StringTable.LoadString712(), StringTable.LoadString754(), Speaker.FirstOfficer);

                // Autopilot engagement is announced only on the engaging frame and only at 400 ft
                // radio or above.
                if (p != null && !p.Autopilot && state.Autopilot && state.RadioAlt >= 400)
                    EmitCallout(StringTable.LoadString719(), StringTable.LoadString755(), Speaker.FirstOfficer);

                if (state.RadioAlt >= 1000)
                {
                    var vfto = perf.Vfto;
                    // With Vfto 180 and flaps at 2 or more, the pair fires at 150 knots. Captain
                    // and first officer ids share one text and fire together.
                    if (vfto != null && state.Ias >= vfto - 30 && state.FlapIndex >= 2)
                    {
                        EmitCallout(StringTable.LoadString708(), StringTable.LoadString756(), Speaker.Captain);
                        EmitCallout(StringTable.LoadString720(), StringTable.LoadString756(), Speaker.FirstOfficer);
                    }

                    // With flaps exactly 1, the second pair waits until Vfto minus 10, which is
                    // 170 for Vfto 180.
                    if (vfto != null && state.Ias >= vfto - 10 && state.FlapIndex == 1)
                    {
                        EmitCallout(StringTable.LoadString709(), StringTable.LoadString757(), Speaker.Captain);
                        EmitCallout(StringTable.LoadString721(), StringTable.LoadString757(), Speaker.FirstOfficer);
                    }
                }
            }
        }

        // Transition crossings need both frames airborne, so a takeoff or landing frame cannot
        // count as a crossing.
        if (!state.OnGround && p != null && !p.OnGround)
        {
            // When TransitionLevel is unset, TransitionAltitude is used as the level too.
            double effectiveTransitionLevel = TransitionLevel > 0 ? TransitionLevel : TransitionAltitude;
            double flightLevel = effectiveTransitionLevel;
            double boundary = TransitionAltitude + flightLevel * 1000.0;
            // A changed boundary re-derives both flags from the previous altitude: armed to climb
            // through TA if below it, and armed to descend through the level if above it.
            if (transitionBoundaryKey != boundary)
            {
                transitionBoundaryKey = boundary;
                transitionAltitudeArmed = p.Altitude < TransitionAltitude;
                transitionLevelArmed = p.Altitude > flightLevel;
            }

            // Hysteresis: re-arms 500 below TA. Either the descent is faster than 100 fpm, or
            // there has been no upward crossing in the last 60 s.
            if (state.Altitude <= TransitionAltitude - 500 && (state.VerticalSpeed < -100 || !WasRecentlyTriggered(transitionAltitudeCrossedAt)))
                transitionAltitudeArmed = true;

            // Mirror rule for the level: re-arms 500 above it when climbing faster than 100 fpm or
            // after 60 s without a downward crossing.
            if (state.Altitude >= flightLevel + 500 && (state.VerticalSpeed > 100 || !WasRecentlyTriggered(transitionLevelCrossedAt)))
                transitionLevelArmed = true;

            // Needs more than 300 fpm, so drifting across TA in level flight does not fire. The id
            // is removed first so each armed crossing can fire.
            if (transitionAltitudeArmed && p.Altitude < TransitionAltitude && state.Altitude >= TransitionAltitude && state.VerticalSpeed > 300)
            {
                transitionAltitudeArmed = false;
                transitionAltitudeCrossedAt = state.TimeUtc;
                firedCallouts.Remove(StringTable.LoadString731());
                EmitCallout(StringTable.LoadString731(), StringTable.LoadString758(), Speaker.FirstOfficer);
            }

            // Descending crossing of the level, needing more than 300 fpm down.
            if (transitionLevelArmed && p.Altitude > flightLevel && state.Altitude <= flightLevel && state.VerticalSpeed < -300)
            {
                transitionLevelArmed = false;
                transitionLevelCrossedAt = state.TimeUtc;
                firedCallouts.Remove(StringTable.LoadString732());
                EmitCallout(StringTable.LoadString732(), StringTable.LoadString759(), Speaker.FirstOfficer);
            }
        }

        if (!state.OnGround && p != null && !p.OnGround)
        {
            // While the autopilot is on, the id is removed, so each disconnect can fire once. A
            // NaN radio altitude passes the not-below-50 test, because comparisons with NaN are
            // false.
            if (state.Autopilot) firedCallouts.Remove(StringTable.LoadString760());
            else if (p.Autopilot && state.Has(StringTable.LoadString8()) && !(state.RadioAlt < 50))
                EmitCallout(StringTable.LoadString760(), StringTable.LoadString761(), Speaker.FirstOfficer);

            // Same pattern for the LoadString762 value: above 0.5 re-arms, and falling to 0.5 or
            // less with the key present and radio altitude not below 100 fires.
            if (state[StringTable.LoadString762()] > 0.5) firedCallouts.Remove(StringTable.LoadString763());
            else if (p[StringTable.LoadString762()] > 0.5 && state.Has(StringTable.LoadString762()) && !(state.RadioAlt < 100))
                EmitCallout(StringTable.LoadString763(), StringTable.LoadString764(), Speaker.FirstOfficer);
        }

        if (!state.OnGround && !double.IsNaN(state.SelectedAltitude))
        {
            // A new selection re-arms the proximity alert and restarts both settle timers.
            if (state.SelectedAltitude != lastSelectedAltitude)
            {
                firedCallouts.Remove(StringTable.LoadString691());
                lastSelectedAltitude = state.SelectedAltitude;
                selectedAltitudeChangedAt = state.TimeUtc;
                selectedAltitudeFarAway = false;
            }

            // Proximity alert example: select 15,000, settle, and pass 13,900 (diff 1,100, marks
            // far away). Climbing at 1,500 fpm through 14,100 (diff 900) then fires. It fires once
            // per selection.
            double diff = state.SelectedAltitude - state.Altitude;
            bool settled = state.TimeUtc - selectedAltitudeChangedAt >= TimeSpan.FromSeconds(3.0);
            if (settled && Math.Abs(diff) > 1000.0)
                selectedAltitudeFarAway = true;
            // A positive product means vertical speed points toward the target; a zero or NaN
            // vertical speed gives false.
            bool towardsTarget = diff * state.VerticalSpeed > 0.0;
            if (settled && selectedAltitudeFarAway && Math.Abs(state.VerticalSpeed) > 500.0 && towardsTarget
                && Math.Abs(diff) <= 1000.0 && Math.Abs(diff) > 300.0)
                EmitCallout(StringTable.LoadString691(), StringTable.LoadString765(), Speaker.FirstOfficer);
            // The announced value is updated even when the announcement is suppressed, so a
            // suppressed selection is not announced later.
            if (double.IsNaN(announcedSelectedAltitude))
                announcedSelectedAltitude = state.SelectedAltitude;
            else if (state.TimeUtc - selectedAltitudeChangedAt >= TimeSpan.FromSeconds(2) && Math.Abs(state.SelectedAltitude - announcedSelectedAltitude) >= 100)
            {
                announcedSelectedAltitude = state.SelectedAltitude;
                // Example: MarkAircraftSetAltitude(12000, 10 min) followed by a selection of
                // 12,030 at 11 min is suppressed; at 12 min or later it is not.
                bool aircraftSet = Math.Abs(state.SelectedAltitude - aircraftSetAltitude) < 50 && state.TimeUtc - aircraftSetAltitudeTime < TimeSpan.FromMinutes(2);
                bool setByAircraftCheck = SetByAircraft?.Invoke(state.SelectedAltitude, state) ?? false;
                // Selections below 2000 are never announced. The id is removed first so each
                // qualifying change is spoken.
                if (!aircraftSet && !setByAircraftCheck && state.SelectedAltitude >= 2000)
                {
                    firedCallouts.Remove(StringTable.LoadString713());
                    EmitCallout(StringTable.LoadString713(), FormatSelectedAltitude(state.SelectedAltitude, state.Altitude), Speaker.FirstOfficer);
                }
            }
        }

        if (phase == FlightPhase.Descent || phase == FlightPhase.Approach)
        {
            // Capture callouts are edge tests: the needle must enter within 120 for the localizer,
            // or 110 for the glideslope, from outside or from no signal.
            if (state.LocReceived && Math.Abs(state.LocNeedle) < 120 && p != null && (!p.LocReceived || Math.Abs(p.LocNeedle) >= 120))
                EmitCallout(StringTable.LoadString734(), StringTable.LoadString766(), Speaker.FirstOfficer);

            if (state.GsReceived && Math.Abs(state.GsNeedle) < 110 && p != null && (!p.GsReceived || Math.Abs(p.GsNeedle) >= 110))
                EmitCallout(StringTable.LoadString722(), StringTable.LoadString767(), Speaker.FirstOfficer);

            // Rising edge of the LoadString768 value above 0.5. The id is removed first, so every
            // rising edge fires.
            if (p != null && state.Has(StringTable.LoadString768()) && state[StringTable.LoadString768()] > 0.5 && !(p[StringTable.LoadString768()] > 0.5))
            {
                firedCallouts.Remove(StringTable.LoadString692());
                EmitCallout(StringTable.LoadString692(), StringTable.LoadString769(), Speaker.FirstOfficer);
            }

            // Edge tests on LateralMode becoming 6 and VerticalMode becoming 7.
            if (p != null && state.LateralMode == 6 && p.LateralMode != 6)
                EmitCallout(StringTable.LoadString710(), StringTable.LoadString770(), Speaker.FirstOfficer);

            if (p != null && state.VerticalMode == 7 && p.VerticalMode != 7)
                EmitCallout(StringTable.LoadString705(), StringTable.LoadString771(), Speaker.FirstOfficer);
        }

        // Leaving the approach phase ends a go-around without counting it as cleaned up. This runs
        // before the approach block, so that block sees goingAround false.
        if (goingAround && phase != FlightPhase.Approach) EndGoAround(false, state.TimeUtc);

        if (phase == FlightPhase.Approach && !state.OnGround)
        {
            // The altitude at the lowest radio altitude is the reference from which
            // IsGoAroundDetected measures a climb.
            if (!double.IsNaN(state.RadioAlt) && state.RadioAlt < lowestRadioAlt)
            {
                lowestRadioAlt = state.RadioAlt;
                altitudeAtLowestRadioAlt = state.Altitude;
            }

            // The captain callout fires once per go-around; EndGoAround clears its id, which is in
            // ApproachCalloutIds.
            if (!goingAround && IsGoAroundDetected(state, p))
            {
                goingAround = true;
                goAroundStartedAt = state.TimeUtc;
                goAroundSinkSince = null;
                EmitCallout(StringTable.LoadString772(), StringTable.LoadString773(), Speaker.Captain);
            }

            if (goingAround)
                EvaluateGoAround(state, p, EmitCallout);
            else
            {
                // approachArmed is latched here and cleared only by resets, so a brief exit from
                // the window keeps go-around detection armed.
                bool approachWindow = IsInLowApproachWindow(state) || RunwayFinal;
                if (approachWindow) approachArmed = true;

                if (!double.IsNaN(state.Altitude)) lowestApproachAltitude = Math.Min(lowestApproachAltitude, state.Altitude);

                // After a discontinue, a descent faster than 300 fpm re-arms counting and restarts
                // the lowest altitude from here.
                if (approachDiscontinued && state.VerticalSpeed < -300) { approachDiscontinued = false; lowestApproachAltitude = state.Altitude; }

                // Example: lowest 3,000, then 3,600 while climbing 800 fpm from t = 50 s. If that
                // holds without a break, the approach counts as discontinued at t = 70 s.
                if (state.VerticalSpeed > 300 && state.Altitude > lowestApproachAltitude + 500)
                    climbingAboveLowestSince ??= state.TimeUtc;
                else climbingAboveLowestSince = null;

                bool recovering = p is not null && p.GearDown && !state.GearDown && state.VerticalSpeed > 300;
                bool sustainedClimb = climbingAboveLowestSince is not null && state.TimeUtc - climbingAboveLowestSince.GetValueOrDefault() >= TimeSpan.FromSeconds(20);
                // Gear retraction while climbing, or the sustained climb, discontinues the
                // approach. ResetApproach clears approach ids for the next attempt, and
                // approachDiscontinued stops a second count.
                if (!approachDiscontinued && (recovering || sustainedClimb))
                {
                    ResetApproach();
                    Discontinued++;
                    approachArmed = false;
                    approachDiscontinued = true;
                }

                // The 1000 ft crossing uses GetHeightAboveGround on both frames and also needs
                // radio altitude at most 1500.
                if (p != null && GetHeightAboveGround(p) > 1000 && GetHeightAboveGround(state) <= 1000 && state.RadioAlt <= 1500)
                {
                    if (IsLandingConfigured(state) || RunwayFinal)
                    {
                        EmitCallout(StringTable.LoadString723(), StringTable.LoadString774(), Speaker.FirstOfficer);
                        if (thousandFeetAt == null) thousandFeetAt = state.TimeUtc;
                        // An extra callout follows unless gear is down and flaps are at least 4,
                        // the stricter IsConfiguredForLanding test.
                        if (!IsConfiguredForLanding(state))
                            EmitCallout(StringTable.LoadString733(), StringTable.LoadString775(), Speaker.FirstOfficer);
                    }
                }

                if (thousandFeetAt != null)
                {
                    var t = thousandFeetAt.GetValueOrDefault();
                    // The verdict is skipped once either the stable or the unstable id has been
                    // given. Reaching 500 ft first cancels it outright.
                    if (!firedCallouts.Contains(StringTable.LoadString706()) && !firedCallouts.Contains(StringTable.LoadString702()))
                    {
                        if (GetHeightAboveGround(state) <= 500 || state.RadioAlt <= 500)
                            thousandFeetAt = null;
                        else if (state.TimeUtc - t >= LowHeightWarningDelay)
                        {
                            thousandFeetAt = null;
                            if (IsStabilizedApproach(state))
                            {
                                unstableCalled = false;
                                EmitCallout(StringTable.LoadString706(), StringTable.LoadString776(), Speaker.FirstOfficer);
                            }
                            else
                            {
                                unstableCalled = true;
                                EmitCallout(StringTable.LoadString702(), StringTable.LoadString777(), Speaker.FirstOfficer);
                            }
                        }
                    }
                }

                // The low-height prompt is checked in the window between 100 and 500 ft while not
                // climbing at 200 fpm or more. Leaving the window or becoming stable restarts the
                // persistence timer.
                if (approachWindow && GetHeightAboveGround(state) <= 500 && state.RadioAlt > 100 && state.VerticalSpeed < 200 && !firedCallouts.Contains(StringTable.LoadString729()))
                {
                    if (!IsStabilizedApproach(state))
                    {
                        if (unstableSince == null) unstableSince = state.TimeUtc;
                        var delay = unstableCalled ? SinkDelayShort : SinkDelayLong;
                        if (state.TimeUtc - unstableSince >= delay)
                            EmitCallout(StringTable.LoadString729(), StringTable.LoadString778(), Speaker.FirstOfficer);
                    }
                    else
                        unstableSince = null;
                }
                else unstableSince = null;

                // Descending crossings only. With Minimums 600, the first fires when passing 1,100
                // and the second when passing 700. The second id is in SilencedCallouts, so its
                // message is always silent.
                if (Minimums is double minimumsValue && p != null && state.VerticalSpeed < 0)
                {
                    if (p.Altitude > minimumsValue + 500 && state.Altitude <= minimumsValue + 500)
                        EmitCallout(StringTable.LoadString716(), StringTable.LoadString779(), Speaker.FirstOfficer);

                    if (p.Altitude > minimumsValue + 100 && state.Altitude <= minimumsValue + 100)
                        EmitCallout(StringTable.LoadString717(), StringTable.LoadString780(), Speaker.FirstOfficer);
                }

                EvaluateConfigurationCallouts(state, EmitCallout);
                EvaluateDeviationCallouts(state, approachWindow, EmitCallout);

                // Fires while the autopilot is still engaged 50 below minimums, with VerticalMode
                // other than 6 and radio altitude above 50.
                if (NonPrecision && state.VerticalMode != 6 && Minimums is double minimumsLimit
                    && state.Altitude < minimumsLimit - 50 && state.Autopilot && state.RadioAlt > 50)
                {
                    EmitCallout(StringTable.LoadString711(), StringTable.LoadString781(), Speaker.FirstOfficer);
                }
            }
        }

        if (phase == FlightPhase.Landing)
        {
            // Prefers the two keyed values, both at or above ReverseEprThreshold. If either key is
            // missing, ReverseSelected decides.
            bool reverseDeployed = state.Has(StringTable.LoadString782()) && state.Has(StringTable.LoadString783())
                ? state[StringTable.LoadString782()] >= ReverseEprThreshold && state[StringTable.LoadString783()] >= ReverseEprThreshold
                : state.ReverseSelected;

            // Fires on the ground when either of the LoadString26 or LoadString27 values exceeds
            // 0.5.
            if (state.OnGround && (state[StringTable.LoadString26()] > 0.5 || state[StringTable.LoadString27()] > 0.5))
                EmitCallout(StringTable.LoadString726(), StringTable.LoadString784(), Speaker.FirstOfficer);

            if (reverseDeployed)
            {
                EmitCallout(StringTable.LoadString694(), StringTable.LoadString785(), Speaker.FirstOfficer);
                reversersDeployed = true;
            }
        }

        // After reversing, fires once both keyed values are back at 2 or below in Landing or
        // TaxiIn. Clearing reversersDeployed stops repeats.
        if (reversersDeployed && (phase == FlightPhase.Landing || phase == FlightPhase.TaxiIn)
            && state.Has(StringTable.LoadString782()) && state.Has(StringTable.LoadString783())
            && state[StringTable.LoadString782()] <= 2 && state[StringTable.LoadString783()] <= 2)
        {
                reversersDeployed = false;
                EmitCallout(StringTable.LoadString695(), StringTable.LoadString786(), Speaker.FirstOfficer);
        }

        // Touchdown is the first on-ground Landing frame after an airborne one. It starts the 90 s
        // window for the 60-knot callout.
        if (!wasOnGround && state.OnGround && phase == FlightPhase.Landing)
            touchdownAt = state.TimeUtc;

        // The 60-knot callout is an edge test on airspeed crossing 60. In TaxiIn it still counts
        // if on the runway within 90 s of touchdown.
        bool slowingOnRunway = phase == FlightPhase.Landing
            || (phase == FlightPhase.TaxiIn && state.OnRunway && touchdownAt is TimeSpan touchdown
                && state.TimeUtc - touchdown < TimeSpan.FromSeconds(90));
        if (slowingOnRunway && p != null && p.Ias > 60 && state.Ias <= 60)
        {
            EmitCallout(StringTable.LoadString697(), StringTable.LoadString787(), Speaker.FirstOfficer);
            touchdownAt = null;
        }

        // Runs after the landing callouts of the touchdown frame, so approach ids are cleared only
        // once that frame's messages are built.
        if (!wasOnGround && state.OnGround && phase == FlightPhase.Landing)
            ResetApproach();

        if (phase == FlightPhase.Preflight || phase == FlightPhase.Parked)
            reversersDeployed = false;

        // Runs on every frame in these phases. The landing ids are in DepartureCalloutIds and get
        // cleared each frame; the TaxiIn callouts rely on their own edge test or flag instead.
        if (phase == FlightPhase.Preflight || phase == FlightPhase.TaxiIn || phase == FlightPhase.Parked)
            ResetForDeparture();

        // Must stay last: every crossing test above reads the previous frame's values.
        wasOnGround = state.OnGround;
        previousState = state;
        previousPhase = phase;
        return messages;
    }

    /// <summary>
    /// Clear the climb and approach callout state while keeping the takeoff callouts
    /// as already given.
    /// </summary>
    public void ResetFlight()
    {
        // Climb and approach ids are removed, the landing ids below too, and then the V2 id is
        // added back as given so it cannot fire after this reset.
        foreach (var id in ClimbCalloutIds.Concat(ApproachCalloutIds))
            firedCallouts.Remove(id);

        tenThousandDirection = 0;
        aboveTenThousandArmed = belowTenThousandArmed = false;

        foreach (var k in new[] { StringTable.LoadString726(), StringTable.LoadString694(), StringTable.LoadString695(), StringTable.LoadString697() })
            firedCallouts.Remove(k);
        firedCallouts.Add(StringTable.LoadString699());

        reversersDeployed = false;

        approachArmed = false;

        approachDiscontinued = false;
        lowestApproachAltitude = double.MaxValue;
        climbingAboveLowestSince = null;
        // Clears go-around, gear, flap-sync and low-height timers, so the next approach starts
        // unsynced.
        goingAround = false; lowestRadioAlt = double.MaxValue; gearUpAt = null; lastFlapIndex = -1;
        thousandFeetAt = null; unstableCalled = false; unstableSince = null;
        conditionStart.Clear(); conditionClear.Clear(); lastCalloutTime.Clear();
    }

    /// <summary>
    /// Returns the two startup callouts once each. Both are silenced only by their GroupsOff group,
    /// not by SilencedCallouts. Being approach ids, they can be returned again after an approach
    /// reset.
    /// </summary>
    public List<CalloutMessage> GetStartupCallouts(TimeSpan time)
    {
        List<CalloutMessage> result = [];

        if (firedCallouts.Add(StringTable.LoadString714()))
            result.Add(new CalloutMessage(time, Speaker.Captain, StringTable.LoadString714(), StringTable.LoadString788()) { Silent = GroupsOff.Contains(StringTable.LoadString199()) });
        if (firedCallouts.Add(StringTable.LoadString737()))
            result.Add(new CalloutMessage(time, Speaker.FirstOfficer, StringTable.LoadString737(), StringTable.LoadString788()) { Silent = GroupsOff.Contains(StringTable.LoadString199()) });
        return result;
    }

    public static bool IsInLowApproachWindow(AircraftState state)
    {
        // Radio altitude in (50, 1000] plus a loose landing configuration. A NaN radio altitude
        // fails both comparisons.
        return state.RadioAlt <= 1000 && state.RadioAlt > 50 && IsLandingConfigured(state);
    }

    public static bool IsLandingConfigured(AircraftState state)
    {
        // Any one item is enough, unlike IsConfiguredForLanding, which needs gear down and flaps
        // at least 4. A LoadString45 value of 6 or less also counts.
        bool configured = state.GearDown || state.FlapIndex >= 3 || state.LateralMode == 6
                          || state.VerticalMode == 6 || state.VerticalMode == 7;
        return configured || (state.Has(StringTable.LoadString45()) && state[StringTable.LoadString45()] <= 6);
    }

    public static double GetHeightAboveGround(AircraftState state)
    {
        // A destination elevation above -1000 counts as valid. Example: altitude 3,200 and
        // elevation 200 give 3,000.
        double height = state.DestinationElevation > -1000 ? state.Altitude - state.DestinationElevation : double.NaN;
        if (double.IsNaN(height))
            return state.RadioAlt;

        // Wider 1000 tolerance when the LoadString789 value is not 1 and the two keyed values
        // agree within 0.03; otherwise 300.
        bool pressureMatches = state.GetInt(StringTable.LoadString789()).GetValueOrDefault() != 1
                               && state.Has(StringTable.LoadString790()) && state.Has(StringTable.LoadString791())
                               && Math.Abs(state[StringTable.LoadString790()] - state[StringTable.LoadString791()]) <= 0.03;
        // With height 3,000 and radio 2,850, the 150 gap is accepted and 3,000 returned. Radio
        // 2,500 gives a 500 gap: 3,000 with the wide tolerance, 2,500 otherwise. A NaN radio
        // altitude returns NaN.
        if (!(Math.Abs(height - state.RadioAlt) < (pressureMatches ? 1000 : 300)))
            return state.RadioAlt;
        return height;
    }

    private bool IsGoAroundDetected(AircraftState state, AircraftState? p)
    {
        // A go-around mode appearing between frames is accepted at once, ignoring arming and the
        // 60 s block.
        if (IsGoAroundMode(state) && p != null && !IsGoAroundMode(p))
            return true;

        // The altitude path needs an armed approach, a lowest radio altitude below 1000, and a
        // recorded altitude there.
        if (!approachArmed || !(lowestRadioAlt < 1000) || double.IsNaN(altitudeAtLowestRadioAlt))
            return false;

        if (goAroundEndedAt is TimeSpan ended && state.TimeUtc - ended < TimeSpan.FromSeconds(60))
            return false;

        double climbed = state.Altitude - altitudeAtLowestRadioAlt;
        double epr = !double.IsNaN(state.DisplayedEpr1) ? state.DisplayedEpr1 : state.Epr1;
        bool gearRetracted = p != null && p.GearDown && !state.GearDown;
        // Example: lowest radio altitude reached at 1,400; now 1,750 and climbing 1,200 fpm gives
        // 350 climbed, which qualifies. The second path accepts 200 climbed at 700 fpm with EPR
        // above 1.3.
        if ((climbed > 300 && state.VerticalSpeed > 1000) || (climbed > 200 && state.VerticalSpeed > 700 && epr > 1.3))
            return true;
        return gearRetracted && state.VerticalSpeed > 300;
    }

    private static bool IsGoAroundMode(AircraftState state)
    {
        // Either LateralMode 11 or VerticalMode 10 counts as go-around mode.
        return state.LateralMode == 11 || state.VerticalMode == 10;
    }

    /// <summary>
    /// Flap and gear callouts on approach. The first call after a reset only syncs: flaps 2 marks
    /// the ids for flaps 1 and 2 as given, and a down gear marks its id, so existing configuration
    /// is not announced.
    /// </summary>
    private void EvaluateConfigurationCallouts(AircraftState state, Action<string, string, Speaker> emit)
    {
        int flaps = state.FlapIndex;
        if (lastFlapIndex == -1)
        {
            lastFlapIndex = flaps;
            flapsExtending = false;
            for (int index = 0; index < flaps && index < FlapCalloutIds.Length; index++)
                firedCallouts.Add(FlapCalloutIds[index]);
            if (state.GearDown)
                firedCallouts.Add(StringTable.LoadString735());
            return;
        }

        // Each increase fires that setting's speed callout once, only airborne with the
        // LoadString0 key present and for settings 1 to 4. The text depends on the FlapSpeedLimits
        // check.
        if (flaps > lastFlapIndex && flaps >= 1)
        {
            lastFlapIndex = flaps;
            flapsExtending = true;
            if (flaps <= FlapSpeedLimits.Length && state.Has(StringTable.LoadString0()) && !state.OnGround)
            {
                string flapName = flaps switch
                {
                    1 => StringTable.LoadString792(),
                    2 => StringTable.LoadString793(),
                    3 => StringTable.LoadString794(),
                    _ => StringTable.LoadString795()
                };
                bool withinLimit = state.Ias <= FlapSpeedLimits[flaps - 1] + 0.5;
                emit(FlapSpeedCalloutIds[flaps - 1],
                    withinLimit ? StringTable.LoadString798() + flapName
                        : flaps == 1 ? StringTable.LoadString797() : StringTable.LoadString796() + flapName,
                    Speaker.FirstOfficer);
            }
        }
        else if (flaps < lastFlapIndex)
        {
            lastFlapIndex = flaps;
            flapsExtending = false;
            // A decrease re-arms every higher setting. Going from 3 to 1 clears entries 1 to 3,
            // for settings 2, 3 and 4, in both id lists.
            for (int index = Math.Max(flaps, 0); index < FlapCalloutIds.Length; index++)
            {
                firedCallouts.Remove(FlapCalloutIds[index]);
                firedCallouts.Remove(FlapSpeedCalloutIds[index]);
            }
        }

        if (!state.GearDown)
            firedCallouts.Remove(StringTable.LoadString735());

        // The in-position callout waits for the surfaces to reach the target, 6, 16 or 30 less
        // one. Flaps 1 instead needs the LoadString800 value at 90 or more. A missing key counts
        // as in position.
        if (flapsExtending && lastFlapIndex >= 1 && flaps == lastFlapIndex)
        {
            double targetPosition = flaps switch
            {
                2 => 6,
                3 => 16,
                4 => 30,
                _ => 0
            };
            bool inPosition = flaps == 1
                ? !state.Has(StringTable.LoadString800()) || state[StringTable.LoadString800()] >= 90
                : !state.Has(StringTable.LoadString799()) || state[StringTable.LoadString799()] >= targetPosition - 1;
            if (inPosition)
            {
                var (id, text) = flaps switch
                {
                    1 => (StringTable.LoadString693(), StringTable.LoadString801()),
                    2 => (StringTable.LoadString715(), StringTable.LoadString802()),
                    3 => (StringTable.LoadString724(), StringTable.LoadString803()),
                    _ => (StringTable.LoadString725(), StringTable.LoadString804())
                };
                emit(id, text, Speaker.FirstOfficer);
            }
        }

        // Gear-down callout when the LoadString752 value is at least 0.99 or absent. Its id is
        // removed whenever gear is up, so each extension can fire.
        if (state.GearDown && (!state.Has(StringTable.LoadString752()) || state[StringTable.LoadString752()] >= 0.99))
            emit(StringTable.LoadString735(), StringTable.LoadString805(), Speaker.FirstOfficer);
    }

    private void EvaluateDeviationCallouts(AircraftState state, bool armed, Action<string, string, Speaker> emit)
    {
        // Speed is captured at or below Vref plus 5.5 plus the clamped gust. For Vref 130 with a
        // gust of 20 clamped to 10, that means 145.5 or less. Losing the landing configuration
        // clears the capture.
        double? vref = perf.Vref;
        double gust = Math.Clamp(GustAdditive, 0d, 10d);
        if (vref is double vrefValue && IsConfiguredForLanding(state))
        {
            if (state.Ias <= vrefValue + 5.5 + gust)
                speedCaptured = true;
        }
        else
            speedCaptured = false;

        // Four conditions, each gated by the approach window: localizer and glideslope needle
        // excess, speed outside Vref minus 5 to Vref plus 15 plus gust, and descent faster than
        // 1000 fpm.
        var conditions = new (string Id, string Text, bool Active)[]
        {
            (StringTable.LoadString718(), StringTable.LoadString806(),
                armed && state.RadioAlt > 50 && state.LateralMode == 6 && Math.Abs(state.LocNeedle) > LocalizerDeviationLimit),
            (StringTable.LoadString700(), StringTable.LoadString807(),
                armed && state.RadioAlt > 200 && (state.VerticalMode == 7 || state.VerticalMode == 6) && Math.Abs(state.GsNeedle) > GlideslopeDeviationLimit),
            (StringTable.LoadString736(), StringTable.LoadString808(),
                armed && state.RadioAlt > 50 && vref is double speedTarget && IsConfiguredForLanding(state)
                && (speedCaptured || state.RadioAlt < 500)
                && (state.Ias < speedTarget - 5 || state.Ias > speedTarget + 15 + gust)),
            (StringTable.LoadString727(), StringTable.LoadString809(),
                armed && state.VerticalSpeed < -1000)
        };

        // Example: active from 0 s fires at 2 s. Inactive from 3 s re-arms at 8 s. Active again at
        // 9 s would fire at 11 s, but the 15 s cooldown from 2 s holds it until 17 s.
        foreach (var (id, text, active) in conditions)
        {
            if (!active)
            {
                conditionStart.Remove(id);
                conditionClear.TryAdd(id, state.TimeUtc);
                if (state.TimeUtc - conditionClear[id] >= ConditionClearTime)
                    firedCallouts.Remove(id);
            }
            else
            {
                conditionClear.Remove(id);
                conditionStart.TryAdd(id, state.TimeUtc);
                bool cooledDown = !lastCalloutTime.TryGetValue(id, out var lastTime) || state.TimeUtc - lastTime >= RepeatCooldown;
                // The Add succeeds only for an id not yet given. Removing it again lets emit add
                // it and build the message.
                if (state.TimeUtc - conditionStart[id] >= ConditionHoldTime && cooledDown && firedCallouts.Add(id))
                {
                    firedCallouts.Remove(id);
                    emit(id, text, Speaker.FirstOfficer);
                    lastCalloutTime[id] = state.TimeUtc;
                }
            }
        }
    }

    /// <summary>
    /// Go-around sequence per frame: thrust and flap callouts after 2 s, then climb, gear, flap
    /// retraction and clean-up callouts. It ends on clean-up, a 10 s sink, or the timeout.
    /// </summary>
    private void EvaluateGoAround(AircraftState state, AircraftState? p, Action<string, string, Speaker> emit)
    {
        bool settled = state.TimeUtc - goAroundStartedAt >= TimeSpan.FromSeconds(2);
        double epr = !double.IsNaN(state.DisplayedEpr1) ? state.DisplayedEpr1 : state.Epr1;
        // A NaN EPR passes, since the less-or-equal test on NaN is false.
        if (settled && (IsGoAroundMode(state) || !(epr <= 1.3)))
            emit(StringTable.LoadString810(), StringTable.LoadString744(), Speaker.FirstOfficer);

        if (settled && state.FlapIndex == 2)
            emit(StringTable.LoadString811(), StringTable.LoadString802(), Speaker.FirstOfficer);

        // This id plays the role of the first climb callout for the rest of the go-around, and
        // several later steps require it.
        if (state.VerticalSpeed >= 300)
            emit(StringTable.LoadString812(), StringTable.LoadString749(), Speaker.FirstOfficer);

        if (firedCallouts.Contains(StringTable.LoadString812()) && p != null && p.GearDown && !state.GearDown)
        {
            emit(StringTable.LoadString813(), StringTable.LoadString751(), Speaker.Captain);
            gearUpAt = state.TimeUtc;
        }

        if (gearUpAt is TimeSpan gearUp && !state.GearDown
            && (state.Has(StringTable.LoadString752())
                ? state[StringTable.LoadString752()] <= 0.0001
                : state.TimeUtc - gearUp >= TimeSpan.FromSeconds(8)))
        {
            emit(StringTable.LoadString814(), StringTable.LoadString753(), Speaker.FirstOfficer);
            gearUpAt = null;
        }

        // ArrVfto is preferred. With 180, the pairs need 150 knots with flaps 2 or more, and 170
        // knots with flaps 1, at 1000 ft radio or above.
        var vfto = perf.ArrVfto ?? perf.Vfto;
        if (vfto is double vftoValue && firedCallouts.Contains(StringTable.LoadString812()) && state.RadioAlt >= 1000)
        {
            if (state.Ias >= vftoValue - 30 && state.FlapIndex >= 2)
            {
                emit(StringTable.LoadString815(), StringTable.LoadString816(), Speaker.Captain);
                emit(StringTable.LoadString817(), StringTable.LoadString816(), Speaker.FirstOfficer);
            }

            if (state.Ias >= vftoValue - 10 && state.FlapIndex == 1)
            {
                emit(StringTable.LoadString818(), StringTable.LoadString757(), Speaker.Captain);
                emit(StringTable.LoadString819(), StringTable.LoadString757(), Speaker.FirstOfficer);
            }
        }

        bool cleanedUp = firedCallouts.Contains(StringTable.LoadString812()) && !state.GearDown && state.FlapIndex == 0;
        if (cleanedUp)
        {
            emit(StringTable.LoadString820(), StringTable.LoadString821(), Speaker.Captain);
            emit(StringTable.LoadString822(), StringTable.LoadString823(), Speaker.FirstOfficer);
        }

        // Descent at -300 to 0 fpm leaves the sink timer as it is; only a positive vertical speed
        // clears it.
        if (firedCallouts.Contains(StringTable.LoadString812()) && state.VerticalSpeed < -300)
            goAroundSinkSince ??= state.TimeUtc;
        else if (state.VerticalSpeed > 0)
            goAroundSinkSince = null;

        bool sinking = goAroundSinkSince is TimeSpan sinkSince && state.TimeUtc - sinkSince >= TimeSpan.FromSeconds(10);
        if (cleanedUp || sinking || state.TimeUtc - goAroundStartedAt >= GoAroundTimeout)
            EndGoAround(cleanedUp, state.TimeUtc);
    }

    /// <summary>
    /// Clears all approach and go-around state and ids. It marks the approach discontinued so the
    /// counter does not rise again, and stamps the time that blocks altitude-based detection for 60
    /// s.
    /// </summary>
    private void EndGoAround(bool cleanedUp, TimeSpan time)
    {
        if (cleanedUp)
            GoAroundsCleanedUp++;

        goAroundEndedAt = time;
        approachArmed = false;
        approachDiscontinued = true;
        lowestApproachAltitude = double.MaxValue;
        climbingAboveLowestSince = null;
        goingAround = false;
        lowestRadioAlt = double.MaxValue;
        altitudeAtLowestRadioAlt = double.NaN;
        gearUpAt = null;
        lastFlapIndex = -1;
        goAroundSinkSince = null;
        thousandFeetAt = null;
        unstableCalled = false;
        unstableSince = null;
        foreach (var id in ApproachCalloutIds)
            firedCallouts.Remove(id);
        conditionStart.Clear();
        conditionClear.Clear();
        lastCalloutTime.Clear();
    }

    public static bool HasReachedEpr(AircraftState state, double targetEpr)
    {
        // Displayed EPR may be 0.02 short and raw EPR 0.04 short. For a target of 1.50, displayed
        // 1.48 or raw 1.46 counts as reached.
        return (!double.IsNaN(state.DisplayedEpr1) && state.DisplayedEpr1 >= targetEpr - 0.02)
               || (!double.IsNaN(state.Epr1) && state.Epr1 >= targetEpr - 0.04);
    }

    public static bool IsConfiguredForLanding(AircraftState state)
    {
        // Gear down and a flap index of 4 or more.
        return state.GearDown && !(state.FlapIndex < 4);
    }

    /// <summary>
    /// Checks are made in order and the first failure returns false: configuration, a LoadString824
    /// value above 1, descent faster than 1000 fpm, speed band, localizer, glideslope, and a
    /// LoadString825 magnitude over 20. A null Vref skips the speed check.
    /// </summary>
    public bool IsStabilizedApproach(AircraftState state)
    {
        if (!IsConfiguredForLanding(state))
            return false;

        if (state.Has(StringTable.LoadString824()) && state[StringTable.LoadString824()] > 1)
            return false;

        if (state.VerticalSpeed < -1000)
            return false;

        double gust = Math.Clamp(GustAdditive, 0d, 10d);
        double? vref = perf.Vref;
        if (vref is double vrefValue && (state.Ias < vrefValue - 5 || state.Ias > vrefValue + 15 + gust))
            return false;

        if (state.LateralMode == 6 && Math.Abs(state.LocNeedle) > LocalizerDeviationLimit)
            return false;

        if ((state.VerticalMode == 7 || state.VerticalMode == 6) && state.RadioAlt > 200 && Math.Abs(state.GsNeedle) > GlideslopeDeviationLimit)
            return false;

        if (state.Has(StringTable.LoadString825()) && Math.Abs(state[StringTable.LoadString825()]) > 20)
            return false;

        return true;
    }

    /// <summary>
    /// Clears departure and approach ids, takeoff trackers, selected-altitude and ten-thousand
    /// state, plus approach and go-around state. Transition flags, touchdownAt and
    /// reversersDeployed are left for their own logic.
    /// </summary>
    private void ResetForDeparture()
    {
        foreach (var id in DepartureCalloutIds.Concat(ApproachCalloutIds))
            firedCallouts.Remove(id);

        takeoffThrustSince = null;
        maxTakeoffIas = 0;
        maxTakeoffEpr = 0;
        lastSelectedAltitude = double.NaN;
        selectedAltitudeFarAway = false;
        firedCallouts.Remove(StringTable.LoadString691());
        announcedSelectedAltitude = double.NaN;
        tenThousandDirection = 0;
        aboveTenThousandArmed = belowTenThousandArmed = false;
        approachArmed = false;
        goAroundEndedAt = null;
        approachDiscontinued = false;
        goingAround = false;
        lowestRadioAlt = double.MaxValue;
        altitudeAtLowestRadioAlt = double.NaN;
        gearUpAt = null;
        lastFlapIndex = -1;
        thousandFeetAt = null;
        unstableCalled = false;
        unstableSince = null;
        conditionStart.Clear();
        conditionClear.Clear();
        lastCalloutTime.Clear();
    }

    /// <summary>
    /// Clears approach ids and approach timers but leaves approachArmed, approachDiscontinued and
    /// goAroundEndedAt. The discontinue caller sets those itself right after.
    /// </summary>
    private void ResetApproach()
    {
        foreach (var id in ApproachCalloutIds)
            firedCallouts.Remove(id);

        goingAround = false;
        lowestRadioAlt = double.MaxValue;
        altitudeAtLowestRadioAlt = double.NaN;
        lowestApproachAltitude = double.MaxValue;
        climbingAboveLowestSince = null;
        lastFlapIndex = -1;
        thousandFeetAt = null;
        unstableCalled = false;
        unstableSince = null;
        conditionStart.Clear();
        conditionClear.Clear();
        lastCalloutTime.Clear();
    }
}
