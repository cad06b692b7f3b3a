/*
 * Works out the flight phase from a stream of AircraftState samples, which must reach UpdatePhase
 * one at a time in time order. The first call only picks a starting phase from that single
 * snapshot. Each later call checks the current Phase and tests the phase-specific predicates. Many
 * of those predicates wait for a condition to hold for a set time, using nullable start stamps.
 * Every phase change, whether automatic or through OverridePhase, goes through Switch, which logs
 * a PhaseTransition, clears the shared timers and resets the altitude extremes. NewLeg advances
 * Leg only after the aircraft has actually flown.
 */
using System;
using System.Collections.Generic;
using Aircraft.CabinSound;
using App.Text;
using ZalmeVex.Core;

namespace App.Efb;

public sealed class PhaseTracker
{
    /// <summary>
    /// How long the aircraft must stay level before Climb becomes Cruise (when not below the
    /// planned floor), and before Cruise raises HighestCruiseAltitude.
    /// </summary>
    public static readonly TimeSpan CruiseSettleTime = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Shorter level dwell that AtCruise accepts when near the planned altitude, or when the FMS
    /// reports cruise and the aircraft is above the plan floor.
    /// </summary>
    public static readonly TimeSpan ShortSettleTime = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Level dwell that AtCruise requires when the aircraft is more than 1500 ft below the planned
    /// cruise altitude.
    /// </summary>
    public static readonly TimeSpan LongSettleTime = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Time DescentStarted needs the descent to hold when the descent is not committed.
    /// </summary>
    public static readonly TimeSpan DescentHoldTime = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Hold time DescentStarted uses once the descent counts as committed.
    /// </summary>
    public static readonly TimeSpan DescentShortHold = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Level dwell needed in Descent before the tracker goes back to Cruise.
    /// </summary>
    public static readonly TimeSpan ClimbSettleTime = TimeSpan.FromMinutes(2);
    /// <summary>
    /// How long ClimbingAway must see a sustained climb before it returns true.
    /// </summary>
    public static readonly TimeSpan RelaunchHoldTime = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Minimum continuous airborne time before ApproachConfigured can be true.
    /// </summary>
    public static readonly TimeSpan ApproachConfigTime = TimeSpan.FromSeconds(120);

    /// <summary>
    /// Filled in order by StartFromKnownState and Switch, and never cleared.
    /// </summary>
    private readonly List<PhaseTransition> changes = new();

    /// <summary>
    /// False until the first UpdatePhase or OverridePhase call; the first UpdatePhase call only
    /// seeds the phase.
    /// </summary>
    private bool started;
    /// <summary>
    /// Set by any airborne sample. NewLeg checks it so that a ground-only cycle does not add a leg.
    /// </summary>
    private bool hasFlown;
    /// <summary>
    /// Set while in Parked once the engines have been seen stopped. A later engine start then
    /// counts as a new leg, not as continued taxiing.
    /// </summary>
    private bool anyEnginesStopped;
    /// <summary>
    /// When set in Cruise, a later selected altitude more than 500 ft below the cruise level marks
    /// the descent as committed in DescentStarted.
    /// </summary>
    private bool selectionSequence;
    /// <summary>
    /// Each stamp below marks when a condition began and is null when it is not holding.
    /// Subtracting a null TimeSpan? gives null, and comparing null is false, so checks on unset
    /// stamps never pass.
    /// </summary>
    private TimeSpan? levelSince;
    private TimeSpan? descentSince;
    private TimeSpan? climbBackSince;
    private TimeSpan? flyingSince;
    private TimeSpan? airborneSince;
    private TimeSpan? shutDownSince;
    private TimeSpan? touchdownSince;
    /// <summary>
    /// Set by Switch when a climb starts from a ground or landing phase. Climb uses it to ignore
    /// brief ground contact in the first 10 seconds.
    /// </summary>
    private TimeSpan? climbStarted;
    /// <summary>
    /// Time Landing became TaxiIn. A new takeoff from TaxiIn is blocked for 30 seconds after it.
    /// </summary>
    private TimeSpan? landingEnded;
    /// <summary>
    /// Together with thrustProofSpeed, records where a takeoff-roll condition began in TaxiIn. The
    /// roll must last 3 seconds and gain speed before it counts.
    /// </summary>
    private TimeSpan? takeoffThrustProof;
    private double thrustProofSpeed;

