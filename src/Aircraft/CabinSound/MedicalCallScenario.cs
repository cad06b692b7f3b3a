/*
 * Runs an in-flight medical event as a state machine advanced by repeated UpdateForPhase calls. At
 * most one case is rolled per flight in cruise, then moves from Unwell to Asked or to closure,
 * into a timed scripted call once StartCall is invoked, and from there to Advice or CallBackDue.
 * Results appear in Lines as spoken callouts, in Journal entries and in Card as a title and text
 * pair. Radio take and release records are appended to the list passed to the constructor, which
 * the caller also holds.
 */
using App.Efb;
using App.Text;
using ZalmeVex.Core;

namespace Aircraft.CabinSound;

public sealed class MedicalCallScenario
{
    /// <summary>
    /// Only the EventsOn and EventsHigh values enable events; any other value ends an active case
    /// and blocks new rolls.
    /// </summary>
    public string Events { get; set; } = StringTable.LoadString165();
    /// <summary>
    /// Both bounds are inclusive, so max + 1 is passed to Random.Next; every roll in the class goes
    /// through this delegate.
    /// </summary>
    public Func<int, int, int> Rand { get; set; } = (min, max) => Random.Shared.Next(min, max + 1);
    public bool SeriousEvents { get; set; } = true;
    public const int ResponseLimit = 30;
    public bool NobodyAboard { get; set; }
    public bool Away { get; set; }
    public string TailNumber { get; set; }
    public const string CopilotMarker = "SIAI_COPILOT";
    /// <summary>
    /// PickCase walks this array in order and weights each entry by its Share, so reordering
    /// entries or changing a share shifts which rolls select which case.
    /// </summary>
    public static readonly Scenario[] CaseCatalog =
    {
        new(StringTable.CaseName01(), 1, 14, StringTable.CasePassenger01(), StringTable.LoadString124(), StringTable.LoadString124(), false, false),
        new(StringTable.CaseName02(), 1, 9, StringTable.CasePassenger02(), StringTable.LoadString124(), StringTable.LoadString124(), false, false),
        new(StringTable.CaseName03(), 1, 8, StringTable.CasePassenger03(), StringTable.LoadString124(), StringTable.LoadString124(), true, false),
        new(StringTable.CaseName04(), 1, 7, StringTable.CasePassenger04(), StringTable.LoadString124(), StringTable.LoadString124(), false, false),
        new(StringTable.CaseName05(), 1, 5, StringTable.CasePassenger05(), StringTable.LoadString124(), StringTable.LoadString124(), false, false),
        new(StringTable.CaseName06(), 1, 4, StringTable.CasePassenger06(), StringTable.LoadString124(), StringTable.LoadString124(), false, false),
        new(StringTable.CaseName07(), 2, 12, StringTable.CasePassenger07(), StringTable.CaseVitals07(), StringTable.CaseInstruction07(), false, false),
        new(StringTable.CaseName08(), 2, 10, StringTable.CasePassenger08(), StringTable.CaseVitals08(), StringTable.CaseInstruction08(), false, false),
        new(StringTable.CaseName09(), 2, 6, StringTable.CasePassenger09(), StringTable.CaseVitals09(), StringTable.CaseInstruction09(), false, false),
        new(StringTable.CaseName10(), 2, 5, StringTable.CasePassenger10(), StringTable.CaseVitals10(), StringTable.CaseInstruction10(), false, false),
        new(StringTable.CaseName11(), 2, 4, StringTable.CasePassenger11(), StringTable.CaseVitals11(), StringTable.CaseInstruction11(), false, false),
        new(StringTable.CaseName12(), 2, 4, StringTable.CasePassenger12(), StringTable.CaseVitals12(), StringTable.CaseInstruction12(), false, false),
        new(StringTable.CaseName13(), 2, 3, StringTable.CasePassenger13(), StringTable.CaseVitals13(), StringTable.CaseInstruction13(), false, false),
        new(StringTable.CaseName14(), 3, 3, StringTable.CasePassenger14(), StringTable.CaseVitals14(), StringTable.CaseInstruction14(), false, false),
        new(StringTable.CaseName15(), 3, 2, StringTable.CasePassenger15(), StringTable.CaseVitals15(), StringTable.CaseInstruction15(), false, false),
        new(StringTable.CaseName16(), 3, 2, StringTable.CasePassenger16(), StringTable.CaseVitals16(), StringTable.CaseInstruction16(), false, false),
        new(StringTable.CaseName17(), 3, 1.5, StringTable.CasePassenger17(), StringTable.CaseVitals17(), StringTable.CaseInstruction17(), false, false),
        new(StringTable.CaseName18(), 3, 0.5, StringTable.CasePassenger18(), StringTable.CaseVitals18(), StringTable.CaseInstruction18(), false, true),
    };
    public static readonly TimeSpan CallBackDelay = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Also bounds how long a tier-3 case waits in Asked before it ends unanswered.
    /// </summary>
    public static readonly TimeSpan ExtendedWait = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Each After is the number of seconds a line stays on the card before the next one. This
    /// script is used instead of BuildScript when the call is a reply to a callback.
    /// </summary>
    public static readonly (string Line, int After)[] CallbackScript =
    {
        (StringTable.CallBackLine1(), 35), (StringTable.CallBackLine2(), 45), (StringTable.CallBackLine3(), 40),
    };
    public enum Advice { Continue, MedicalToMeet, Divert }
    public enum Stage { None, Unwell, Asked, Calling, Advice, CallBackDue }
    public bool SayIntentions { get; set; }
    public List<CalloutMessage> Lines { get; } = new();
    public List<JournalEntry> Journal { get; } = new();
    public Stage Now { get; private set; }
    public Scenario? Case { get; private set; }
    public Advice? Recommended { get; private set; }
    public int Voice { get; private set; }
    public (string Org, string Ph)? Card { get; private set; }
    /// <summary>
    /// Shared with the caller: 1 is written when the radio is taken and 0 when it is released.
    /// </summary>
    private readonly List<CabinCallService.WriteRecord> _log;
    /// <summary>
    /// _done marks that this flight's roll has happened, _arrest sends the case through Asked,
    /// _called means a rolled case is waiting to fire, _reply marks a callback call, _field means
    /// advice was already given in this call, and _radio means the first officer took the radio.
    /// </summary>
    private bool _done, _arrest, _called, _reply, _field, _radio;
    /// <summary>
    /// _triage is when a pending case fires, _asked is when the current stage began, and _at is
    /// when Advice moves on to a closing follow-up.
    /// </summary>
    private TimeSpan? _triage, _asked, _callStart, _at;
    private int _step;
    private TimeSpan _stepStart;
    /// <summary>
    /// Wraps the index, so any non-negative value is valid.
    /// </summary>
    private static string Pick(string[] xs, int i) => xs[i % xs.Length];
    public MedicalCallScenario(List<CabinCallService.WriteRecord> intents) { _log = intents; }
    private void Say(AircraftState state, Speaker who, string what, string heard) { Lines.Add(new(state.TimeUtc, who, what, heard)); }
    /// <summary>
    /// EndCall checks this to write a release record, so the radio is not left held if a call is
    /// cut short.
    /// </summary>
    public bool HoldsRadios => Now == Stage.Calling && _radio && SayIntentions && !_field;
    /// <summary>
    /// _done is not reset here, so an ended case cannot be followed by a new roll until the
    /// aircraft is back on the ground.
    /// </summary>
    public void EndCall(AircraftState state, string reason)
    {
        if (Now == Stage.None) return;
        if (HoldsRadios) _log.Add(new(state.TimeUtc, StringTable.RadioVariable(), 0, StringTable.RadioReleasedNote()));
        Journal.Add(new(state.TimeUtc, StringTable.MedicalSource(), reason, Case?.Name ?? StringTable.LoadString124()));
        Card = null; Now = Stage.None; Case = null; _asked = null; _at = null; _called = false; _triage = null; _field = _radio = _reply = false;
    }
    public void UpdateForPhase(AircraftState state, FlightPhase phase)
    {
        if (Now != Stage.None && state.OnGround) if (phase == FlightPhase.Unknown || phase == FlightPhase.TaxiIn || phase == FlightPhase.Parked) EndCall(state, StringTable.EndedOnGround());
        if (Now != Stage.None && Events != StringTable.EventsOn() && Events != StringTable.EventsHigh()) EndCall(state, StringTable.EventsOffReason());
        if (phase == FlightPhase.Landing && Now == Stage.Calling) { EndCall(state, StringTable.LandedReason()); return; }
        // Approach and Landing stop all other processing unless a call is in progress; Landing
        // during a call has already returned above.
        if (phase == FlightPhase.Approach || phase == FlightPhase.Landing) if (Now != Stage.Calling) return;
        // Re-arms the once-per-flight roll.
        if (state.OnGround && Now == Stage.None) { _done = false; _called = false; _triage = null; }
        if (Events != StringTable.EventsOn() && Events != StringTable.EventsHigh() && Now == Stage.None) { _called = false; _triage = null; }
        if (!_done && !Away && phase == FlightPhase.Cruise && !state.OnGround && (Events == StringTable.EventsOn() || Events == StringTable.EventsHigh()))
        {
            _done = true;
            // Chances are out of 1000: 67 gives 6.7% and 25 gives 2.5% per flight.
            var chance = Events == StringTable.EventsHigh() ? 67 : 25;
            // With nobody aboard, no roll is made, but _done stays set, so that flight gets no
            // case.
            if (!NobodyAboard && Rand(1, 1000) <= chance)
            {
                Case = PickCase(Rand(1, 1000), SeriousEvents);
                _called = true;
                // Descent-only cases get no time; they fire in descent below 15000.
                _triage = Case.DescentOnly ? null : state.TimeUtc + TimeSpan.FromMinutes(Rand(10, 40));
            }
        }
        if (_called && Now == Stage.None) if (Case is { } pending)
        {
            // While Away the case cannot fire, and its time is pushed to at least five minutes
            // after now so it does not fire immediately on return.
            if (Away && _triage is { } due) if (due < state.TimeUtc + TimeSpan.FromMinutes(5)) _triage = state.TimeUtc + TimeSpan.FromMinutes(5);
            var onLater = !Away && (pending.DescentOnly ? phase == FlightPhase.Descent && state.Altitude < 15000 : phase == FlightPhase.Cruise && _triage is { } fire && state.TimeUtc >= fire);
            // Leaving climb or cruise cancels a timed case; Case stays set, but with _asked null
            // the switch below is skipped.
            if (!pending.DescentOnly && phase is not (FlightPhase.Climb or FlightPhase.Cruise)) _called = false;
            if (onLater)
            {
                _called = false; Now = Stage.Unwell; _asked = state.TimeUtc; Recommended = null; _field = _reply = false;
                // Tier 3 always goes through Asked, tier 2 does so on half the rolls, and tier 1
                // never does.
                _arrest = pending.Tier == 3 || (pending.Tier == 2 && Rand(1, 2) == 1);
                Say(state, Speaker.FlightAttendant, StringTable.AttendantReportText(), Pick(ScriptLines.FlightAttendantAlert, Rand(0, 1)));
                Journal.Add(new(state.TimeUtc, StringTable.MedicalSource(), StringTable.PassengerTreatedEntry(), pending.Passenger));
                Card = (StringTable.CabinCardTitle(), StringTable.TreatedPrefix() + pending.Passenger);
            }
        }
        if (Case is not { } ongo || _asked is not { } mark) return;
        switch (Now)
        {
            case Stage.Unwell:
                // Time before the crew acts: 20 s for always-divert cases, 90 s for tier 3, 5 min
                // for tier 2 and 7 min for tier 1.
                var city = ongo.AlwaysDivert ? TimeSpan.FromSeconds(20) : ongo.Tier == 3 ? TimeSpan.FromSeconds(90) : TimeSpan.FromMinutes(ongo.Tier == 1 ? 7 : 5);
                if (state.TimeUtc - mark < city) break;
                if (_arrest)
                {
                    Now = Stage.Asked; _asked = state.TimeUtc;
                    Say(state, Speaker.FlightAttendant, StringTable.AskCaptainText(), Pick(ScriptLines.FlightAttendantRequest, Rand(0, 1)));
                    Card = (StringTable.CabinCardTitle(), StringTable.CrewAskedCard());
                }
                else Call(state);
                break;
            // Without a call, tier 1 and 2 close after 15 minutes, while tier 3 ends as unanswered
            // after ExtendedWait.
            case Stage.Asked: if (ongo.Tier < 3 && state.TimeUtc - mark >= TimeSpan.FromMinutes(15)) Call(state); else if (ongo.Tier == 3 && state.TimeUtc - mark >= ExtendedWait) EndCall(state, StringTable.NoAnswerReason()); break;
            case Stage.Calling: Start(state, ongo); break;
            case Stage.CallBackDue:
                if (Card is null && state.TimeUtc - mark >= CallBackDelay) Card = (StringTable.CabinCardTitle(), StringTable.CallBackCard());
                // After 45 minutes in total, tier 1 and 2 close and tier 3 ends. Because of how
                // the else binds, it pairs with the tier check and not with the time check.
                if (state.TimeUtc - mark >= CallBackDelay + ExtendedWait) if (ongo.Tier < 3) Call(state); else EndCall(state, StringTable.NoCallBackReason());
                break;
            case Stage.Advice:
                if (_at is { } done && state.TimeUtc >= done) Call(state);
                else if (_at is null && state.TimeUtc - mark >= TimeSpan.FromMinutes(10)) { Card = null; Now = Stage.None; Case = null; _asked = null; }
                break;
        }
    }
    /// <summary>
    /// Closes the case with a closing line and journal entry. It writes no radio record, so it is
    /// only reached where the radio is not held.
    /// </summary>
    private void Call(AircraftState state) { Say(state, Speaker.FlightAttendant, StringTable.CaseClosedText(), Pick(ScriptLines.FlightAttendantClosing, Rand(0, 1))); Journal.Add(new(state.TimeUtc, StringTable.MedicalSource(), StringTable.CaseClosedEntry(), StringTable.LoadString124())); Card = null; Now = Stage.None; Case = null; _asked = null; _at = null; }
    public static Scenario PickCase(int roll, bool serious = true)
    {
        var all = serious ? CaseCatalog : CaseCatalog.Where(x => x.Tier < 3).ToArray();
        var total = all.Sum(x => x.Share);
        // The 0.5 offset centres each roll in its slot. If the shares total 100 and the first is
        // 14, roll 140 gives 13.95 and picks the first case, while 141 gives 14.05 and picks the
        // second. The last element is returned if rounding lets point reach the total.
        var point = ((Math.Clamp(roll, 1, 1000) - 0.5) / 1000) * total;
        var running = 0.0;
        foreach (var c in all) { running += c.Share; if (point < running) return c; }
        return all[^1];
    }
    /// <summary>
    /// roll is 1 to 100. Tier 3 diverts on 70 or below and otherwise gets a medical team to meet
    /// the flight; other tiers get a medical team on 17 or below and otherwise continue.
    /// </summary>
    public static Advice RecommendFor(Scenario c, int roll)
    {
        if (c.AlwaysDivert) return Advice.Divert;
        if (c.Tier == 3) return roll <= 70 ? Advice.Divert : Advice.MedicalToMeet;
        return roll <= 17 ? Advice.MedicalToMeet : Advice.Continue;
    }
    public static string AdviceText(Advice a) => a == Advice.MedicalToMeet ? StringTable.MeetWord() : a == Advice.Divert ? StringTable.DivertWord() : StringTable.ContinueWord();
    /// <summary>
    /// Only starts from Asked, or from CallBackDue once its card is showing, which makes it a
    /// callback reply; every other stage ignores the call.
    /// </summary>
    public void StartCall(AircraftState state)
    {
        if (Case is null) return;
        if (Now == Stage.CallBackDue && Card is not null) _reply = true;
        else if (Now != Stage.Asked) return;
        Now = Stage.Calling; _callStart = state.TimeUtc; _step = 0; _stepStart = state.TimeUtc; _field = false;
        Voice = Rand(0, 1);
        // When SayIntentions is on and the copilot variable is above 0.5, the first officer does
        // not take the radio. With SayIntentions off the lines are still spoken, but no records
        // are written.
        var heard = SayIntentions && state.Contains(StringTable.CopilotActiveKey()) && state[StringTable.CopilotActiveKey()] > 0.5;
        _radio = !heard;
        if (_radio)
        {
            if (SayIntentions) _log.Add(new(state.TimeUtc, StringTable.RadioVariable(), 1, StringTable.RadioTakenNote()));
            Say(state, Speaker.FirstOfficer, StringTable.CopilotTakesRadioText(), Pick(ScriptLines.FirstOfficerOpening, Rand(0, 1)));
        }
        Say(state, Speaker.Captain, StringTable.CaptainCallText(), ScriptLines.FormatCallSign(TailNumber));
        Say(state, Speaker.MedLink, StringTable.MedLinkAnswerText(), ScriptLines.FormatReply(TailNumber));
        Journal.Add(new(state.TimeUtc, StringTable.MedicalSource(), StringTable.CallStartedEntry(), Case.Name));
        Card = (StringTable.OnCallTitle(), StringTable.ConnectingLine());
    }
    /// <summary>
    /// Instruction must be non-empty because its first character is lowercased and joined to the
    /// rest. A blank tail is replaced by UnknownTail.
    /// </summary>
    public static (string Line, int After)[] BuildScript(Scenario c, string tail) => new[]
    {
        (StringTable.ConnectingLine(), 35), ((StringTable.AircraftPrefix() + (string.IsNullOrWhiteSpace(tail) ? StringTable.UnknownTail() : tail.Trim().ToUpperInvariant()) + StringTable.AircraftSuffix()), 40),
        (StringTable.PassengerPrefix() + c.Passenger, 50), (StringTable.VitalsPrefix() + c.Vitals, 50),
        (StringTable.InstructionPrefix() + char.ToLowerInvariant(c.Instruction[0]) + c.Instruction[1..], 60), (StringTable.StandByLine(), 75),
    };
    private void Start(AircraftState state, Scenario c)
    {
        var staff = _reply ? CallbackScript : BuildScript(c, TailNumber);
        // _stepStart advances by each line's After rather than jumping to now, so late updates do
        // not stretch the script. For example, with After values of 35 and 40 and 80 s elapsed,
        // this reaches step 2 with 5 s already spent on it.
        while (_step < staff.Length && state.TimeUtc - _stepStart >= TimeSpan.FromSeconds(staff[_step].After)) { _stepStart += TimeSpan.FromSeconds(staff[_step].After); _step++; }
        if (_step < staff.Length) { Card = (StringTable.OnCallTitle(), staff[_step].Line); return; }
        // Guards against the advice being given more than once when the script has already ended.
        if (_field) return;
        _field = true;
        // Thirty percent of first calls, excluding always-divert cases, end with a callback
        // instead of advice.
        var later = !_reply && !c.AlwaysDivert && Rand(1, 100) <= 30;
        if (!later) Recommended = RecommendFor(c, Rand(1, 100));
        Say(state, Speaker.Captain, StringTable.CaptainThanksText(), StringTable.CaptainThanksSpoken());
        Say(state, Speaker.MedLink, StringTable.MedLinkAdviceText(), StringTable.MedLinkAdviceSpoken());
        if (_radio)
        {
            if (SayIntentions) _log.Add(new(state.TimeUtc, StringTable.RadioVariable(), 0, StringTable.RadioReleasedNote()));
            Say(state, Speaker.FirstOfficer, StringTable.CopilotReturnsRadioText(), Pick(ScriptLines.FirstOfficerClosing, Rand(0, 1)));
        }
        // Only tier 2 cases advised to continue get a follow-up closure, 10 to 20 minutes later.
        if (later) { Journal.Add(new(state.TimeUtc, StringTable.MedicalSource(), StringTable.CallBackPendingEntry(), c.Name)); Card = null; Now = Stage.CallBackDue; _asked = state.TimeUtc; }
        else { Journal.Add(new(state.TimeUtc, StringTable.MedicalSource(), AdviceText(Recommended!.Value), c.Name)); Card = (StringTable.RecommendationTitle(), AdviceText(Recommended.Value)); Now = Stage.Advice; _asked = state.TimeUtc; _at = c.Tier == 2 && Recommended == Advice.Continue ? state.TimeUtc + TimeSpan.FromMinutes(Rand(10, 20)) : null; }
    }
    /// <summary>
    /// Hides the advice card, and ends the case unless a follow-up closure is still scheduled.
    /// </summary>
    public void ClearExpiredAdvice()
    {
        if (Now != Stage.Advice) return;
        Card = null;
        if (_at is null) { Now = Stage.None; Case = null; _asked = null; }
    }
}
