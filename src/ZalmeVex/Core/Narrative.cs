/*
 * Enumerations shared across the core for flight phase, checklists, crew speakers, step climbs and
 * radio or uplink replies. Several members are aliases holding another member's value, so
 * comparisons and switches treat both names as one case.
 */
namespace ZalmeVex.Core
{
    public enum ApproachKind { Ils, Localizer, Rnav, Visual, Other }

    /// <summary>
    /// Interrupted equals LeftOpen, so the two states cannot be told apart.
    /// </summary>
    public enum ChecklistStage { Flow, Offered, Reading, Complete, Skipped, LeftOpen, Interrupted = LeftOpen }

    public enum ChecklistType { ReadAndDo, ChallengeResponse, FlowThenRead = ChallengeResponse }

    public enum FlightCategory { Unknown, LIFR, IFR, MVFR, VFR, UNKNOWN = Unknown }

    /// <summary>
    /// AtGate is 0, so an unset FlightPhase reads as at the gate, not Unknown.
    /// </summary>
    public enum FlightPhase { AtGate, TaxiOut, TakeoffRoll, Climb, Cruise, Descent, Approach, Landing, TaxiIn, Parked, Unknown,
        /// <summary>
        /// Pushback and Taxi both equal TaxiOut (1), so pushback is never distinct from taxiing.
        /// </summary>
        Preflight = AtGate, Pushback = TaxiOut, Taxi = TaxiOut, Climbing = Climb, Airborne = Climb, Rollout = Landing }

    public enum ItemCheck { Auto, Fo, Ask }

    public enum ItemState { ToCome, Current, Held, Done, Open }

    public enum MainAction { None, GoAhead, Confirm, Cleared, BriefTakeoff, BriefApproach, LoadSimBrief, StartApu, Terminating, StartCheck, Standby, Continue, LineUp, NextFlight, Pushback, Boarding }

    public enum PauseAtMode { Off, Waypoint, Zulu, Airport }

    public enum RadioVerdict { None, Cleared, Unable, SayAgain }

    public enum SimEdition { Store, Steam, Unknown }

    public enum Speaker { FirstOfficer, Captain, FlightAttendant, MedLink, Attendant = FlightAttendant }

    /// <summary>
    /// All equals Auto (1), not a separate mode.
    /// </summary>
    public enum StepMode { Off, Auto, SayIntentions, Cpdlc, Remind, All = Auto }

    public enum StepSource { Fms, Optimum, FlightPlan = Fms, Standard = Fms }

    public enum StepStage { Ahead, Requested, Cleared, Refused, Held, GaveUp, Climbing, Level }

    public enum UplinkKind { Climb, Descend, Maintain, Unable, Standby, Deferred, Other, Roger }
}