    /// <summary>
    /// The highest airborne altitude since the last climb or approach began.
    /// </summary>
    private double highestAir = double.MinValue;

    /// <summary>
    /// The lowest airborne altitude since the last phase change.
    /// </summary>
    private double lowestAir = double.MaxValue;

    public FlightPhase Phase { get; private set; }
    /// <summary>
    /// Zero means no cruise level for the current leg. NewLeg and entering AtGate or TaxiOut reset
    /// it.
    /// </summary>
    public double HighestCruiseAltitude { get; private set; }
    /// <summary>
    /// Returns the live list, not a copy.
    /// </summary>
    public List<PhaseTransition> Changes => this.changes;

    /// <summary>
    /// Optional. It changes the AtCruise thresholds and lets level flight below 10000 ft count in
    /// TimeAtOwnAltitude.
    /// </summary>
    public double? PlannedCruiseFt { get; set; }

    /// <summary>
    /// Only plans below 10000 ft count. For example, plan 8000 with altitude 7500 is true, 7499 is
    /// false, and a null plan is always false.
    /// </summary>
    public static bool IsNearPlannedCruise(double? plannedCruiseFt, double altitude) =>
        plannedCruiseFt is double plan && plan < 10000 && altitude >= plan - 500;

    public int Leg { get; private set; }
    /// <summary>
    /// Counts Landing-to-Climb transitions, that is, touch-and-goes or bounces that became a new
    /// climb.
    /// </summary>
    public int Relaunches { get; private set; }

    public bool HasFlown => hasFlown;

