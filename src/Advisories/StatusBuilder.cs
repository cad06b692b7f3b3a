/*
 * Turns a copilot session, the latest aircraft state and a briefing board into the data a
 * dashboard renders: nested string-keyed dictionaries, lists and object arrays, with nearly every
 * key and most text taken from StringTable. BuildDashboardState is the hub. It asks MainActionFor
 * for the command text and walks a long priority chain to pick at most one card. It then calls the
 * smaller builders for the checklist block, route progress, profile chart, step status, weather,
 * speech and event rows. Clock drift from ClockDriftFor is added to most displayed times so they
 * follow the simulator clock rather than UTC. Separate helpers pull altitude limits out of
 * arbitrary JSON and format times, speeds and fuel figures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Aircraft.CabinSound;
using App.Efb;
using App.Text;
using ZalmeVex.Core;

namespace Advisories;

public static class StatusBuilder
{
    private const string Placeholder = "—";

    public const string GalleyLowNotice = "The galley is running low";

    public const string VoiceCommandsUnavailable = "Voice commands can't ";

    public const string ResumedFlightNotice = "Picked up where the crew left off";

    public const string SavedFlightHerePrefix = "Saved flight, here:";

    public const string SavedFlightElsewherePrefix = "Saved flight, elsewhere:";

    public const string SavedFlightPrefix = "Saved flight:";

    /// <summary>
    /// Parked and any other phase without its own arm fall through to agl(), so the Parked entry
    /// that PhasesForState offers gets that default label.
    /// </summary>
    public static string PhaseLabel(FlightPhase phase) => phase switch
    {
        FlightPhase.AtGate => StringTable.agi(),
        FlightPhase.TaxiOut => StringTable.agJ(),
        FlightPhase.TakeoffRoll => StringTable.LoadString83(),
        FlightPhase.Climb => StringTable.agj(),
        FlightPhase.Cruise => StringTable.Qn(),
        FlightPhase.Descent => StringTable.agK(),
        FlightPhase.Approach => StringTable.LoadString82(),
        FlightPhase.Landing => StringTable.agk(),
        FlightPhase.TaxiIn => StringTable.agL(),
        _ => StringTable.agl()
    };

    /// <summary>
    /// Lists the phases that can be picked in the current situation. An airborne state gives the
    /// four in-flight phases. A null state counts as not airborne and falls through to the session
    /// checks. On the ground, a session that has not flown and is not in Landing, TaxiIn or Parked
    /// gets only the three departure phases. Otherwise TaxiIn and Parked come first, followed by
    /// the same three departure phases.
    /// </summary>
    public static FlightPhase[] PhasesForState(CopilotSession session, AircraftState state)
    {
        if (state is { OnGround: false })
            return [FlightPhase.Climb, FlightPhase.Cruise, FlightPhase.Descent, FlightPhase.Approach];
        if (!session.Phase.HasFlown &&
            session.Phase.Phase is not (FlightPhase.Landing or FlightPhase.TaxiIn or FlightPhase.Parked))
            return [FlightPhase.AtGate, FlightPhase.TaxiOut, FlightPhase.TakeoffRoll];
        return [FlightPhase.TaxiIn, FlightPhase.Parked, FlightPhase.AtGate, FlightPhase.TaxiOut, FlightPhase.TakeoffRoll];
    }

    /// <summary>
    /// Returns a situational hint in place of the plain label when one applies. The checks run in
    /// order, so a TaxiOut with LinedUpOn set shows agm() even while Backtracking. The landing and
    /// taxi-in hint needs a non-null state on the ground that is on a runway, either by its own
    /// flag or by the first officer's AtRunway test. A missing AtRunway delegate counts as false.
    /// </summary>
    public static string PhaseHint(CopilotSession session, AircraftState state, FlightPhase phase)
    {
        if (phase == FlightPhase.Approach && session.OnFinal) return StringTable.agM();
        if (phase == FlightPhase.TaxiOut && session.LinedUpOn is not null) return StringTable.agm();
        if (phase == FlightPhase.TaxiOut && session.Backtracking) return StringTable.agN();
        if ((phase == FlightPhase.Landing || phase == FlightPhase.TaxiIn) && state is { OnGround: true } &&
            (state.OnRunway || (session.FirstOfficer.AtRunway?.Invoke(state) ?? false))) return StringTable.agn();
        return PhaseLabel(phase);
    }

    /// <summary>How long a notice that expires on its own stays up.</summary>
    public static readonly TimeSpan NoticeLifetime = TimeSpan.FromSeconds(20);

    /// <summary>The transient notices, the ones a stop or a new flight clears, expire on their own.</summary>
    public static bool IsTimedNotice(string notice) => notice.StartsWith(StringTable.GetText785());

    /// <summary>A prompt with the time left, as the alignment countdown shows it.</summary>
    public static string Countdown(TimeSpan remaining, string prompt) => prompt + IsiAlignmentTracker.FormatCountdown(remaining);

    /// <summary>
    /// Picks the single main action and its button text. The checks run in a fixed priority and the
    /// first hit wins: an offered checklist outranks holds, holds outrank the APU offer, and so on
    /// down to the approach briefing. Reordering them changes what is asked when several conditions
    /// hold at once. The fallback is (None, agQ()), and BuildDashboardState treats agQ() as having
    /// no command.
    /// </summary>
    public static (MainAction Action, string Detail) MainActionFor(CopilotSession session, FlightPhase phase)
    {
        var cd = session.Checklists;
        var v = cd.View;
        // An offered checklist asks for confirmation. With AutoConfirm set, the name is prefixed
        // with agO() instead of appearing bare.
        if (v?.Stage == ChecklistStage.Offered)
            return (MainAction.Confirm, cd.AutoConfirm is null ? v.Name : StringTable.agO() + v.Name);
        var held = cd.HoldText;
        // A hold whose text ends with ka(), the same entry EngineStartWarning returns, becomes an
        // APU start only while the first officer is enabled. Otherwise it drops to the generic
        // hold confirmation on the next check.
        if (held is not null && held.EndsWith(StringTable.ka()) && session.FirstOfficer.Enabled)
            return (MainAction.StartApu, StringTable.ago());
        // Any remaining hold, open hold or unanswered question leads to the same generic
        // confirmation text.
        if (cd.HoldText is not null || cd.OpenHold is not null || cd.AwaitingAnswer is not null)
            return (MainAction.Confirm, StringTable.aFf());
        if (cd.WaitingText is not null) return (MainAction.Confirm, StringTable.aFi());
        // Standby reuses the waiting text from the previous check but maps to Continue instead of
        // Confirm.
        if (cd.OnStandby) return (MainAction.Continue, StringTable.aFi());
        if (session.ApuOfferOpen) return (MainAction.StartApu, StringTable.ago());
        if (session.Steps.ReminderOpen) return (MainAction.Cleared, StringTable.abt());
        if (session.TerminatingAvailable) return (MainAction.Terminating, StringTable.mA());
        if (session.NextFlightAvailable) return (MainAction.NextFlight, StringTable.nM());
        if (session.IsFirstOfficerTaxiCallDue(phase)) return (MainAction.LineUp, StringTable.agP());
        // A checklist being read offers Standby, which BuildDashboardState shows but marks as not
        // clickable.
        if (cd.View?.Stage == ChecklistStage.Reading) return (MainAction.Standby, StringTable.aFh());
        var ctx = cd.Context;
        // The takeoff briefing is offered at the gate or while taxiing out, but only once V1 is
        // known and LoadString81() is not yet in the Briefed set. Because `is` binds tighter than
        // &&, the phase pattern is tested as a unit.
        if (phase is FlightPhase.AtGate or FlightPhase.TaxiOut &&
            !ctx.Briefed.Contains(StringTable.LoadString81()) && ctx.Perf.V1 is not null)
            return (MainAction.BriefTakeoff, StringTable.lM());
        // Without a plan at the gate, loading one comes before any checklist request.
        if (ctx.Plan is null && phase == FlightPhase.AtGate) return (MainAction.LoadSimBrief, StringTable.agp());
        var last = session.LastState;
        // A checklist request needs a last known state. With none, this check is skipped.
        if (last is not null && session.CanRequestChecklist(last)) return (MainAction.StartCheck, StringTable.lh());
        // The approach briefing is offered from cruise onward unless LoadString199() is already
        // briefed, a go-around is in progress, or IsApproachBriefed rejects the context.
        if (phase is FlightPhase.Cruise or FlightPhase.Descent or FlightPhase.Approach &&
            !ctx.Briefed.Contains(StringTable.LoadString199()) && !session.Callouts.GoingAround && ChecklistRules.IsApproachBriefed(ctx))
            return (MainAction.BriefApproach, StringTable.Mo());
        return (MainAction.None, StringTable.agQ());
    }

    /// <summary>
    /// True when the message starts with none of these ten prefixes. They are exactly the prefixes
    /// that BuildAnnouncementRow styles specially.
    /// </summary>
    public static bool IsPlainMessage(string message) => !message.StartsWith(StringTable.tB()) && !message.StartsWith(StringTable.ta()) &&
                                                  !message.StartsWith(StringTable.agq()) && !message.StartsWith(StringTable.oF()) &&
                                                  !message.StartsWith(StringTable.oW()) && !message.StartsWith(StringTable.agR()) &&
                                                  !message.StartsWith(StringTable.agr()) && !message.StartsWith(StringTable.agS()) &&
                                                  !message.StartsWith(StringTable.ags()) && !message.StartsWith(StringTable.jc());

    /// <summary>
    /// A count of 1 takes agU(), and zero or any negative count takes LoadString67(). Larger counts
    /// embed the number, e.g. 3 gives agT() + label + LoadString62() + "3" + agt().
    /// </summary>
    public static string FormatCountLabel(string label, int count) => StringTable.agT() + label + (count switch { 1 => StringTable.agU(), <= 1 => StringTable.LoadString67(), _ => $"{StringTable.LoadString62()}{count}{StringTable.agt()}" });

    /// <summary>
    /// Assembles the full payload for one refresh. state may be null, and every use of it is
    /// guarded or null-conditional. It builds the dashboard block (command, card, notices) first,
    /// then the checklist block, and then a flat data map that also carries the dashboard under
    /// several alias keys.
    /// </summary>
    public static Dictionary<string, object> BuildDashboardState(CopilotSession session, AircraftState state, FlightPhase phase, BriefingState board)
    {
        var cd = session.Checklists;
        var ctx = cd.Context;
        // The checklist context's plan wins over the board's copy. pn may still be null, and every
        // later use of it tolerates that.
        var pn = ctx.Plan ?? board.Plan;
        // This is the reference time for the speaker window and for the arrival estimate: the
        // state's UTC time of day, or the host's UTC time of day when there is no state.
        var n = state?.TimeUtc ?? DateTime.UtcNow.TimeOfDay;
        var off = ClockDriftFor(state);
        var rw = session.Callouts.Perf;
        // The live speaker index from the board, or -1 when nobody is speaking live.
        var desk = board.LiveSpeaking ?? -1;
        // With nobody live, the last spoken line keeps its speaker highlighted for under 3
        // seconds: first officer maps to 1, captain to 0 and anyone else to 2. A line spoken at
        // 10:00:00 still shows at 10:00:02 but not at 10:00:03.
        if (board.LiveSpeaking is null && board.Spoken.LastOrDefault() is { } sm && n - sm.TimeUtc < TimeSpan.FromSeconds(3))
            desk = sm.Speaker switch { Speaker.FirstOfficer => 1, Speaker.Captain => 0, _ => 2 };

        // At most one card is shown. The else-if chain below is a priority list, and only the
        // first matching branch builds it. Branches that need the aircraft state test it for null
        // themselves, so without a state the chain can still show hold, waiting, medical, approach
        // and step cards. card stays null when nothing matches.
        object card = null;
        // Hold text equal to aFo() gets its own emphasized card. Any other hold shows the held
        // item's challenge before the hold text, with agw() as subtitle when the hold ends with
        // ka() or agv(). If no item is held, the tuple default gives a null challenge, which
        // string.Concat skips.
        if (cd.HoldText == StringTable.aFo())
            card = Emphasize(Card(StringTable.agu(), StringTable.agV(), StringTable.aFo()));
        else if (cd.HoldText is { } hd)
            card = Card(StringTable.agu(), hd.EndsWith(StringTable.ka()) || hd.EndsWith(StringTable.agv()) ? StringTable.agw() : StringTable.agW(),
                string.Concat(cd.View?.Items.FirstOrDefault(ap => ap.Item3 == ItemState.Held).Item1, StringTable.LoadString98(), hd));
        else if (cd.WaitingText == StringTable.JT())
        {
            // This waiting text gets two button dictionaries keyed by xc(), agZ() and agz(). They
            // share Jq() under agZ() and differ in label and in the agz() value.
            var m = Card(StringTable.agX(), StringTable.agx(), StringTable.JT());
            m[StringTable.agY()] = new[]
            {
                new Dictionary<string, object> { [StringTable.xc()] = StringTable.agy(), [StringTable.agZ()] = StringTable.Jq(), [StringTable.agz()] = StringTable.aHA() },
                new Dictionary<string, object> { [StringTable.xc()] = StringTable.aHa(), [StringTable.agZ()] = StringTable.Jq(), [StringTable.agz()] = StringTable.aHB() },
            };
            card = Emphasize(m);
        }
        else if (cd.WaitingText is { } wt)
            card = Card(StringTable.agX(), StringTable.aFh(),
                wt.StartsWith(StringTable.aHb()) ? wt[StringTable.aHb().Length..] : wt);
        else if (cd.AwaitingAnswer is { } qa)
            card = Emphasize(Card(StringTable.agX(), StringTable.aHC(),
                cd.VerifyWaitingItem(state) is { } spoken ? qa.Item1 + StringTable.LoadString98() + spoken : qa.Item1 + StringTable.LoadString98() + qa.Item2));
        else if (cd.OpenHold is { } oh)
            card = Card(StringTable.agu(), StringTable.aHc(), oh);
        else if (session.Medical.Card is { } mc)
        {
            // The medical card uses the agu() style while the scenario is Asked, CallBackDue or
            // Advice, and agX() otherwise. Its title and body come straight from the scenario's
            // card pair.
            var m = Card(session.Medical.Now is MedicalCallScenario.Stage.Asked or MedicalCallScenario.Stage.CallBackDue or MedicalCallScenario.Stage.Advice
                ? StringTable.agu() : StringTable.agX(), mc.Item1, mc.Item2);
            if (session.Medical.Now is MedicalCallScenario.Stage.Asked or MedicalCallScenario.Stage.CallBackDue)
            {
                m[StringTable.agY()] = new[] { new Dictionary<string, object> { [StringTable.xc()] = StringTable.aHD(), [StringTable.agZ()] = StringTable.aHd(), [StringTable.agz()] = StringTable.aHE() } };
                // Emphasize changes m in place, so ignoring its return value still marks this
                // card.
                Emphasize(m);
            }
            // Advice gets its own single button. Advice never overlaps Asked or CallBackDue, so
            // only one of the two button assignments happens.
            if (session.Medical.Now == MedicalCallScenario.Stage.Advice)
                m[StringTable.agY()] = new[] { new Dictionary<string, object> { [StringTable.xc()] = StringTable.aHe(), [StringTable.agZ()] = StringTable.aHd(), [StringTable.agz()] = StringTable.aHF() } };
            card = m;
        }
        else if (board.OfferSimBrief && state is not null)
        { var m = Card(StringTable.agX(), StringTable.LoadString243(), StringTable.aHf());
            // The SimBrief and restock offers appear only with a non-null state, and each gets one
            // button without an agz() value.
            m[StringTable.agY()] = new[] { new Dictionary<string, object> { [StringTable.xc()] = StringTable.aHG(), [StringTable.agZ()] = StringTable.aHg() } }; card = m; }
        else if (board.OfferRestock && state is not null)
        { var m = Card(StringTable.agX(), StringTable.aHH(), StringTable.aHh());
            m[StringTable.agY()] = new[] { new Dictionary<string, object> { [StringTable.xc()] = StringTable.aHI(), [StringTable.agZ()] = StringTable.aHi() } }; card = m; }
        else if (cd.WaitingToRead is { } wr)
            card = Emphasize(Card(StringTable.agX(), StringTable.aHJ(), string.Concat(StringTable.aHj(), ReadbackFormatter.LookupCompanionUuid(wr) ?? StringTable.aHK(), StringTable.aHk())));
        else if (session.Approach.Current is { } ac)
            card = Card(StringTable.agX(), StringTable.aHJ(), ac.Text);
        else if (session.Approach.ComingUp is { } cu)
            card = Card(StringTable.agX(), StringTable.aHL(), char.ToUpperInvariant(cu[0]) + cu[1..]);
        else if (session.Steps.Prompt is { } sp)
            card = Card(StringTable.agX(), StringTable.aHl(), sp);
        else if (state is not null && session.Ground.GetFlapCallout(state, phase, ctx.TakeoffFlapIndex) is { } g)
            card = Card(StringTable.agX(), StringTable.agV(), g);
        else if (state is not null && session.ApproachHint(state, phase) is { } ed)
            card = Card(StringTable.agX(), StringTable.agV(), ed);
        else if (cd.BlockedText is { } blk)
            card = Emphasize(Card(StringTable.agu(), StringTable.aHM(), state is not null && ChecklistRules.ActiveLightsList(state) is { Count: > 0 } blockers
                ? StringTable.aHm() + ChecklistRules.JoinWithAnd(blockers) + StringTable.aHN() : blk));
        else if (state is not null && NeedsFirstFlightCheck(session, state, phase))
        {
            // The first-flight card appears under NeedsFirstFlightCheck's conditions. It reuses
            // the two-button layout of the waiting card above, with aHO() as the shared entry.
            var m = Card(StringTable.agX(), StringTable.aHJ(), StringTable.aHn());
            m[StringTable.agY()] = new[]
            {
                new Dictionary<string, object> { [StringTable.xc()] = StringTable.agy(), [StringTable.agZ()] = StringTable.aHO(), [StringTable.agz()] = StringTable.aHA() },
                new Dictionary<string, object> { [StringTable.xc()] = StringTable.aHa(), [StringTable.agZ()] = StringTable.aHO(), [StringTable.agz()] = StringTable.aHB() },
            };
            card = m;
        }
        else if (state is not null && session.ShouldFoStartApu(state, phase))
        {
            // The APU card uses the same two-button layout with aHP() as the shared entry.
            var m = Card(StringTable.agX(), StringTable.aHJ(), StringTable.aHo());
            m[StringTable.agY()] = new[]
            {
                new Dictionary<string, object> { [StringTable.xc()] = StringTable.agy(), [StringTable.agZ()] = StringTable.aHP(), [StringTable.agz()] = StringTable.aHA() },
                new Dictionary<string, object> { [StringTable.xc()] = StringTable.aHa(), [StringTable.agZ()] = StringTable.aHP(), [StringTable.agz()] = StringTable.aHB() },
            };
            card = m;
        }
        else if (state is not null && phase == FlightPhase.AtGate && state.BothEnginesRunning &&
                 cd.View is null && ctx.Completed.ContainsKey(StringTable.Iv()) && !ctx.Completed.ContainsKey(StringTable.ke()))
            card = Card(StringTable.agX(), StringTable.aHJ(), StringTable.aHp());
        else if (state is not null && phase == FlightPhase.Parked && !state.EnginesStopped && cd.View is null &&
                 !ctx.Completed.ContainsKey(StringTable.IV()))
            card = Card(StringTable.agX(), StringTable.aHJ(), StringTable.aHQ());
        else if (state is not null && session.ShouldFoStartEnginesNow(state, phase))
        {
            // The engine start card is emphasized only while the engines are stopped and no start
            // has been requested. Once a start is requested it stays plain.
            var m = Card(StringTable.agX(), StringTable.aFh(), StringTable.aHq());
            card = state.EnginesStopped && !session.EngineStartRequested ? Emphasize(m) : m;
        }
        else if (state is not null && phase == FlightPhase.AtGate && state.EnginesStopped && EngineStartWarning(state, phase) is null &&
                 ctx.Perf.V1 is null && PayloadChecks.Validate(state, ctx.Plan, ctx.AddonPassengers) is { } bf)
            card = Emphasize(Card(StringTable.agX(), StringTable.agV(), bf));
        else if (cd.View is { } vw && vw.Id == StringTable.IV() && vw.Stage == ChecklistStage.Offered && phase == FlightPhase.TaxiIn)
            card = Card(StringTable.agX(), StringTable.aHJ(), StringTable.aHR());
        else if (cd.View is { Stage: ChecklistStage.Offered } tc)
            card = Card(StringTable.agX(), StringTable.aHJ(), cd.AutoConfirm is null
                ? string.Concat(StringTable.aHr(), tc.Name)
                : tc.Name);
        else
        {
            // This is the fallback when no earlier card applied: an approach setup reminder first,
            // otherwise an engine start warning.
            string lc = null;
            // Short-circuiting means lc is assigned only when the earlier conditions hold, so it
            // is meaningful only while showSetup is true.
            var showSetup = state is not null && !ctx.Briefed.Contains(StringTable.LoadString199()) && !session.Callouts.GoingAround &&
                            (lc = ChecklistRules.ApproachSetupCheck(ctx)) is not null;
            // The setup reminder shows in descent or approach. In cruise it shows only when
            // LoadString28() is valid and TodDistanceNm is above 0 and at most 150: a distance of
            // 120 qualifies, while 0 or 200 does not.
            if (showSetup)
                showSetup = phase is FlightPhase.Descent or FlightPhase.Approach ||
                            (phase == FlightPhase.Cruise && state.HasValidValue(StringTable.LoadString28()) && state.TodDistanceNm > 0 && state.TodDistanceNm <= 150);
            // A warning starting with aFo() is dropped on the first flight of the day. Otherwise,
            // if Ix() is valid and the fire test is not done, its text is replaced by aHS().
            if (showSetup)
                card = Card(StringTable.agX(), StringTable.agV(), lc);
            else if (state is not null && EngineStartWarning(state, phase) is { } g2 &&
                     (!g2.StartsWith(StringTable.aFo()) || !ctx.FirstFlightOfDay))
                card = Card(StringTable.agX(), StringTable.aHJ(), g2.StartsWith(StringTable.aFo()) && state.HasValidValue(StringTable.Ix()) && !ctx.FireTestDone ? StringTable.aHS() : g2);
        }

        // Without a state there is no command, so agQ() is shown and the button is marked disabled
        // further down.
        var command = state is null ? StringTable.agQ() : MainActionFor(session, phase).Item2;
        // Board notices keep their order. The later inserts at index 0 run one after another, so
        // the final order is the SimLink row, then the Disabled or Stopped row, then the aligning
        // row, then the board notices, then the appended takeoff-data and taxi-back rows.
        var notices = board.Notices.Select(BuildAnnouncementRow).ToList();
        if (state is not null && ctx.StandbyAligning)
            notices.Insert(0, new Dictionary<string, object> { [StringTable.aHs()] = StringTable.aHT(), [StringTable.aHt()] = StringTable.aHU(), [StringTable.xc()] = StringTable.aHu(), [StringTable.aHV()] = true });
        // Takeoff-data mismatches are listed only on the ground with both engines running in a
        // pre-takeoff phase, while takeoff data is armed, and only when FormatEntries returns
        // text.
        if (state is { OnGround: true, BothEnginesRunning: true } && phase is FlightPhase.AtGate or FlightPhase.TaxiOut or FlightPhase.TakeoffRoll &&
            ctx.TakeoffDataArmed && StatusReport.FormatEntries(ctx.TakeoffMismatches, state) is { } td)
            notices.Add(new Dictionary<string, object> { [StringTable.aHs()] = StringTable.aHT(), [StringTable.aHt()] = StringTable.aHU(), [StringTable.xc()] = td });
        if (session.TaxiBackAvailable)
            notices.Add(new Dictionary<string, object> { [StringTable.aHs()] = StringTable.aHv(), [StringTable.aHt()] = StringTable.aHW(), [StringTable.xc()] = StringTable.aHw(),
                [StringTable.aHX()] = StringTable.oi(), [StringTable.agZ()] = StringTable.mE(), [StringTable.aHx()] = StringTable.aHa(), [StringTable.aHY()] = StringTable.aHy() });
        // Disabled takes precedence, and the Stopped row appears only when not disabled.
        if (board.Disabled) notices.Insert(0, new Dictionary<string, object> { [StringTable.aHs()] = StringTable.aHT(), [StringTable.aHt()] = StringTable.aHU(), [StringTable.xc()] = StringTable.aHZ(), [StringTable.aHX()] = StringTable.aHz(), [StringTable.agZ()] = StringTable.ahA() });
        else if (board.Stopped) notices.Insert(0, new Dictionary<string, object> { [StringTable.aHs()] = StringTable.aHT(), [StringTable.aHt()] = StringTable.aHU(), [StringTable.xc()] = StringTable.aha(), [StringTable.aHX()] = StringTable.ahB(), [StringTable.agZ()] = StringTable.ahb() });
        // The sim link row sets aHX() explicitly to null and carries no agZ() button entry.
        if (board.SimLink is { } sl) notices.Insert(0, new Dictionary<string, object> { [StringTable.aHs()] = StringTable.aHv(), [StringTable.aHt()] = StringTable.aHW(), [StringTable.xc()] = sl, [StringTable.aHX()] = null });

        // The button is enabled only when there is a command and the action is not Standby. Crew
        // prompts are mapped from tuples to dictionaries, or are null when there is no state or no
        // prompt.
        var dashboard = new Dictionary<string, object>
        {
            [StringTable.ahC()] = PhaseHint(session, state, phase),
            [StringTable.ahc()] = desk,
            [StringTable.ahD()] = card,
            [StringTable.ahd()] = BuildAtisSummary(session),
            [StringTable.ahE()] = new Dictionary<string, object>
            {
                [StringTable.xc()] = command,
                [StringTable.ahe()] = command != StringTable.agQ() && MainActionFor(session, phase).Item1 != MainAction.Standby,
                [StringTable.agY()] = state is not null
                    ? BuildCrewPrompts(session, state, phase)?.Select(p => new Dictionary<string, object> { [StringTable.xc()] = p.Item1, [StringTable.agZ()] = p.Item2, [StringTable.agz()] = p.Item3 }).ToList()
                    : null,
            },
            [StringTable.ahF()] = notices,
            [StringTable.aFz()] = session.SkipIsTheChecklist ? StringTable.ahf() : StringTable.aFg()
        };
        // All seven alias keys map to the same dashboard instance rather than copies, so a change
        // made through one alias is visible under every other name.
        var aliases = new[] { StringTable.ahG(), StringTable.aHK(), StringTable.ahg(), StringTable.xq(), StringTable.ahH(), StringTable.ahh(), StringTable.aHW() }
            .ToDictionary(k => k, _ => (object)dashboard);

        var view = cd.View;
        // Open items that are not yet done drive the checklist block whenever no checklist is on
        // screen.
        var pending = cd.OpenItems.Where(i => !i.Done).ToList();
        // Only when no checklist is on screen can an item whose checklist still owes completion
        // select that checklist. First then requires a definition with that id to exist and throws
        // otherwise.
        var owed = view is null ? pending.FirstOrDefault(i => cd.CompletionOwed.Contains(i.ChecklistId)) : null;
        var active = owed is null ? null : ChecklistRules.AllChecklistsWithExtras.First(c => c.Id == owed.ChecklistId);
        // There are four shapes, in priority order. An owed checklist lists each of its items
        // marked pending or not. Pending open items become plain rows. The visible checklist shows
        // per-item status: the spoken index overrides the stored state, Current shows as speaking
        // only while nothing is spoken, and its card counts an item done when it is spoken, held
        // or done. Otherwise an empty placeholder is used.
        Dictionary<string, object> checklist;
        if (active is not null)
            checklist = new Dictionary<string, object>
            {
                [StringTable.ahI()] = active.Name,
                [StringTable.ahi()] = DescribeItem(owed),
                [StringTable.Yb()] = active.Items.Select((c, k) => new object[] { c.Challenge, c.Response,
                    pending.Any(o => o.ChecklistId == active.Id && o.Index == k) ? StringTable.GetString3854() : StringTable.GetString3855() }).ToList(),
                [StringTable.ahJ()] = BuildChecklistCard(active, state, ctx, k => !pending.Any(o => o.ChecklistId == active.Id && o.Index == k))
            };
        else if (view is null && pending.Count > 0)
            checklist = new Dictionary<string, object>
            {
                [StringTable.ahI()] = DescribeItem(pending[0]),
                [StringTable.ahi()] = StringTable.LoadString124(),
                [StringTable.Yb()] = pending.Select(i =>
                {
                    // Each pending item splits at the first LoadString98() separator into
                    // challenge and response. Text without that separator gets LoadString124() as
                    // its response.
                    var parts = i.Text.Split(StringTable.LoadString98(), 2);
                    return new object[] { parts[0], parts.Length > 1 ? parts[1] : StringTable.LoadString124(), StringTable.GetString3854() };
                }).ToList()
            };
        else if (view is not null)
            checklist = new Dictionary<string, object>
            {
                [StringTable.ahI()] = view.Name,
                [StringTable.ahi()] = view.Stage.ToString(),
                [StringTable.Is()] = cd.WaitingText,
                [StringTable.Yb()] = view.Items.Select((i, k) => new object[] { i.Item1, i.Item2,
                    k == view.Speaking ? StringTable.GetString3856() : i.Item3 switch
                    {
                        ItemState.Done => StringTable.GetString3855(),
                        ItemState.Held => StringTable.LoadString74(),
                        ItemState.Current => view.Speaking is null ? StringTable.GetString3856() : StringTable.GetString3854(),
                        ItemState.Open => StringTable.GE(),
                        _ => StringTable.GetString3854()
                    } }).ToList(),
                [StringTable.ahJ()] = ChecklistRules.AllChecklistsWithExtras.FirstOrDefault(c => c.Id == view.Id) is { } def
                    ? BuildChecklistCard(def, state, ctx, k => k < view.Items.Count && (k == view.Speaking || view.Items[k].Item3 is ItemState.Held or ItemState.Done))
                    : null
            };
        else
            checklist = new Dictionary<string, object>
            {
                [StringTable.ahI()] = StringTable.ahj(),
                [StringTable.ahi()] = StringTable.LoadString124(),
                [StringTable.Yb()] = Array.Empty<object>()
            };

        // Vapp is taken as Vref plus 5, so a Vref of 137 gives 142.
        var vapp = rw.Vref + 5;
        var data = new Dictionary<string, object>();
        data[StringTable.ahK()] = true;
        // FormatClockPair is called once for the time and again for the date, which is read on a
        // later line.
        data[StringTable.aau()] = FormatClockPair(state, board.RealClock).Item1;
        // Minimums and missed approach altitude are shown as integers, or as LoadString124() when
        // unset.
        data[StringTable.ahk()] = ctx.Briefing.Minimums is { } minimums ? (object)(int)minimums : StringTable.LoadString124();
        // Manual cruise values are sent only when there is no plan. With a plan this entry is
        // null.
        data[StringTable.ahL()] = ctx.Plan is not null ? null : new Dictionary<string, object> {
            [StringTable.ahl()] = session.ManualCruiseFt, [StringTable.aGg()] = session.PlannedCruiseNow };
        data[StringTable.ahM()] = ctx.Briefing.MissedApproachAltitude is { } missed ? (object)(int)missed : StringTable.LoadString124();
        data[StringTable.ahm()] = session.ImmediateReturnAvailable;
        data[StringTable.ahN()] = FormatClockPair(state, board.RealClock).Item2;
        data[StringTable.aeF()] = board.Version;
        // Each route endpoint tries the briefing first, then the plan, then agQ(). A divert
        // destination overrides the arrival and sets the divert flag.
        data[StringTable.TT()] = new Dictionary<string, object>
        {
            [StringTable.nE()] = ctx.Briefing.Departure ?? pn?.Origin ?? StringTable.agQ(),
            [StringTable.QR()] = session.DivertingTo ?? ctx.Briefing.Destination ?? pn?.Destination ?? StringTable.agQ(),
            [StringTable.aCx()] = session.DivertingTo is not null,
        };
        // The secure value wins. The not-ready value and the late-for-landing flag are reported
        // only while nothing is secured.
        data[StringTable.ahn()] = session.Attendant.SecureFor ?? StringTable.LoadString124();
        data[StringTable.ahO()] = session.Attendant.SecureFor is null ? session.Attendant.NotReadyFor ?? StringTable.LoadString124() : StringTable.LoadString124();
        data[StringTable.aho()] = session.Attendant.SecureFor is null && session.Attendant.LateForLanding;
        data[StringTable.ahP()] = session.Away.On;
        data[StringTable.ahp()] = session.Away.Summary;
        // Three crew entries take their names from board.CrewNames by index and fall back to their
        // own StringTable ids.
        data[StringTable.EK()] = new object[] { new Dictionary<string, object> { [StringTable.ahQ()] = StringTable.gb(), [StringTable.ahI()] = CrewName(0, StringTable.gb()), [StringTable.ahq()] = 4 },
            new Dictionary<string, object> { [StringTable.ahQ()] = StringTable.gc(), [StringTable.ahI()] = CrewName(1, StringTable.gc()), [StringTable.ahq()] = 3 },
            new Dictionary<string, object> { [StringTable.ahQ()] = StringTable.gC(), [StringTable.ahI()] = CrewName(2, StringTable.gC()), [StringTable.ahq()] = StringTable.ahR() } };
        data[StringTable.LoadString70()] = session.Steps.Stage == StepStage.Climbing;
        data[StringTable.Gj()] = aliases;
        // Speeds are rounded to whole numbers, and Math.Round uses banker's rounding by default,
        // so 142.5 shows as 142.
        data[StringTable.ahr()] = new Dictionary<string, object> { [StringTable.gL()] = RoundedSpeed(rw.V1), [StringTable.ahS()] = RoundedSpeed(rw.Vr),
            [StringTable.gl()] = RoundedSpeed(rw.V2), [StringTable.ahs()] = RoundedSpeed(rw.Vfto), [StringTable.tJ()] = RoundedSpeed(rw.Vref), [StringTable.ahT()] = RoundedSpeed(vapp), [StringTable.aht()] = StringTable.Lf() };
        // Route progress and the profile chart are both suppressed while diverting.
        data[StringTable.ahU()] = BuildRouteProgress(state, pn, session.DivertingTo is null);
        // Profile rows are shifted by drift and formatted as elapsed hours and minutes, with
        // altitude rounded.
        data[StringTable.ahg()] = board.Profile.Select(p => new object[] { FormatElapsed(p.Item1 + off), Math.Round(p.Item2) }).ToList();
        // Planned fix times are offset from board.Airborne plus drift.
        data[StringTable.ahu()] = FixRows(pn, board.Airborne + off);
        data[StringTable.ahV()] = BuildProfileChart(state, pn, board, session.DivertingTo is null);
        data[StringTable.ahv()] = ctx.Briefed.Contains(StringTable.LoadString199());
        data[StringTable.ahW()] = FormatElapsed(n + off);
        data[StringTable.ahw()] = VerticalSpeedFpm(state);
        // The estimate is now plus drift plus TodDistanceNm divided by ground speed, in hours: 90
        // at 450 adds 0.2 hours, which is 12 minutes. It needs a positive distance and a ground
        // speed above 50, and is null otherwise.
        data[StringTable.ahX()] = state is not null && state.TodDistanceNm > 0 && state.GroundSpeed > 50
            ? FormatElapsed(n + off + TimeSpan.FromHours(state.TodDistanceNm / state.GroundSpeed)) : null;
        data[StringTable.ahx()] = BuildPlanSummary(pn);
        // Only items not done are listed, so each row's done flag is always false.
        data[StringTable.ahY()] = cd.OpenItems.Where(i => !i.Done).Select(i => new Dictionary<string, object>
        { [StringTable.xc()] = i.Text, [StringTable.GetString3855()] = i.Done }).ToList();
        data[StringTable.ahy()] = BuildSpeechLog(board.Spoken, off);
        // The approach text falls back to the destination runway wrapped between LoadString136()
        // and ahz(), and then to ahZ().
        data[StringTable.op()] = ctx.Briefing.Approach ?? (pn?.DestinationRunway is { } hdg ? string.Concat(StringTable.LoadString136(), hdg, StringTable.ahz()) : StringTable.ahZ());
        data[StringTable.vC()] = board.Runways;
        data[StringTable.aIA()] = ctx.Briefing.RunwayOverride ?? StringTable.LoadString124();
        data[StringTable.aHK()] = checklist;
        data[StringTable.aIa()] = BuildStepStatus(session, pn, state);
        // Weather rows list every non-aIB() station first, with its override flag. The aIB() rows
        // follow with the flag forced false, and one extra aIB() row carrying board.OtherIcao is
        // appended last.
        data[StringTable.xq()] = board.Weather.Where(x => x.Item1 != StringTable.aIB()).Select(x => WeatherRow(x, board.WeatherOverrides.ContainsKey(x.Item1)))
            .Concat(board.Weather.Where(x => x.Item1 == StringTable.aIB()).Select(x => WeatherRow(x, false)))
            .Append(new Dictionary<string, object> { [StringTable.vb()] = StringTable.aIB(), [StringTable.ahQ()] = StringTable.LoadString124(), [StringTable.aIb()] = StringTable.LoadString124(), [StringTable.aIC()] = true, [StringTable.aIc()] = board.OtherIcao ?? StringTable.LoadString124() }).ToList();
        // Each phase choice pairs the enum name with its display label.
        data[StringTable.aID()] = PhasesForState(session, state).Select(p => new object[] { p.ToString(), PhaseLabel(p) }).ToList();
        data[StringTable.XT()] = pn?.Alternate ?? StringTable.LoadString124();
        data[StringTable.aId()] = board.WeatherStatus;
        data[StringTable.aIE()] = phase is FlightPhase.AtGate or FlightPhase.TaxiOut or FlightPhase.TakeoffRoll;
        data[StringTable.ahH()] = BuildEventRows(session, off);
        data[StringTable.ahh()] = board.Settings;
        data[StringTable.aIe()] = board.Stopped;
        data[StringTable.aIF()] = board.Disabled;
        // board.Ptt is passed on only until the host UTC time reaches PttUntil, and is null after
        // that.
        data[StringTable.aIf()] = board.Ptt is not null && DateTime.UtcNow < board.PttUntil ? board.Ptt : null;
        return data;

        // Falls back to the given StringTable id when the names array is too short or the entry is
        // blank or whitespace.
        string CrewName(int index, string fallback) =>
            board.CrewNames.Length <= index || string.IsNullOrWhiteSpace(board.CrewNames[index]) ? fallback : board.CrewNames[index];

        // Looks up the ATIS pair by the row's ICAO code in Item2. A missing entry passes null,
        // which BuildWeather replaces with placeholders.
        Dictionary<string, object> WeatherRow((string, string, string, string) x, bool overridden)
        {
            (string, string)? atis = board.Atis.TryGetValue(x.Item2, out var found) ? found : null;
            return BuildWeather(x.Item1, x.Item2, x.Item3, x.Item4, atis, overridden);
        }
    }

    /// <summary>
    /// Builds one notice row whose extra fields are each chosen by their own prefix chain, where
    /// the first matching prefix wins. A notice matching no prefix gets each chain's final default:
    /// aHe() under aHX(), GetString3842() under agZ(), and null for the last four fields.
    /// </summary>
    private static object BuildAnnouncementRow(string notice) => new Dictionary<string, object>
    {
        [StringTable.aHs()] = StringTable.aHT(),
        [StringTable.aHt()] = StringTable.aHU(),
        [StringTable.xc()] = notice,
        [StringTable.aHX()] = notice.StartsWith(StringTable.agR()) || notice.StartsWith(StringTable.agS()) ? StringTable.GetString3839()
            : notice.StartsWith(StringTable.agr()) ? StringTable.GetString3841()
            : notice.StartsWith(StringTable.tB()) ? StringTable.GetString3840()
            : notice.StartsWith(StringTable.ta()) ? StringTable.GetString3839()
            : notice.StartsWith(StringTable.agq()) ? StringTable.GetString3838()
            : notice.StartsWith(StringTable.oF()) ? StringTable.GetString3837()
            : notice.StartsWith(StringTable.oW()) ? StringTable.aHe() : StringTable.aHe(),
        [StringTable.agZ()] = notice.StartsWith(StringTable.agR()) || notice.StartsWith(StringTable.agS()) ? StringTable.GetString3848()
            : notice.StartsWith(StringTable.agr()) ? StringTable.GetString3847()
            : notice.StartsWith(StringTable.tB()) ? StringTable.GetString3846()
            : notice.StartsWith(StringTable.ta()) ? StringTable.GetString3845()
            : notice.StartsWith(StringTable.agq()) ? StringTable.aeY()
            : notice.StartsWith(StringTable.oF()) ? StringTable.GetString3844()
            : notice.StartsWith(StringTable.ags()) || notice.StartsWith(StringTable.jc()) ? StringTable.GetString3843() : StringTable.GetString3842(),
        [StringTable.aHx()] = notice.StartsWith(StringTable.agR()) ? StringTable.GetString3841()
            : notice.StartsWith(StringTable.agr()) || notice.StartsWith(StringTable.agS()) || notice.StartsWith(StringTable.oW()) ? StringTable.GetString3850()
            : notice.StartsWith(StringTable.agq()) ? StringTable.GetString3849() : null,
        [StringTable.aHY()] = notice.StartsWith(StringTable.agR()) ? StringTable.GetString3847()
            : notice.StartsWith(StringTable.agr()) || notice.StartsWith(StringTable.agS()) || notice.StartsWith(StringTable.oW()) ? StringTable.GetString3851()
            : notice.StartsWith(StringTable.agq()) ? StringTable.GetString3842() : null,
        [StringTable.GetString3852()] = notice.StartsWith(StringTable.agR()) ? StringTable.GetString3850() : null,
        [StringTable.GetString3853()] = notice.StartsWith(StringTable.agR()) ? StringTable.GetString3851() : null,
    };

    /// <summary>
    /// Gives a short label for an open item. Text starting with lj() gets aIH() when its checklist
    /// is LoadString375(), and aIg() otherwise. Text starting with MI() also gets aIg(). Any other
    /// text becomes aIG() followed by the part before the first LoadString98() separator.
    /// </summary>
    public static string DescribeItem(ChecklistItem item)
    {
        if (item.Text.StartsWith(StringTable.lj())) return item.ChecklistId == StringTable.LoadString375() ? StringTable.aIH() : StringTable.aIg();
        return item.Text.StartsWith(StringTable.MI()) ? StringTable.aIg() : StringTable.aIG() + item.Text.Split(StringTable.LoadString98(), 2)[0];
    }

    /// <summary>
    /// itemDone tells whether the item at index k is already done.
    /// </summary>
    public static Dictionary<string, object> BuildChecklistCard(ChecklistDefinition checklist, AircraftState state, FlightProgress progress, Func<int, bool> itemDone)
    {
        // Only the checklists LoadString375() and LoadString376() get a card. Any other id returns
        // null.
        if (checklist.Id != StringTable.LoadString375() && checklist.Id != StringTable.LoadString376()) return null;
        // n steps back over the trailing pending-prompt items and ends on the first of them: with
        // ten items whose last two are prompts, n is 8.
        var n = checklist.Items.Length;
        while (n > 0 && ChecklistEngine.IsPendingPrompt(checklist.Items[n - 1])) n--;
        // A checklist with no trailing prompt item gets no card.
        if (n == checklist.Items.Length) return null;
        // The card counts as done when any trailing item passes itemDone, or when the first
        // trailing item's When condition already holds for the current aircraft state.
        var done = Enumerable.Range(n, checklist.Items.Length - n).Any(itemDone)
            || (state is not null && checklist.Items[n].When(state, progress));
        // When done, the card shows the word with its first letter capitalized. Otherwise it shows
        // aIi() followed by the word. The card's index entry is n, the first prompt item.
        var word = checklist.Id == StringTable.LoadString375() ? StringTable.aII() : StringTable.aIh();
        return new Dictionary<string, object>
        {
            [StringTable.HR()] = n,
            [StringTable.xc()] = done ? char.ToUpperInvariant(word[0]) + word[1..] : StringTable.aIi() + word,
        };
    }

    /// <summary>
    /// A first-flight answer is needed when the context has not recorded one, the phase is AtGate,
    /// the engines are stopped and the rounded Od() value is exactly 2. state must be non-null.
    /// </summary>
    public static bool NeedsFirstFlightCheck(CopilotSession session, AircraftState state, FlightPhase phase) =>
        !session.Checklists.Context.FirstFlightKnown && phase == FlightPhase.AtGate && state.EnginesStopped &&
        state.GetRoundedValue(StringTable.Od()) == 2;

    /// <summary>
    /// Returns prompt tuples of text, action and a null third entry, or null when there is no
    /// prompt. The checks run in order and the first match returns. state must be non-null because
    /// its members are read directly.
    /// </summary>
    public static List<(string, string, string)> BuildCrewPrompts(CopilotSession session, AircraftState state, FlightPhase phase)
    {
        if (session.Checklists.WaitingToRead is not null)
            return new List<(string, string, string)> { (StringTable.aIJ(), StringTable.aIj(), null) };
        // After a turnaround with no checklist open, the terminating option comes before the
        // turnaround option when it is available.
        if (session.TurnaroundAvailable && session.Checklists.View is null)
            return session.TerminatingAvailable
                ? new List<(string, string, string)> { (StringTable.mA(), StringTable.Mz(), null), (StringTable.oe(), StringTable.IM(), null) }
                : new List<(string, string, string)> { (StringTable.oe(), StringTable.IM(), null) };
        // When the next flight is available, all later prompts are suppressed.
        if (session.NextFlightAvailable) return null;
        var apuNotReady = !ChecklistRules.IsApuReady(state);
        var heldForApu = session.Checklists.HoldText is { } hold && hold.EndsWith(StringTable.ka());
        // apuPending requires gate or parked with no checklist open, engines stopped, Od() at 2,
        // the APU not ready, no pending first-flight question, and not the first flight of the
        // day.
        var apuPending = session.Checklists.View is null && (phase is FlightPhase.AtGate or FlightPhase.Parked) && state.EnginesStopped &&
                         state.GetRoundedValue(StringTable.Od()) == 2 && apuNotReady && !NeedsFirstFlightCheck(session, state, phase) &&
                         !session.Checklists.Context.FirstFlightOfDay;
        // fireTest adds to apuPending only that Ix() is valid and the fire test is not yet done.
        var fireTest = apuPending && state.HasValidValue(StringTable.Ix()) && !session.Checklists.Context.FireTestDone;
        // With the first officer enabled, a held or pending APU start yields two prompts, and the
        // first is the fire test when one is due. Without the first officer, a due fire test still
        // prompts alone on the next check.
        if (session.FirstOfficer.Enabled && (heldForApu || apuPending))
            return fireTest
                ? new List<(string, string, string)> { (StringTable.aIl(), StringTable.aIM(), null), (StringTable.aIk(), StringTable.aIL(), null) }
                : new List<(string, string, string)> { (StringTable.ago(), StringTable.aIK(), null), (StringTable.aIk(), StringTable.aIL(), null) };
        if (fireTest)
            return new List<(string, string, string)> { (StringTable.aIl(), StringTable.aIM(), null) };
        // Each check after this one needs no checklist on screen.
        if (session.Checklists.View is not null) return null;
        if (session.ShouldFoStartEngines(state, phase))
            return new List<(string, string, string)> { (StringTable.aIm(), StringTable.aIN(), null) };
        // At the gate or parked with engines stopped, any rounded Od() value other than 2 gives
        // aIn(). A null reading skips this check.
        if (phase is FlightPhase.AtGate or FlightPhase.Parked && state.EnginesStopped && state.GetRoundedValue(StringTable.Od()) is { } mode && mode != 2)
            return new List<(string, string, string)> { (StringTable.aIn(), StringTable.aIO(), null) };
        return null;
    }

    /// <summary>
    /// Returns a warning only at the gate or parked with the engines stopped, otherwise null. An
    /// Od() value other than 2 takes precedence over the spool check.
    /// </summary>
    public static string EngineStartWarning(AircraftState state, FlightPhase phase)
    {
        if (phase is not (FlightPhase.AtGate or FlightPhase.Parked) || !state.EnginesStopped) return null;
        if (state.GetRoundedValue(StringTable.Od()) is { } mode && mode != 2) return StringTable.aIo();
        // `spooled` and `started` are read before the validity check, but they only matter once
        // Iw() is known to be valid.
        var spooled = state[StringTable.Iw()] >= 95d;
        var started = state.GetRoundedValue(StringTable.jw()) == 1;
        // For example, Iw() at 60 with jw() rounding to 0 gives ka(), while Iw() at 97 or jw() at
        // 1 gives null.
        if (state.HasValidValue(StringTable.Iw()) && !spooled && !started) return StringTable.ka();
        return null;
    }

    /// <summary>
    /// Sets the aHV() flag on the given dictionary and returns that same instance, so callers may
    /// ignore the return value.
    /// </summary>
    private static Dictionary<string, object> Emphasize(Dictionary<string, object> card)
    {
        card[StringTable.aHV()] = true;
        return card;
    }

    /// <summary>
    /// Every call creates a new dictionary, so Emphasize and the button assignments only ever
    /// affect the card they were given.
    /// </summary>
    private static Dictionary<string, object> Card(string s, string t, string u) => new()
    {
        [StringTable.aHs()] = s,
        [StringTable.aIP()] = t,
        [StringTable.xc()] = u,
    };

    /// <summary>
    /// Returns guidance only during a tutorial while a checklist is being read. The guidance is for
    /// the held item, or else the current item, or else the last done item, looked up by its
    /// challenge text. It is null when no item qualifies or no callout matches.
    /// </summary>
    public static Dictionary<string, object> BuildAtisSummary(CopilotSession session)
    {
        if (!(session.Checklists.Tutorial && session.Checklists.View is { Stage: ChecklistStage.Reading } view)) return null;
        var items = view.Items.ToList();
        var li = items.FindIndex(i => i.Item3 == ItemState.Held);
        if (li < 0) li = items.FindIndex(i => i.Item3 == ItemState.Current);
        if (li < 0) li = items.FindLastIndex(i => i.Item3 == ItemState.Done);
        var guidance = li >= 0 ? CalloutLookup.FindCallout(items[li].Item1) : null;
        if (guidance is null) return null;
        return new Dictionary<string, object>
        {
            [StringTable.aIp()] = items[li].Item1,
            [StringTable.aIQ()] = guidance.Where,
            [StringTable.aIq()] = guidance.What,
        };
    }

    /// <summary>
    /// Returns a time and date pair. With the real clock chosen, or without a state, both come from
    /// utcNow, which defaults to the host UTC time. Otherwise the time is the simulator time of
    /// day, and the date comes from the three simulator values when they pass the range checks.
    /// </summary>
    public static (string IcaoTime, string Date) FormatClockPair(AircraftState state, bool realClock, DateTime? utcNow = default)
    {
        var now = utcNow ?? DateTime.UtcNow;
        if (realClock || state is null)
            return (now.ToString(StringTable.aIR(), CultureInfo.InvariantCulture), now.ToString(StringTable.aIr(), CultureInfo.InvariantCulture));
        var game = FlightPauseMonitor.GetSimTimeOfDay(state).ToString(StringTable.TP(), CultureInfo.InvariantCulture);
        // Year 1900 or later, month 1 to 12 and day 1 to 31 are checked first. A value such as
        // February 30 passes these checks but makes the DateTime constructor throw, and the catch
        // then falls back to the host date.
        if (state.HasValidValue(StringTable.zH()) && state.HasValidValue(StringTable.zG()) && state.HasValidValue(StringTable.zF()) &&
            state[StringTable.zH()] >= 1900d && state[StringTable.zG()] is >= 1d and <= 12d && state[StringTable.zF()] is >= 1d and <= 31d)
        {
            try { return (game, new DateTime((int)state[StringTable.zH()], (int)state[StringTable.zG()], (int)state[StringTable.zF()]).ToString(StringTable.aIr(), CultureInfo.InvariantCulture)); }
            catch (ArgumentOutOfRangeException) { /* invalid date: fall through to the host clock */ }
        }
        return (game, now.ToString(StringTable.aIr(), CultureInfo.InvariantCulture));
    }

    public static readonly TimeSpan RecentSpeechWindow = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Builds the recent speech rows, newest first. It scans only the last 80 lines, merges runs of
    /// consecutive lines from the same tagged source into one row, and returns at most 6 rows.
    /// </summary>
    public static List<object[]> BuildSpeechLog(IReadOnlyList<CalloutMessage> lines, TimeSpan drift)
    {
        var picked = new List<(CalloutMessage, string, string)>();
        string last = null;
        foreach (var l in lines.Skip(Math.Max(0, lines.Count - 80)))
        {
            // Lines whose Id starts with aIS() or aIs() are tagged LoadString81() or
            // LoadString199(), the same pair MainActionFor uses as briefing keys. Every other line
            // stays untagged.
            var who = l.Id.StartsWith(StringTable.aIS(), StringComparison.Ordinal) ? StringTable.LoadString81()
                : l.Id.StartsWith(StringTable.aIs(), StringComparison.Ordinal) ? StringTable.LoadString199() : null;
            // A tagged line that follows a line with the same tag is appended to the previous row,
            // which keeps the time and speaker of its first line.
            if (who is not null && who == last)
            {
                var p = picked[^1];
                picked[^1] = (p.Item1, p.Item2, p.Item3 + StringTable.LoadString77() + l.Text);
            }
            else
            {
                // An untagged line resets last to null, so the next tagged line always starts a
                // new row.
                last = who;
                // An untagged row uses its text as the title with LoadString124() as detail. A
                // tagged row gets lM() or Mo() as title, with the text as detail.
                picked.Add(who is null ? (l, l.Text, StringTable.LoadString124())
                    : (l, who == StringTable.LoadString81() ? StringTable.lM() : StringTable.Mo(), l.Text));
            }
        }
        // TakeLast(6).Reverse() keeps the six most recent rows and puts the newest first.
        return picked.TakeLast(6).Reverse().Select(r =>
        {
            // The row time is the message's UTC time plus drift, shown as hours and minutes with
            // the seconds appended.
            var at = r.Item1.TimeUtc + drift;
            return new object[] { FormatTimeOfDay(at) + StringTable.IS() + at.Seconds.ToString(StringTable.LoadString90()),
                SpeakerNames.Name(r.Item1.Speaker), r.Item2, r.Item3 };
        }).ToList();
    }

    /// <summary>
    /// A null speed shows agQ(). Otherwise the speed is rounded to an int using banker's rounding.
    /// </summary>
    private static object RoundedSpeed(double? speed) => speed is { } v ? (int)Math.Round(v) : StringTable.agQ();

    /// <summary>
    /// Hours are not wrapped at 24: 1530 minutes gives hours 25 and minutes 30. Partial minutes are
    /// floored away.
    /// </summary>
    private static string FormatElapsed(TimeSpan elapsed) =>
        ((int)Math.Floor(elapsed.TotalMinutes) / 60).ToString(StringTable.LoadString90()) + StringTable.IS() +
        ((int)Math.Floor(elapsed.TotalMinutes) % 60).ToString(StringTable.LoadString90());

    /// <summary>
    /// Reads an altitude from a JSON number, or from a string after dropping every character other
    /// than digits and dots. It returns null for other kinds, for unparsable strings, and for
    /// values outside 5000 to 60000.
    /// </summary>
    internal static double? ParseNumericValue(JsonElement element)
    {
        double v;
        if (element.ValueKind == JsonValueKind.Number) v = element.GetDouble();
        else if (element.ValueKind == JsonValueKind.String &&
                 double.TryParse(new string(element.GetString().Where(c => char.IsDigit(c) || c == '.').ToArray()), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) { }
        else return null;
        // Values above 0 and below 1000 are scaled by 100, so "FL350" becomes 350 and then 35000.
        if (v is > 0 and < 1000) v *= 100;
        return v is >= 5000 and <= 60000 ? v : null;
    }

    /// <summary>
    /// Returns both limits as null when the JSON is malformed. A failed parse is swallowed rather
    /// than propagated.
    /// </summary>
    public static (double? Optimum, double? Maximum) ParseAltitudeLimits(string json)
    {
        (double? Optimum, double? Maximum) limits = (null, null);
        try
        {
            using var document = JsonDocument.Parse(json);
            CollectAltitudeLimits(document.RootElement, ref limits);
        }
        catch (JsonException)
        {
        }
        return limits;
    }

    /// <summary>
    /// Walks objects and arrays depth first in document order. The first parsable value wins for
    /// each limit, because later matches cannot overwrite a value already set.
    /// </summary>
    private static void CollectAltitudeLimits(JsonElement element, ref (double? Optimum, double? Maximum) limits)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var p in element.EnumerateObject())
            {
                // Key matching is case-insensitive and uses substring containment. A matching key
                // whose value does not parse falls through to the else branch and is searched
                // recursively.
                var k = p.Name.ToLowerInvariant();
                if (k.Contains(StringTable.aIv()) && ParseNumericValue(p.Value) is { } o) limits.Optimum ??= o;
                else if (k.Contains(StringTable.aIW()) && ParseNumericValue(p.Value) is { } mx) limits.Maximum ??= mx;
                else CollectAltitudeLimits(p.Value, ref limits);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
            foreach (var e in element.EnumerateArray()) CollectAltitudeLimits(e, ref limits);
    }

    /// <summary>
    /// Expresses feet in hundreds behind the LoadString75() prefix, so 35040 becomes 350.
    /// </summary>
    internal static string FormatHundreds(double feet) => StringTable.LoadString75() + Math.Round(feet / 100).ToString(StringTable.LoadString76());

    /// <summary>
    /// Gives the offset from the state's UTC time to the simulator time of day as a value from 0 up
    /// to one day. It is zero without a state or when fi() is invalid.
    /// </summary>
    public static TimeSpan ClockDriftFor(AircraftState state)
    {
        if (state is null || !state.HasValidValue(StringTable.fi())) return TimeSpan.Zero;
        // Adding 86400 and taking the modulus again folds a negative difference into range: a
        // simulator time of 01:00 against a UTC time of 23:00 gives -79200, which becomes 7200
        // seconds, or two hours.
        var d = ((FlightPauseMonitor.GetSimTimeOfDay(state) - state.TimeUtc).TotalSeconds % 86400 + 86400) % 86400;
        // Offsets within one second of zero on either side count as zero.
        return TimeSpan.FromSeconds(d < 1 || d > 86399 ? 0 : d);
    }

    public static string FormatTimeAt(TimeSpan time, AircraftState state) => FormatTimeOfDay(time + ClockDriftFor(state));

    private static string FormatTimeOfDay(TimeSpan time)
    {
        // Whole minutes wrap at FlightBriefing.MinutesPerDay so times past midnight roll over, and
        // the seconds are dropped.
        time = TimeSpan.FromMinutes(Math.Floor(time.TotalMinutes) % FlightBriefing.MinutesPerDay);
        return time.Hours.ToString(StringTable.LoadString90()) + StringTable.IS() + time.Minutes.ToString(StringTable.LoadString90());
    }

    /// <summary>
    /// Yields one row per fix that has a cumulative time and an altitude, timed from the start
    /// offset. The list is empty when there is no plan or no start time.
    /// </summary>
    private static List<object[]> FixRows(FlightPlan plan, TimeSpan? airborne) => plan is not null && airborne is { } start
        ? plan.Fixes.Where(f => f.TimeTotalS is not null && !double.IsNaN(f.AltitudeFt))
            .Select(f => new object[] { FormatElapsed(start + TimeSpan.FromSeconds(f.TimeTotalS.Value)), Math.Round(f.AltitudeFt) }).ToList()
        : new List<object[]>();

    /// <summary>
    /// Sums leg distances over the positioned fixes up to the first fix whose Ident is aIT(). It
    /// returns NaN when no such fix exists. Fixes without coordinates are skipped without breaking
    /// the running sum.
    /// </summary>
    public static double RouteDistanceNm(FlightPlan plan)
    {
        var t = 0d;
        PlanFix u = null;
        foreach (var w in plan.Fixes.Where(f => !double.IsNaN(f.Lat) && !double.IsNaN(f.Lon)))
        {
            if (u is not null) t += NavMath.DistanceNm(u.Lat, u.Lon, w.Lat, w.Lon);
            u = w;
            if (w.Ident == StringTable.aIT()) return t;
        }
        return double.NaN;
    }

    public static double VerticalSpeedFpm(AircraftState state) =>
        state is null || !state.HasValidValue(StringTable.LoadString4()) ? 0 : Math.Round(state.VerticalSpeed);

    /// <summary>
    /// Builds the planned terrain and altitude profile along the route together with the flown
    /// track, the current position and a marker for TodDistanceNm, all keyed by distance along the
    /// route.
    /// </summary>
    public static Dictionary<string, object> BuildProfileChart(AircraftState state, FlightPlan plan, BriefingState board, bool notDiverting = true)
    {
        // There is no chart while diverting (notDiverting false), without a plan, or with fewer
        // than two positioned route fixes.
        if (plan is null || !notDiverting) return null;
        // Only route fixes with coordinates count. dist accumulates leg lengths, and an altitude
        // point is recorded wherever a fix has one.
        var xs = plan.RouteFixes.Where(f => !double.IsNaN(f.Lat) && !double.IsNaN(f.Lon)).ToList();
        if (xs.Count < 2) return null;
        var elev = new List<object[]>();
        var dist = 0d;
        var pks = double.NaN;
        for (var i = 0; i < xs.Count; i++)
        {
            if (i > 0) dist += NavMath.DistanceNm(xs[i - 1].Lat, xs[i - 1].Lon, xs[i].Lat, xs[i].Lon);
            if (!double.IsNaN(xs[i].AltitudeFt)) elev.Add(new object[] { Math.Round(dist, 1), Math.Round(xs[i].AltitudeFt) });
            // pks keeps the distance of the last aIT() fix seen. It serves as the marker fallback
            // when no live distance is available.
            if (xs[i].Ident == StringTable.aIT()) pks = dist;
        }
        var end = dist;
        // A chart needs a positive route length and at least two altitude points.
        if (end <= 0 || elev.Count < 2) return null;
        // An origin point at distance 0 is prepended when the first point lies more than 0.5 out
        // or sits more than 1500 above the origin elevation, which defaults to 0. A first point at
        // 3.2 or at 5000 with the origin at 300 triggers it.
        if ((double)elev[0][0] > 0.5 || (double)elev[0][1] > plan.OriginElevationFt.GetValueOrDefault() + 1500)
            elev.Insert(0, new object[] { 0d, Math.Round(plan.OriginElevationFt.GetValueOrDefault()) });
        // If the last point ends more than 0.5 short of the route end, a destination point is
        // appended. Otherwise the last point is moved to the end and given the destination
        // elevation, keeping its own altitude when that elevation is unknown.
        if (end - (double)elev[^1][0] > 0.5)
            elev.Add(new object[] { Math.Round(end, 1), Math.Round(plan.DestinationElevationFt.GetValueOrDefault()) });
        else
            elev[^1] = new object[] { Math.Round(end, 1), Math.Round(plan.DestinationElevationFt ?? (double)elev[^1][1]) };

        var pts = board.Profile.Where(p => !double.IsNaN(p.Item3)).ToList();
        // The flown profile is thinned to roughly 240 points plus the last one: 1000 points give a
        // step of 4, which keeps 250 points plus index 999.
        var step = Math.Max(1, pts.Count / 240);
        var actual = pts.Where((_, k) => k % step == 0 || k == pts.Count - 1)
            .Select(p => new object[] { Math.Round(p.Item3, 1), Math.Round(p.Item2) }).ToList();

        object init = null;
        var yd = double.NaN;
        // The current position is the leg progress distance, with altitude 0 when the altitude is
        // NaN. Without a state or valid position values, init stays null and yd stays NaN.
        if (state is not null && state.HasValidValue(StringTable.oH()) && state.HasValidValue(StringTable.oh()) &&
            NavMath.GetLegProgress(state[StringTable.oH()], state[StringTable.oh()], plan.RouteFixes) is { } yn)
        {
            yd = yn.Item1;
            init = new object[] { Math.Round(yd, 1), Math.Round(double.IsNaN(state.Altitude) ? 0 : state.Altitude) };
        }

        // The marker is the live position plus TodDistanceNm when both are known, otherwise the
        // plan's aIT() distance. The marker is dropped when it is NaN or past the route end.
        var todX = state is not null && state.HasValidValue(StringTable.LoadString28()) && state.TodDistanceNm > 0 && !double.IsNaN(yd)
            ? yd + state.TodDistanceNm : pks;
        return new Dictionary<string, object>
        {
            [StringTable.aIt()] = Math.Round(end, 1),
            [StringTable.aIU()] = elev,
            [StringTable.aIu()] = actual,
            [StringTable.HR()] = init,
            [StringTable.aIV()] = double.IsNaN(todX) || todX > end ? null : (object)Math.Round(todX, 1),
            [StringTable.aIv()] = board.OptAltFt,
            [StringTable.aIW()] = board.MaxAltFt,
            [StringTable.nE()] = plan.Origin ?? StringTable.LoadString124(),
            [StringTable.QR()] = plan.Destination ?? StringTable.LoadString124(),
            [StringTable.LoadString4()] = VerticalSpeedFpm(state),
        };
    }

    /// <summary>
    /// Builds the remaining-distance, time, marker and leg-fraction values for the route bar. Every
    /// text value starts as agQ() and changes only when its inputs are present.
    /// </summary>
    private static Dictionary<string, object> BuildRouteProgress(AircraftState state, FlightPlan plan, bool notDiverting = true)
    {
        var todX = state is not null && state.HasValidValue(StringTable.LoadString28()) && state.TodDistanceNm > 0 ? state.TodDistanceNm : double.NaN;
        var pk = false;
        var legs = new List<object[]>();
        var pkFrac = 0d;
        // 0.86 is the marker fraction used unless the plan gives the aIT() fix a time.
        var asym = 0.86;
        string tripClock = StringTable.agQ(), oiTrip = StringTable.agQ(), etaEnd = StringTable.agQ();
        // Live progress needs a route, a state with valid position values, no divert, and a
        // positive route total from GetLegProgress.
        if (notDiverting && plan is not null && state is not null && state.HasValidValue(StringTable.oH()) && state.HasValidValue(StringTable.oh()) &&
            NavMath.GetLegProgress(state[StringTable.oH()], state[StringTable.oh()], plan.RouteFixes) is { } n && n.Item2 > 0)
        {
            // With Item1 at 120 and Item2 at 480, the fraction is 0.25 and the remainder is 360.
            // At a ground speed of 450 that takes 0.8 hours, which shows as 0 hours and 48
            // minutes.
            var rem = Math.Max(0, n.Item2 - n.Item1);
            pkFrac = Math.Round(Math.Clamp(n.Item1 / n.Item2, 0d, 1d), 3);
            tripClock = ((int)rem).ToString(StringTable.LoadString93(), CultureInfo.InvariantCulture);
            if (state.GroundSpeed > 50)
            {
                var tt = TimeSpan.FromHours(rem / state.GroundSpeed);
                oiTrip = $"{(int)tt.TotalHours}{StringTable.IS()}{tt.Minutes.ToString(StringTable.LoadString90())}";
            }
            // Without a valid TodDistanceNm, the distance comes from the plan's distance to the
            // aIT() fix minus progress. pk records that it was derived this way, and it is used
            // only while still ahead.
            if (double.IsNaN(todX))
            {
                var planTod = RouteDistanceNm(plan);
                if (!double.IsNaN(planTod) && planTod - n.Item1 > 0)
                {
                    todX = planTod - n.Item1;
                    pk = true;
                }
            }
        }
        // The marker time is the simulator time of day plus distance over ground speed, with the
        // LoadString124() entry replacing the IS() separator.
        if (!double.IsNaN(todX) && state is not null && state.GroundSpeed > 50)
            etaEnd = FormatTimeOfDay(FlightPauseMonitor.GetSimTimeOfDay(state) + TimeSpan.FromHours(todX / state.GroundSpeed)).Replace(StringTable.IS(), StringTable.LoadString124());
        else if (pk && state is not null)
        {
            // When the distance came from the plan and the ground speed is too low, the aIT()
            // fix's cumulative planned time is added to the simulator time of day instead.
            var stop = plan?.Fixes.FirstOrDefault(f => f.Ident == StringTable.aIT())?.TimeTotalS;
            if (stop is { } sp) etaEnd = FormatTimeOfDay(FlightPauseMonitor.GetSimTimeOfDay(state) + TimeSpan.FromSeconds(sp)).Replace(StringTable.IS(), StringTable.LoadString124());
        }
        // Leg fractions run from the origin at 0 to the destination at 1. Each plan step with a
        // fix index and a timed fix sits at its time divided by the en-route time, so a step at
        // 1800 seconds of 7200 sits at 0.25.
        if (plan?.Fixes is { Count: > 0 } pf && plan.EnrouteTimeS is { } r && r > 0)
        {
            legs.Add(new object[] { plan.Origin ?? StringTable.LoadString124(), 0d });
            foreach (var q in plan.Steps.Where(q => q.FixIndex >= 0))
                if (pf[q.FixIndex].TimeTotalS is { } ts)
                    legs.Add(new object[] { q.Fix, Math.Round(ts / r, 3) });
            if (pf.FirstOrDefault(f => f.Ident == StringTable.aIT())?.TimeTotalS is { } pts)
                asym = Math.Round(pts / r, 3);
            legs.Add(new object[] { plan.Destination ?? StringTable.LoadString124(), 1d });
        }
        return new Dictionary<string, object>
        {
            [StringTable.aIw()] = tripClock,
            [StringTable.aIX()] = oiTrip,
            [StringTable.aIx()] = !double.IsNaN(todX) ? ((int)todX).ToString(CultureInfo.InvariantCulture) : StringTable.agQ(),
            [StringTable.aIY()] = etaEnd,
            [StringTable.GetString3585()] = pkFrac,
            [StringTable.GetString3586()] = legs,
            [StringTable.aIV()] = asym,
        };
    }

    /// <summary>
    /// Every field tolerates a null plan and shows agQ(), except the wind component, which shows
    /// LoadString124(). Wind text needs both a direction and a speed.
    /// </summary>
    private static Dictionary<string, object> BuildPlanSummary(FlightPlan plan) => new()
    {
        [StringTable.GetString3587()] = plan?.PlanText is not null,
        [StringTable.GetString3588()] = plan?.RouteDistanceNm is { } o ? o.ToString(StringTable.LoadString93()) + StringTable.aaX() : StringTable.agQ(),
        [StringTable.GetString3589()] = plan?.EnrouteText ?? StringTable.agQ(),
        [StringTable.GetString3590()] = plan?.Alternate ?? StringTable.agQ(),
        [StringTable.GetString3591()] = plan?.InitialLevelText ?? StringTable.agQ(),
        [StringTable.ahg()] = plan?.CruiseProfile ?? StringTable.agQ(),
        [StringTable.GetString3592()] = plan?.AvgWindDirection is { } t && plan.AvgWindSpeedKt is { } u
            ? t.ToString(StringTable.LoadString76()) + StringTable.LoadString238() + u : StringTable.agQ(),
        [StringTable.GetString3593()] = plan?.WindComponentText ?? StringTable.LoadString124(),
        [StringTable.GetString3594()] = FuelText(plan?.BlockFuelLb),
        [StringTable.GetString3595()] = FuelText(plan?.TripBurnLb),
        [StringTable.xI()] = FuelText(plan?.ReserveLb),
        [StringTable.GetString3596()] = FuelText(plan?.TakeoffFuelLb),
        [StringTable.GetString3597()] = FuelText(plan?.MinTakeoffFuelLb),
        [StringTable.GetString3598()] = FuelText(plan?.LandingFuelLb),
        [StringTable.GetString3599()] = FuelText(plan?.ZeroFuelWeightLb),
        [StringTable.GetString3600()] = FuelText(plan?.TakeoffWeightLb),
        [StringTable.GetString3601()] = FuelText(plan?.LandingWeightLb),
    };

    /// <summary>
    /// Fuel and weight figures use the LoadString93() format with invariant culture, or agQ() when
    /// missing.
    /// </summary>
    private static string FuelText(double? fuel) => fuel is { } v ? v.ToString(StringTable.LoadString93(), CultureInfo.InvariantCulture) : StringTable.agQ();

    /// <summary>
    /// Describes the step-climb state: a stage text, a source explanation, a target level with
    /// detail, and the plan's step rows. A stop reason overrides everything, both in the stage text
    /// and in the detail.
    /// </summary>
    private static Dictionary<string, object> BuildStepStatus(CopilotSession session, FlightPlan plan, AircraftState state = null)
    {
        var st = session.Steps;
        var who = st.StoppedWhy is { } why ? StringTable.GetString3602() + why
            : st.Stage switch
        {
            StepStage.Ahead => StringTable.GetString3603(),
            StepStage.Requested => StringTable.GetString3604(),
            StepStage.Cleared => StringTable.abt(),
            StepStage.Refused => StringTable.GetString3605(),
            StepStage.Held => StringTable.GetString3606(),
            StepStage.GaveUp => StringTable.GetString3607(),
            StepStage.Climbing => StringTable.GetString3608(),
            _ => StringTable.LoadString124()
        };
        // The source text is chosen by the first matching case: not optimum, no cruise level, no
        // optimum known, no next level, a maximum below a next level that the optimum already
        // reaches, not near descent, or else the no-climb distance.
        var optimum = st.Source == StepSource.Optimum;
        string source;
        if (!optimum) source = StringTable.GetString3617();
        else if (st.CruiseLevel <= 0) source = StringTable.GetString3616();
        else if (st.OptimumFt is not { } o) source = StringTable.GetString3615();
        else if (st.OptNextLevel is not { } q) source = StringTable.GetString3609() + FormatHundreds(o) + StringTable.GetString3614();
        else if (st.MaximumFt is { } mx && mx < q && o >= q) source = FormatHundreds(q) + StringTable.GetString3613() + FormatHundreds(mx);
        else if (!st.OptNearDescent) source = $"{StringTable.GetString3609()}{FormatHundreds(o)}{StringTable.aAN()}{FormatHundreds(q)}{StringTable.GetString3610()}";
        else source = $"{StringTable.GetString3611()}{st.NoClimbWithinTodNm.ToString(StringTable.LoadString50())}{StringTable.GetString3612()}";
        // nearCruise means an Ahead step whose level is at most 200 above cruise: with cruise at
        // 35000, a level of 35200 counts and 35300 does not.
        var nearCruise = st.Stage == StepStage.Ahead && st.Level is { } l && st.CruiseLevel > 0 && l <= st.CruiseLevel + 200;
        // Each plan step becomes a row of fix, level in hundreds, agQ() and its note, with
        // LoadString243() when there is no note.
        var hw = (plan?.Steps ?? Array.Empty<PlanStep>()).Select(q => new object[] { q.Fix, StringTable.LoadString75() + q.FlightLevel.ToString(StringTable.LoadString76()), StringTable.agQ(), q.Note ?? StringTable.LoadString243() }).ToList<object>();
        string detail;
        // The detail follows the same priority idea: stop reason, then the source when near cruise
        // or without a level, then a ceiling message when the target is above the maximum, then
        // the stage text, and finally the no-climb distance near descent.
        if (st.StoppedWhy is not null) detail = who;
        else if (nearCruise || st.Level is null) detail = source;
        else if (st.Stage == StepStage.Ahead && st.Level is { } l2 && st.MaximumFt is { } ceil2 && l2 > ceil2)
            detail = $"{StringTable.GetString3623()}{Math.Floor(ceil2 / 100).ToString(StringTable.LoadString76())}{StringTable.GetString3624()}";
        else if (!st.NearDescent) detail = who;
        else detail = $"{StringTable.GetString3611()}{st.NoClimbWithinTodNm.ToString(StringTable.LoadString50())}{StringTable.GetString3612()}";
        // The step feature counts as active when its mode is not Off and nothing has stopped it.
        // The target level hides as vY() when near cruise or when there is no level.
        return new Dictionary<string, object>
        {
            [StringTable.LoadString260()] = st.Mode != StepMode.Off && st.StoppedWhy is null,
            [StringTable.aIe()] = st.StoppedWhy ?? StringTable.LoadString124(),
            [StringTable.GetString3618()] = optimum ? StringTable.GetString3620() : StringTable.GetString3619(),
            [StringTable.GetString3621()] = st.Source.ToString(),
            [StringTable.GetString3622()] = state is not null && st.IsStepOverdue(state),
            [StringTable.agX()] = new Dictionary<string, object> {
                [StringTable.vT()] = !nearCruise && st.Level is { } lv ? StringTable.LoadString75() + (lv / 100).ToString(StringTable.LoadString76()) : StringTable.vY(),
                [StringTable.HR()] = StringTable.LoadString124(),
                [StringTable.Xp()] = detail,
            },
            [StringTable.GetString3625()] = st.NoClimbWithinTodNm,
            [StringTable.GetString3626()] = hw,
        };
    }

    /// <summary>
    /// Builds one weather row from a parsed METAR. Each missing decoded field shows agQ(). Remarks
    /// are split into trimmed lines, and a missing ATIS pair becomes LoadString124() and agQ().
    /// </summary>
    private static Dictionary<string, object> BuildWeather(string role, string icao, string metar, string remarks, (string, string)? atis, bool overridden = false)
    {
        var fix = MetarReader.ParseReport(metar);
        return new Dictionary<string, object>
        {
            [StringTable.vb()] = icao,
            [StringTable.ahQ()] = role,
            [StringTable.aIb()] = fix.CategoryText ?? StringTable.LoadString124(),
            [StringTable.GetString3627()] = overridden,
            [StringTable.GetString3628()] = new object[]
            {
                new[] { StringTable.GetString3629(), fix.WindText ?? StringTable.agQ() },
                new[] { StringTable.GetString3630(), fix.VisibilityText ?? StringTable.agQ() },
                new[] { StringTable.GetString3631(), fix.CeilingText ?? StringTable.agQ() },
                new[] { StringTable.aGj(), fix.QnhText ?? StringTable.agQ() },
                new[] { StringTable.GetString3632(), fix.TemperatureText ?? StringTable.agQ() },
            },
            [StringTable.GetString3633()] = metar is not [] ? metar : StringTable.GetString3634(),
            [StringTable.GetString3635()] = remarks is not (null or []) ? remarks.Split('\n').Select(l => l.Trim()).ToArray() : Array.Empty<string>(),
            [StringTable.agb()] = atis is { } ta ? new[] { ta.Item1, ta.Item2 } : new[] { StringTable.LoadString124(), StringTable.agQ() },
        };
    }

    /// <summary>
    /// Each event time is shifted by drift and shown as hours and minutes of day.
    /// </summary>
    private static List<object[]> BuildEventRows(CopilotSession session, TimeSpan drift) =>
        CollectEventLog(session).Select(x => new object[] { FormatTimeOfDay(x.Item1 + drift), x.Item2, x.Item3, x.Item4 }).ToList();

    /// <summary>
    /// Merges earlier log entries, checklist events of four kinds, step events, journal entries and
    /// recent speech into one list, newest first and capped at 80. Ties keep insertion order
    /// because OrderByDescending is stable.
    /// </summary>
    public static List<(TimeSpan, string, string, string)> CollectEventLog(CopilotSession session)
    {
        var raw = new List<(TimeSpan, string, string, string)>(session.EarlierLog);
        // Checklist events of the LoadString80() kind are labelled with the labels PhaseLabel
        // gives TakeoffRoll and Approach when their id is LoadString81() or LoadString199(). Other
        // events use the checklist name, or the raw id when no definition matches, followed by the
        // event kind.
        foreach (var e in session.Checklists.Events
            .Where(e => e.What == StringTable.LoadString78() || e.What == StringTable.LoadString74() || e.What == StringTable.LoadString79() || e.What == StringTable.LoadString80()))
            raw.Add((e.TimeUtc, StringTable.EK(), e.What == StringTable.LoadString80()
                ? (e.ChecklistId == StringTable.LoadString81() ? StringTable.LoadString83() : e.ChecklistId == StringTable.LoadString199() ? StringTable.LoadString82() : e.ChecklistId) + StringTable.GetString3636()
                : (ChecklistRules.AllChecklistsWithExtras.FirstOrDefault(c => c.Id == e.ChecklistId)?.Name ?? e.ChecklistId) + StringTable.LoadString77() + e.What, e.Detail));
        foreach (var e in session.Steps.Events)
        {
            // A step event is filed under LoadString375() when its text contains that entry or
            // equals one of four others. Every other step event is filed under on().
            var mi = e.What.Contains(StringTable.LoadString375()) || e.What == StringTable.LoadString69() || e.What == StringTable.LoadString73() ||
                     e.What == StringTable.aaw() || e.What == StringTable.LoadString74();
            // The event text is the level in hundreds, so 37000 shows as 370, followed by the
            // event text.
            raw.Add((e.TimeUtc, mi ? StringTable.LoadString375() : StringTable.on(),
                StringTable.LoadString75() + (e.LevelFt / 100).ToString(StringTable.LoadString76()) + StringTable.LoadString77() + e.What, e.Detail));
        }
        foreach (var j in session.Journal)
            raw.Add((j.TimeUtc, j.Kind, j.Text, j.Detail));
        // Only the 60 most recent non-silent speech lines whose Id does not start with iv() are
        // added, each prefixed with its speaker's name.
        foreach (var p in session.Log.Lines.Where(l => !l.Silent && !l.Id.StartsWith(StringTable.iv(), StringComparison.Ordinal)).TakeLast(60))
            raw.Add((p.TimeUtc, StringTable.GetString3637(), SpeakerNames.Name(p.Speaker) + StringTable.LoadString98() + p.Text, StringTable.LoadString124()));
        return raw.OrderByDescending(x => x.Item1).Take(80).ToList();
    }
}