    /// <summary>
    /// Returns the phase after this sample. At most one transition is logged per call in each
    /// branch below.
    /// </summary>
    public FlightPhase UpdatePhase(AircraftState aes)
    {
        if (!started)
        {
            this.StartFromKnownState(aes);
            return Phase;
        }

        // Clearing the stamp on the ground makes ApproachConfigured measure continuous airborne
        // time.
        if (aes.OnGround)
            flyingSince = null;
        else
        {
            flyingSince ??= aes.TimeUtc;
            hasFlown = true;
        }
        // NaN altitudes are skipped because Math.Max and Math.Min would return NaN and spoil the
        // extremes.
        if (!aes.OnGround && !double.IsNaN(aes.Altitude))
        {
            highestAir = Math.Max(highestAir, aes.Altitude);
            lowestAir = Math.Min(lowestAir, aes.Altitude);
        }

        switch (Phase)
        {
            // Getting airborne straight from AtGate skips taxi and takeoff roll. Moving on the
            // ground only counts once startup is complete.
            case FlightPhase.AtGate:
                if (!aes.OnGround)
                    Switch(aes, FlightPhase.Climb, StringTable.AirborneReason());
                else if (MovingOnGround(aes) && StartupComplete(aes))
                    Switch(aes, FlightPhase.TaxiOut, StringTable.StartupTaxiReason());
                break;
            case FlightPhase.Parked:
                if (!aes.OnGround)
                {
                    // NewLeg only increments if the aircraft flew since the last leg began.
                    NewLeg();
                    Switch(aes, FlightPhase.Climb, StringTable.AirborneReason());
                }
                else
                {
                    // A stopped-engine sample latches anyEnginesStopped. After that, a completed
                    // startup means a new leg at the gate, and moving without a completed startup
                    // means a new leg taxiing out.
                    if (aes.EnginesStopped) anyEnginesStopped = true;
                    else if (anyEnginesStopped && StartupComplete(aes))
                    {
                        NewLeg();
                        Switch(aes, FlightPhase.AtGate, StringTable.EnginesStartedReason());
                    }
                    else if (anyEnginesStopped && MovingOnGround(aes))
                    {
                        NewLeg();
                        Switch(aes, FlightPhase.TaxiOut, StringTable.EnginesStartedMovingReason());
                    }
                    // Moving with engines running and no stop seen since parking is treated as
                    // continued taxi-in for the same leg, so no new leg starts.
                    if (!anyEnginesStopped && MovingOnGround(aes) && !aes.EnginesStopped)
                        Switch(aes, FlightPhase.TaxiIn, StringTable.MovingWithEnginesReason());
                }

                break;
            // TaxiOut goes back to AtGate only when the aircraft is stationary, the brake is set
            // and the engines are stopped.
            case FlightPhase.TaxiOut:
                if (!aes.OnGround)
                    Switch(aes, FlightPhase.Climb, StringTable.AirborneReason());
                else if (IsTakeoffRoll(aes))
                    Switch(aes, FlightPhase.TakeoffRoll, StringTable.TakeoffThrustReason());
                else if (aes.GroundSpeed < 1 && aes.ParkingBrake && aes.EnginesStopped)
                    Switch(aes, FlightPhase.AtGate, StringTable.EnginesOffReason());
                break;
            // Rejected when IAS falls below 30, or when ground speed is under 5 without takeoff
            // thrust.
            case FlightPhase.TakeoffRoll:
                if (!aes.OnGround)
                    Switch(aes, FlightPhase.Climb, StringTable.AirborneReason());
                else if (aes.Ias < 30 || (aes.GroundSpeed < 5 && !AtTakeoffThrust(aes)))
                    Switch(aes, FlightPhase.TaxiOut, StringTable.RejectedTakeoffReason());
                break;
            case FlightPhase.Climb:
                if (aes.OnGround)
                {
                    // Stamps the first ground sample of this contact.
                    touchdownSince ??= aes.TimeUtc;

                    // Shortly after lift-off a brief ground contact must last before it counts as a landing.
                    if (aes.TimeUtc - climbStarted < TimeSpan.FromSeconds(10) &&
                        aes.TimeUtc - touchdownSince < TimeSpan.FromSeconds(2))
                        break;
                    // Reached after the 10-second window or once contact has lasted 2 seconds. For
                    // example, climbStarted at 100 s and ground at 105 s breaks out, and still on
                    // the ground at 107 s gives 2 s, so Landing. A null climbStarted makes the
                    // window test false, so landing is immediate.
                    touchdownSince = null;
                    Switch(aes, FlightPhase.Landing, StringTable.TouchdownReason());
                }
                else
                {
                    touchdownSince = null;
                    // Approach configuration takes priority over the cruise and descent tests.
                    if (this.ApproachConfigured(aes))
                        Switch(aes, FlightPhase.Approach, StringTable.ApproachConfigReason());
                    else if (this.AtCruise(aes))
                    {
                        // Seeds the cruise level with the current altitude, not with the highest
                        // value seen.
                        HighestCruiseAltitude = aes.Altitude;
                        // The altitude in the message is rounded to hundreds, so 35,040 ft shows
                        // as 35,000.
                        Switch(aes, FlightPhase.Cruise, StringTable.TopOfClimbReason() +
                            (Math.Round(aes.Altitude / 100) * 100).ToString(StringTable.LoadString50()) +
                            StringTable.LoadString94());
                    }
                    else if (this.DescentStarted(aes, highestAir))
                        Switch(aes, FlightPhase.Descent, StringTable.DescentFromClimbReason() +
                            highestAir.ToString(StringTable.LoadString50()) + StringTable.LoadString94());
                }

                break;
            case FlightPhase.Cruise:
                if (aes.OnGround)
                    Switch(aes, FlightPhase.Landing, StringTable.TouchdownReason());
                else if (this.ApproachConfigured(aes))
                    Switch(aes, FlightPhase.Approach, StringTable.ApproachConfigReason());
                else
                {
                    // The cruise level only rises after a full CruiseSettleTime of level flight,
                    // so step climbs register but passing altitudes do not.
                    TimeSpan? dwell = this.TimeAtOwnAltitude(aes);
                    if (dwell != null && dwell >= CruiseSettleTime)
                        HighestCruiseAltitude = Math.Max(HighestCruiseAltitude, aes.Altitude);

                    // For example, with cruise at 35000, a selected altitude of 34600 arms
                    // selectionSequence.
                    if (aes.HasVariable(StringTable.LoadString11()) && HighestCruiseAltitude > 0 &&
                        Math.Abs(aes.SelectedAltitude - HighestCruiseAltitude) <= 500)
                        selectionSequence = true;

                    if (this.DescentStarted(aes, HighestCruiseAltitude))
                        Switch(aes, FlightPhase.Descent, StringTable.DescentReason() +
                            HighestCruiseAltitude.ToString(StringTable.LoadString50()) + StringTable.LoadString94());
                }

                break;
            case FlightPhase.Descent:
                if (aes.OnGround)
                    Switch(aes, FlightPhase.Landing, StringTable.TouchdownReason());
                else if (this.ApproachConfigured(aes))
                    Switch(aes, FlightPhase.Approach, StringTable.ApproachConfigReason());
                else
                {
                    string? approachReason = GetApproachReason(aes);
                    if (approachReason != null)
                        Switch(aes, FlightPhase.Approach, approachReason);
                    else
                    {
                        // Levelling off back to Cruise needs the value under LoadString28 above 30
                        // when that variable exists; otherwise it needs the value under
                        // LoadString45 above 150. In both cases the aircraft must also stay level
                        // for ClimbSettleTime.
                        if ((aes.HasVariable(StringTable.LoadString28())
                                ? aes.TodDistanceNm > 30
                                : aes.HasVariable(StringTable.LoadString45()) && aes[StringTable.LoadString45()] > 150) &&
                            this.TimeAtOwnAltitude(aes) is { } descendDwell &&
                            descendDwell >= ClimbSettleTime)
                        {
                            HighestCruiseAltitude = aes.Altitude;
                            Switch(aes, FlightPhase.Cruise, StringTable.LevelOffReason() +
                                (Math.Round(aes.Altitude / 100) * 100).ToString(StringTable.LoadString50()) +
                                StringTable.LoadString94());
                        }
                        else if (this.ClimbingAway(aes, 1000))
                            Switch(aes, FlightPhase.Climb, StringTable.ClimbReason());
                    }
                }

                break;
            case FlightPhase.Approach:
                if (aes.OnGround)
                    Switch(aes, FlightPhase.Landing, StringTable.TouchdownReason());
                else if (!aes.GearDown && this.ClimbingAway(aes, 4000))
                    Switch(aes, FlightPhase.Climb, StringTable.GoAroundReason());
                break;
            case FlightPhase.Landing:
                if (!aes.OnGround)
                {
                    // Stamps the start of a bounce.
                    airborneSince ??= aes.TimeUtc;
                    // Relaunch after 3 seconds airborne, or at once when radio altitude is above
                    // 50, vertical speed is above 300 and takeoff thrust is set (&& binds tighter
                    // than ||).
                    if (aes.TimeUtc - airborneSince >= TimeSpan.FromSeconds(3) ||
                        aes.RadioAlt > 50 && aes.VerticalSpeed > 300 && AtTakeoffThrust(aes))
                    {
                        airborneSince = null;
                        Relaunches++;
                        Switch(aes, FlightPhase.Climb, StringTable.RelaunchReason());
                    }
                }
                else
                {
                    airborneSince = null;
                    // Slowing below 40 kt ends the rollout. Switch stamps landingEnded here.
                    if (aes.GroundSpeed < 40)
                        Switch(aes, FlightPhase.TaxiIn, StringTable.TaxiInReason());
                }

                break;
            case FlightPhase.TaxiIn:
                if (!aes.OnGround)
                {
                    // Getting airborne again from taxi-in starts a new leg.
                    NewLeg();
                    Switch(aes, FlightPhase.Climb, StringTable.AirborneReason());
                }
                else if (IsTakeoffRoll(aes))
                {
                    // Only the first sample of an unbroken takeoff-roll run sets the stamp and
                    // reference speed.
                    if (takeoffThrustProof == null)
                    {
                        takeoffThrustProof = aes.TimeUtc;
                        thrustProofSpeed = aes.GroundSpeed;
                    }

                    // For example, a proof at t=0 at 45 kt followed by 50 kt at t=3 gives a
                    // TakeoffRoll, provided 30 s have passed since the landing ended.
                    if ((landingEnded == null || aes.TimeUtc - landingEnded >= TimeSpan.FromSeconds(30)) &&
                        aes.TimeUtc - takeoffThrustProof >= TimeSpan.FromSeconds(3) && aes.GroundSpeed > thrustProofSpeed)
                    {
                        takeoffThrustProof = null;
                        NewLeg();
                        Switch(aes, FlightPhase.TakeoffRoll, StringTable.TakeoffFromTaxiInReason());
                    }
                }
                else
                {
                    // Any sample that breaks the takeoff-roll condition restarts the proof.
                    takeoffThrustProof = null;
                    // A value above 50 under ParkingKey parks immediately while stationary.
                    if (aes.GroundSpeed < 1 && aes.HasVariable(StringTable.ParkingKey()) &&
                        aes[StringTable.ParkingKey()] > 50)
                    {
                        // Clearing the latch makes Parked wait until it sees the engines stopped
                        // before a restart counts as a new leg.
                        anyEnginesStopped = false;
                        Switch(aes, FlightPhase.Parked, StringTable.ParkedReason());
                    }
                    else
                    {
                        // The aircraft must be stationary with engines stopped for 10 continuous
                        // seconds; any other sample restarts the count.
                        if (aes.GroundSpeed < 1 && aes.EnginesStopped)
                            shutDownSince ??= aes.TimeUtc;
                        else
                            shutDownSince = null;
                        if (aes.TimeUtc - shutDownSince >= TimeSpan.FromSeconds(10))
                        {
                            anyEnginesStopped = false;
                            shutDownSince = null;
                            Switch(aes, FlightPhase.Parked, StringTable.EnginesOffReason());
                        }
                    }
                }

                break;
        }

        return Phase;
    }

    /// <summary>
    /// Requires more than 5 kt and the parking brake released.
    /// </summary>
    private static bool MovingOnGround(AircraftState aes) =>
        aes.OnGround && aes.GroundSpeed > 5 && !aes.ParkingBrake;

    /// <summary>
    /// True when the LoadString18 variable is absent, so aircraft without it never block startup
    /// checks.
    /// </summary>
    private static bool StartupComplete(AircraftState aes) =>
        !aes.HasVariable(StringTable.LoadString18()) || aes.BothEnginesRunning;

    /// <summary>
    /// Requires IAS of at least 40 and no reverse thrust. It then needs one of: on the runway with
    /// IAS of at least 80 and ground speed of at least 60; takeoff thrust when EPR is available;
    /// or, without EPR, on the runway at 30 kt or more.
    /// </summary>
    private static bool IsTakeoffRoll(AircraftState aes) =>
        aes.Ias >= 40 && !aes.ReverseSelected &&
        (aes.OnRunway && aes.Ias >= 80 && aes.GroundSpeed >= 60 ||
         (!double.IsNaN(EffectiveEpr(aes)) ? AtTakeoffThrust(aes) : aes.OnRunway && aes.GroundSpeed >= 30));

    /// <summary>
    /// Uses the larger of the displayed and raw EPR, and returns NaN only when both are NaN.
    /// </summary>
    private static double EffectiveEpr(AircraftState aes)
    {
        if (double.IsNaN(aes.DisplayedEpr1)) return aes.Epr1;
        return double.IsNaN(aes.Epr1) ? aes.DisplayedEpr1 : Math.Max(aes.DisplayedEpr1, aes.Epr1);
    }

    /// <summary>
    /// NaN &gt; 1.3 is false, so without EPR this is never true.
    /// </summary>
    private static bool AtTakeoffThrust(AircraftState aes) => EffectiveEpr(aes) > 1.3;

    /// <summary>
    /// Sets hasFlown from the caller's flag, replacing the value the other overload computed.
    /// </summary>
    public void OverridePhase(AircraftState aes, FlightPhase phase, bool flown)
    {
        this.OverridePhase(aes, phase, StringTable.OverrideReason());
        hasFlown = flown || !aes.OnGround;
    }

    /// <summary>
    /// Needs gear down, flaps index 3 or more, descending and ApproachConfigTime airborne; a null
    /// flyingSince makes the time test false.
    /// </summary>
    private bool ApproachConfigured(AircraftState aes) =>
        !aes.OnGround && aes.GearDown && aes.FlapIndex >= 3 && aes.VerticalSpeed < 0 &&
        aes.TimeUtc - flyingSince >= ApproachConfigTime;

    /// <summary>
    /// Picks a phase from one snapshot without any timers.
    /// </summary>
    private void StartFromKnownState(AircraftState aes)
    {
        started = true;
        FlightPhase phase;
        if (aes.OnGround)
        {
            // Fast on the ground without takeoff thrust is taken as a landing rollout.
            if (aes.GroundSpeed > 60 && aes.Ias > 30 && !AtTakeoffThrust(aes))
                phase = FlightPhase.Landing;
            else if (aes.GroundSpeed > 5 && StartupComplete(aes))
                phase = FlightPhase.TaxiOut;
            else
                phase = FlightPhase.AtGate;
        }
        else if (aes.GearDown && aes.FlapIndex >= 3)
            phase = FlightPhase.Approach;
        else if (aes.VerticalSpeed < -300)
            phase = FlightPhase.Descent;
        else if (aes.Altitude > 10000 && Math.Abs(aes.VerticalSpeed) < 300)
            phase = FlightPhase.Cruise;
        else
            phase = FlightPhase.Climb;

        if (phase == FlightPhase.Cruise)
        {
            HighestCruiseAltitude = aes.Altitude;
            selectionSequence = aes.HasVariable(StringTable.LoadString11()) &&
                                Math.Abs(aes.SelectedAltitude - HighestCruiseAltitude) <= 500;
        }

        if (!aes.OnGround)
        {
            hasFlown = true;
            // Back-dating lets a mid-air start satisfy ApproachConfigured at once.
            flyingSince = aes.TimeUtc - ApproachConfigTime;
            highestAir = lowestAir = aes.Altitude;
        }

        Phase = phase;
        // The initial record has the same from and to phase.
        Changes.Add(new PhaseTransition(aes.TimeUtc, phase, phase, StringTable.InitialReason()));
    }

    /// <summary>
    /// Level means vertical speed below 300 fpm at or above 10000 ft, or near a low planned cruise.
    /// Returns the time since level flight began, and resets and returns null otherwise.
    /// </summary>
    private TimeSpan? TimeAtOwnAltitude(AircraftState aes)
    {
        if (!(aes.Altitude >= 10000 || IsNearPlannedCruise(PlannedCruiseFt, aes.Altitude)) ||
            Math.Abs(aes.VerticalSpeed) >= 300)
        {
            levelSince = null;
            return null;
        }

        levelSince ??= aes.TimeUtc;
        return aes.TimeUtc - levelSince;
    }

    /// <summary>
    /// For example, plan 37000 at 36000 needs 15 s. At 30000 it is below the 35500 floor and needs
    /// 5 min. With no plan, it needs 60 s, or 15 s when the FMS reports value 3.
    /// </summary>
    private bool AtCruise(AircraftState aes)
    {
        if (this.TimeAtOwnAltitude(aes) is not { } dwell)
            return false;

        bool fmsCruise = aes.HasVariable(StringTable.LoadString23()) && aes.FmsPhase == 3;
        bool nearPlan = PlannedCruiseFt is double plan && Math.Abs(aes.Altitude - plan) <= 1500;
        bool abovePlanFloor = PlannedCruiseFt is not double floor || aes.Altitude >= floor - 1500;
        if (nearPlan || fmsCruise && abovePlanFloor)
            return dwell >= ShortSettleTime;
        return dwell >= (abovePlanFloor ? CruiseSettleTime : LongSettleTime);
    }

    /// <summary>
    /// Committed means an armed selectionSequence with the selected altitude more than 500 ft below
    /// level, or FMS value 4. This narrows the margin to 300 ft and the hold to 5 s, against 500 ft
    /// and 20 s otherwise.
    /// </summary>
    private bool DescentStarted(AircraftState aes, double level)
    {
        bool committed = selectionSequence && aes.HasVariable(StringTable.LoadString11()) &&
                         aes.SelectedAltitude > 0 && level > double.MinValue && aes.SelectedAltitude < level - 500 ||
                         aes.HasVariable(StringTable.LoadString23()) && aes.FmsPhase == 4;
        double margin = committed ? 300 : 500;
        TimeSpan hold = committed ? DescentShortHold : DescentHoldTime;
        // The level > MinValue test skips the check when highestAir has no sample yet.
        if (level > double.MinValue && aes.Altitude < level - margin && aes.VerticalSpeed < -300)
        {
            descentSince ??= aes.TimeUtc;
            return aes.TimeUtc - descentSince >= hold;
        }

        // The timer survives while still below the margin with vertical speed under 100, such as a
        // brief shallower descent, and is cleared otherwise.
        if (!(level > double.MinValue) || !(aes.Altitude < level - margin) || !(aes.VerticalSpeed < 100))
            descentSince = null;
        return false;
    }

    /// <summary>
    /// The timer is cleared only when vertical speed drops below 100, so a brief climb below 300
    /// fpm keeps it running.
    /// </summary>
    private bool ClimbingAway(AircraftState aes, double margin)
    {
        if (aes.VerticalSpeed > 300 && aes.Altitude > lowestAir + margin)
        {
            climbBackSince ??= aes.TimeUtc;
            return aes.TimeUtc - climbBackSince >= RelaunchHoldTime;
        }

        if (aes.VerticalSpeed < 100)
            climbBackSince = null;
        return false;
    }

    /// <summary>
    /// For example, destination 500 ft at altitude 5400 is true. An elevation of -1000 or below is
    /// never near.
    /// </summary>
    private static bool NearDestination(AircraftState aes) =>
        aes.DestinationElevation > -1000 && aes.Altitude - aes.DestinationElevation < 5000;

    /// <summary>
    /// Checks run in order and the first match wins. A value under LoadString45 of 30 or less wins
    /// outright, and one above 60 suppresses the elevation and localizer checks.
    /// </summary>
    public static string? GetApproachReason(AircraftState aes)
    {
        if (aes.HasVariable(StringTable.LoadString45()) && aes[StringTable.LoadString45()] <= 30)
            return StringTable.ApproachDistanceReason();
        bool farOut = aes.HasVariable(StringTable.LoadString45()) && aes[StringTable.LoadString45()] > 60;
        if (!farOut && NearDestination(aes))
            return StringTable.ApproachElevationReason();
        if (aes.FmsPhase == 5)
            return StringTable.ApproachFmsReason();
        if (!farOut && aes.LocReceived && aes.Altitude < 18000)
            return StringTable.ApproachLocalizerReason();
        if (aes.LateralMode == 6 || aes.VerticalMode == 7)
            return StringTable.ApproachModeReason();
        return null;
    }

    public void OverridePhase(AircraftState aes, FlightPhase phase, string reason = "set by the pilot")
    {
        // The && applies to the whole pattern, so only airborne overrides raise the cruise level.
        if (phase is FlightPhase.Cruise or FlightPhase.Descent or FlightPhase.Approach && !aes.OnGround)
            HighestCruiseAltitude = Math.Max(HighestCruiseAltitude, aes.Altitude);

        hasFlown = hasFlown || !aes.OnGround || phase is FlightPhase.Landing or FlightPhase.TaxiIn or FlightPhase.Parked;
        // An override as the very first call seeds the airborne state as StartFromKnownState
        // would.
        if (!started && !aes.OnGround)
        {
            flyingSince = aes.TimeUtc - ApproachConfigTime;
            highestAir = lowestAir = aes.Altitude;
        }

        started = true;
        // Clears latches and stamps so a condition partly timed in the old phase cannot fire in
        // the new one.
        anyEnginesStopped = false;
        airborneSince = null;
        shutDownSince = null;
        touchdownSince = null;
        takeoffThrustProof = null;
        // AtGate, or TaxiOut on the ground, starts a fresh leg without incrementing Leg.
        if (phase == FlightPhase.AtGate || phase == FlightPhase.TaxiOut && aes.OnGround)
            hasFlown = false;

        Switch(aes, phase, reason);
        // Cleared after Switch, which may have stamped it, so an overridden TaxiIn imposes no
        // 30-second takeoff wait.
        landingEnded = null;
    }

    /// <summary>
    /// Does nothing unless the aircraft flew since the last leg began, so restarting engines
    /// without flying keeps the same Leg.
    /// </summary>
    private void NewLeg()
    {
        if (!hasFlown) return;
        Leg++;
        hasFlown = false;
        HighestCruiseAltitude = 0;
        highestAir = double.MinValue;
    }

    private void Switch(AircraftState aes, FlightPhase next, string reason)
    {
        // A same-phase call logs nothing and resets no timers.
        if (next == Phase) return;

        // Climbs from Cruise, Descent or Approach keep the earlier stamp.
        if (next == FlightPhase.Climb && Phase is not (FlightPhase.Cruise or FlightPhase.Descent or FlightPhase.Approach))
            climbStarted = aes.TimeUtc;
        if (next == FlightPhase.TaxiIn)
            landingEnded = Phase == FlightPhase.Landing ? aes.TimeUtc : null;
        Changes.Add(new PhaseTransition(aes.TimeUtc, Phase, next, reason));
        Phase = next;
        // Recomputed on every switch, so it is true only right after entering Cruise near the
        // selected altitude.
        selectionSequence = next == FlightPhase.Cruise && aes.HasVariable(StringTable.LoadString11()) &&
                      HighestCruiseAltitude > 0 && Math.Abs(aes.SelectedAltitude - HighestCruiseAltitude) <= 500;

        // Level, descent and climb-back timers restart for the new phase.
        levelSince = null;
        descentSince = null;
        climbBackSince = null;
        if (!aes.OnGround && !double.IsNaN(aes.Altitude))
        {
            lowestAir = aes.Altitude;
            if (next is FlightPhase.Climb or FlightPhase.Approach)
                highestAir = aes.Altitude;
        }

        // Ground departure phases clear the cruise record for the coming leg.
        if (next is FlightPhase.AtGate or FlightPhase.TaxiOut)
        {
            HighestCruiseAltitude = 0;
            highestAir = double.MinValue;
        }
    }
}
