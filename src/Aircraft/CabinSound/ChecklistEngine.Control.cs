/*
 * Rewinds, clears, starts, skips and restores checklists in the ordered AllChecklists list,
 * keeping Outcome, Context.Completed, nextIndex and the open-item list consistent. The clear
 * operations reset active, OpenHold and eventMark, ask the runner to drop latched flows and log a
 * Reminder. The file also holds the per-tick helpers Update relies on: speaking an item, finishing
 * a run, deferring its remaining items, arming the descent item, and ServiceOpenItems, which acts
 * on at most one open item per call and sets OpenHold while one waits for the pilot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Text;
using ZalmeVex.Core;

namespace Aircraft.CabinSound;

public sealed partial class ChecklistEngine
{
    public const string NotYetDoneMessage = "Captain, I don't think we've done that yet.";

    /// <summary>
    /// Due only when nothing is active, the checklist lies at or after nextIndex, it has no outcome
    /// yet, and its rules are enabled and due now.
    /// </summary>
    public bool IsDueToStart(string id, AircraftState state, FlightPhase phase)
    {
        var index = Array.FindIndex(ChecklistRules.AllChecklists, c => c.Id == id);
        return active == null && index >= nextIndex && !Outcome.ContainsKey(id)
            && ChecklistRules.AllChecklists[index].Enabled(Context) && ChecklistRules.AllChecklists[index].Due(state, phase, Context);
    }

    /// <summary>
    /// Rewinds to this checklist: it and every later checklist lose their outcome and completion
    /// time, and earlier ones still without an outcome become Skipped. Unknown ids do nothing.
    /// </summary>
    public void ResetFromItem(string id, AircraftState state, string detail)
    {
        int start = Array.FindIndex(ChecklistRules.AllChecklists, c => c.Id == id);
        if (start < 0) return;
        active = null;
        // Keeps only unresolved items from earlier main checklists; resolved ones, extras and
        // those at or after the start are dropped.
        openItems.RemoveAll(item =>
        {
            if (item.Resolved) return true;
            int index = Array.IndexOf(ChecklistRules.AllChecklists, item.Checklist);
            return index < 0 || index >= start;
        });
        OpenHold = null;
        eventMark = Events.Count;
        for (int i = 0; i < ChecklistRules.AllChecklists.Length; i++)
        {
            var c = ChecklistRules.AllChecklists[i];
            if (i >= start) { Outcome.Remove(c.Id); Context.Completed.Remove(c.Id); }
            else if (!Outcome.ContainsKey(c.Id)) Outcome[c.Id] = ChecklistStage.Skipped;
        }
        nextIndex = start;
        runner.ResetLatchedFlows();
        Events.Add(new Reminder(state.TimeUtc, id, StringTable.LoadString852(), detail));
    }

    /// <summary>
    /// Only Complete, Skipped and LeftOpen are restored, and Complete ones get the current time as
    /// completion time. Setting initialized stops Update's first-tick airborne rewind from
    /// overriding the restore.
    /// </summary>
    public void RestoreOutcomes(IReadOnlyDictionary<string, ChecklistStage> outcomes, AircraftState state)
    {
        active = null; openItems.Clear(); OpenHold = null; eventMark = Events.Count;
        initialized = true;
        Outcome.Clear();
        Context.Completed.Clear();
        int resume = 0;
        for (int i = 0; i < ChecklistRules.AllChecklists.Length; i++)
        {
            var id = ChecklistRules.AllChecklists[i].Id;
            if (!outcomes.TryGetValue(id, out var stage) || stage is not (ChecklistStage.Complete or ChecklistStage.Skipped or ChecklistStage.LeftOpen)) continue;
            Outcome[id] = stage;
            if (stage == ChecklistStage.Complete) Context.Completed[id] = state.TimeUtc;
            // resume lands after the last restored checklist, not at the first gap. With indices
            // 0, 1 and 4 restored, nextIndex becomes 5, so AdvanceChecklists never searches 2 and
            // 3.
            resume = i + 1;
        }
        nextIndex = resume;
        Events.Add(new Reminder(state.TimeUtc, resume < ChecklistRules.AllChecklists.Length ? ChecklistRules.AllChecklists[resume].Id : StringTable.LoadString124(), StringTable.LoadString852(), StringTable.LoadString853()));
    }

    /// <summary>
    /// Clears the inclusive span and lowers nextIndex to its start. An unknown id or a reversed
    /// span does nothing. All open items are discarded, while checklists after the span keep their
    /// outcomes.
    /// </summary>
    public void ClearRange(string firstId, string lastId, AircraftState state, string detail)
    {
        int first = Array.FindIndex(ChecklistRules.AllChecklists, c => c.Id == firstId), last = Array.FindIndex(ChecklistRules.AllChecklists, c => c.Id == lastId);
        if (first < 0 || last < first) return;
        active = null; openItems.Clear(); OpenHold = null; eventMark = Events.Count;
        for (int i = first; i <= last; i++) { Outcome.Remove(ChecklistRules.AllChecklists[i].Id); Context.Completed.Remove(ChecklistRules.AllChecklists[i].Id); }
        nextIndex = Math.Min(nextIndex, first); runner.ResetLatchedFlows(); Events.Add(new Reminder(state.TimeUtc, firstId, StringTable.LoadString852(), detail));
    }

    /// <summary>
    /// Clears from the checklist whose id Brief treats as the takeoff briefing and arms the
    /// runway-exit watch in Update. Without the heading reading, runwayHeading stays NaN and only
    /// liftoff or the off-runway timer ends the watch.
    /// </summary>
    public void BeginTakeoffChecklist(AircraftState state)
    {
        ClearFromChecklist(StringTable.LoadString81(), state, StringTable.LoadString854());
        Context.MustLeaveRunway = true;
        runwayHeading = state.Has(StringTable.LoadString855()) ? state[StringTable.LoadString855()] : double.NaN;
    }

    /// <summary>
    /// Extras are found too. An extra has no place in AllChecklists, so Open gets -1 and leaves
    /// nextIndex and open items alone. First throws for an unknown id. Passing confirmed skips the
    /// offer wait.
    /// </summary>
    public void StartChecklist(string id, AircraftState state, bool confirmed = false)
    {
        var checklist = ChecklistRules.AllChecklistsWithExtras.First(c => c.Id == id);
        int index = Array.IndexOf(ChecklistRules.AllChecklists, checklist);
        Open(checklist, index, state);
        if (confirmed)
        {
            var run = active;
            if (run != null) run.Confirmed = true;
        }
    }

    /// <summary>
    /// Reset leaves Context.Briefed alone, so it is cleared here to have briefings given again.
    /// </summary>
    public void SkipApproachItems(AircraftState state)
    {
        Reset();
        Context.Briefed.Clear();
        foreach (var checklist in new[] { ChecklistRules.PreStartChecklist, ChecklistRules.ApuChecklist })
            Outcome[checklist.Id] = ChecklistStage.Skipped;
        nextIndex = Array.IndexOf(ChecklistRules.AllChecklists, ChecklistRules.TaxiOutChecklist);
        Events.Add(new Reminder(state.TimeUtc, StringTable.LoadString856(), StringTable.LoadString856(), StringTable.LoadString857()));
    }

    /// <summary>
    /// Lets the checklist matched to the Landing phase run again: it loses its outcome, nextIndex
    /// is pulled back to at most the parked checklist, and an active run of it is dropped. The
    /// follow-up checklist then starts directly unless startNext is false, something else is
    /// active, or it already has an outcome.
    /// </summary>
    public void CompleteLanding(AircraftState state, bool startNext = true)
    {
        Outcome.Remove(StringTable.LoadString858());
        Context.Completed.Remove(StringTable.LoadString858());
        nextIndex = Math.Min(nextIndex, Array.IndexOf(ChecklistRules.AllChecklists, ChecklistRules.ParkedChecklist));
        var run = active;
        if (run != null && run.Checklist.Id == StringTable.LoadString858()) active = null;
        if (active == null && startNext && !Outcome.ContainsKey(StringTable.LoadString859())) StartChecklist(StringTable.LoadString859(), state, false);
        Events.Add(new Reminder(state.TimeUtc, StringTable.LoadString859(), StringTable.LoadString860(), StringTable.LoadString861()));
    }

    /// <summary>
    /// Matches stall CAS messages by case-insensitive substring. A shown message counts only while
    /// the pusher test is done or running. When the last active message clears after the pusher is
    /// done and the protect message was seen, the stall test is recorded done.
    /// </summary>
    public void ObserveCasMessage(string message, bool shown)
    {
        Context.BusCasSeen = true;
        foreach (var cas in stallCasMessages)
        {
            if (message.IndexOf(cas, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (shown)
                {
                    if (Context.StallPusherDone || Context.EmsTestsRunning.Contains(StringTable.LoadString862()))
                    {
                        Context.StallCasSeen = true;
                        if (cas == StringTable.LoadString863()) Context.StallProtectCasSeen = true;
                        Context.StallCasActive.Add(cas);
                    }
                }
                else if (Context.StallCasActive.Remove(cas) && Context.StallPusherDone && Context.StallProtectCasSeen && Context.StallCasActive.Count == 0)
                {
                    Context.EmsTestsDone.Add(StringTable.LoadString862());
                }
            }
        }
    }

    /// <summary>
    /// The stall test completes here only when no CAS traffic was ever seen, or when the protect
    /// message was seen and none is still showing. Otherwise ObserveCasMessage completes it once
    /// the messages clear.
    /// </summary>
    private void MarkEmsTestDone(string test)
    {
        if (test != StringTable.LoadString862())
        {
            Context.EmsTestsDone.Add(test);
            return;
        }
        Context.StallPusherDone = true;
        if (!Context.BusCasSeen || Context.StallProtectCasSeen && Context.StallCasActive.Count == 0)
            Context.EmsTestsDone.Add(StringTable.LoadString862());
    }

    /// <summary>
    /// Leaves Context.Briefed, Context.OnRunwaySince and initialized untouched.
    /// </summary>
    public void Reset()
    {
        active = null; nextIndex = 0; openItems.Clear(); Context.Completed.Clear(); Outcome.Clear(); runner.ResetLatchedFlows(); briefingStartedAt = null; OpenHold = null; eventMark = Events.Count;
        Context.EnginesHaveRun = false; Context.MustLeaveRunway = false; Context.BusCasSeen = false;
        Context.FireTestDone = false; Context.FireTestRunning = false; Context.EmsTestsDone.Clear(); Context.EmsTestsRunning.Clear(); Context.EmsTestQuietSince.Clear();
        Context.StallPusherDone = false; Context.StallCasSeen = false; Context.StallProtectCasSeen = false; Context.StallCasActive.Clear();
        Context.CvrTested = false; Context.CvrTestPressed = false;
        CompletionOwed.Clear(); lastTestSelector = 0; selectorUntouched = true; pendingChallenge = null; readNowRequested = false; Context.BrakesChecked = false; Context.ReversersChecked = false;
        Context.ApuBleedOffSince = null; SaidAt.Clear();
    }

    /// <summary>
    /// Clears this checklist to the end of the main list, plus the post-flight and security
    /// checklists. Earlier outcomes are kept.
    /// </summary>
    public void ClearFromChecklist(string id, AircraftState state, string detail)
    {
        int start = Array.FindIndex(ChecklistRules.AllChecklists, c => c.Id == id);
        if (start < 0) return;
        active = null; openItems.Clear(); OpenHold = null; eventMark = Events.Count;
        foreach (var checklist in ChecklistRules.AllChecklists.Skip(start).Concat(new[] { ChecklistRules.PostFlightChecklist, ChecklistRules.SecurityChecklist }))
        {
            Outcome.Remove(checklist.Id);
            Context.Completed.Remove(checklist.Id);
        }
        nextIndex = Math.Min(nextIndex, start);
        runner.ResetLatchedFlows();
        Events.Add(new Reminder(state.TimeUtc, id, StringTable.LoadString852(), detail));
    }

    /// <summary>
    /// Runs at the end of every Update path, so confirm and hold requests last a single tick. A
    /// consumed hold stamps lastHoldAt for TrySkipCurrent.
    /// </summary>
    private void ClearRequests(AircraftState state)
    {
        if (holdRequested) lastHoldAt = state.TimeUtc;
        confirmRequested = false;
        holdRequested = false;
    }

    public string LastSkipped { get; private set; }

    /// <summary>
    /// Refused while a hold is requested or within skipWindow of the last one. With a hold at 100
    /// s, a skip at 103 s fails and one at 105 s succeeds.
    /// </summary>
    public bool TrySkipCurrent(AircraftState state)
    {
        var run = active;
        if (run == null) return false;
        if (holdRequested || lastHoldAt is { } heldAt && state.TimeUtc - heldAt < skipWindow) return false;
        Outcome[run.Checklist.Id] = ChecklistStage.Skipped;
        Events.Add(new Reminder(state.TimeUtc, run.Checklist.Id, StringTable.LoadString864(), StringTable.LoadString865()));
        LastSkipped = run.Checklist.Id;
        active = null;
        return true;
    }

    /// <summary>
    /// One-shot: LastSkipped is cleared even when the restore fails. Succeeds only while nothing is
    /// active and the outcome is still Skipped, and restarts the checklist already confirmed.
    /// </summary>
    public bool TryRestoreSkipped(AircraftState state)
    {
        if (LastSkipped is not { } id) return false;
        LastSkipped = null;
        if (active != null || !Outcome.TryGetValue(id, out var stage) || stage != ChecklistStage.Skipped) return false;
        Outcome.Remove(id);
        Events.Add(new Reminder(state.TimeUtc, id, StringTable.LoadString866(), StringTable.LoadString867()));
        StartChecklist(id, state, true);
        return true;
    }

    /// <summary>
    /// Applies once per briefing, after it has run for at least one second. It caps the active
    /// run's HoldUntil and briefingUntil at now plus 0.6 s.
    /// </summary>
    public void ExpireHoldWindow(TimeSpan now)
    {
        if (briefingStartedAt is not { } started || now - started < TimeSpan.FromSeconds(1)) return;
        briefingStartedAt = null;
        var limit = now + TimeSpan.FromSeconds(0.6);
        var run = active;
        if (run != null && run.HoldUntil > limit) run.HoldUntil = limit;
        if (briefingUntil > limit) briefingUntil = limit;
    }

    private void Say(AircraftState state, Speaker speaker, string voice, string text) => Lines.Add(new CalloutMessage(state.TimeUtc, speaker, voice, text));

    public void SetPendingChallenge(string challenge)
    {
        var run = active;
        // Kept only when the active run is paused on an item with exactly this challenge text;
        // otherwise cleared.
        pendingChallenge = run != null && run.HoldNote != null && run.Checklist.Items[run.Cursor].Challenge == challenge ? challenge : null;
    }

    /// <summary>
    /// In challenge-response checklists the first officer says the challenge and the captain the
    /// response. Other types have the first officer say both in one line, or only the response when
    /// the challenge was already spoken. The response is stored for View when this checklist is the
    /// active one.
    /// </summary>
    private void SpeakItem(ChecklistDefinition checklist, int index, AircraftState state, bool challengeSpoken)
    {
        var item = checklist.Items[index];
        string response = item.ResponseFor(state);
        if (active is { } open && open.Checklist == checklist) open.Answers[index] = response;
        if (checklist.Type == ChecklistType.ChallengeResponse)
        {
            if (!challengeSpoken) Say(state, Speaker.FirstOfficer, $"{StringTable.LoadString898()}{checklist.Id}{StringTable.LoadString67()}{index}{StringTable.LoadString913()}", item.Challenge);
            Say(state, Speaker.Captain, $"{StringTable.LoadString898()}{checklist.Id}{StringTable.LoadString67()}{index}{StringTable.LoadString923()}", response);
            return;
        }
        if (challengeSpoken)
        {
            Say(state, Speaker.FirstOfficer, $"{StringTable.LoadString898()}{checklist.Id}{StringTable.LoadString67()}{index}{StringTable.LoadString923()}", response);
            return;
        }
        Say(state, Speaker.FirstOfficer, $"{StringTable.LoadString898()}{checklist.Id}{StringTable.LoadString67()}{index}", item.Challenge + StringTable.LoadString62() + response);
    }

    private void Finish(ActiveChecklist run, AircraftState state, ChecklistStage stage, string detail = "")
    {
        Outcome[run.Checklist.Id] = stage;
        if (stage == ChecklistStage.Complete) Context.Completed[run.Checklist.Id] = state.TimeUtc;
        Events.Add(new Reminder(state.TimeUtc, run.Checklist.Id, stage == ChecklistStage.Complete ? StringTable.LoadString78() : StringTable.LoadString79(), detail));
        // Leaving a run open mid-read defers its unread conditional items from the cursor on.
        if (stage == ChecklistStage.LeftOpen && run.Stage == ChecklistStage.Reading) OpenRemainingItems(run, run.Cursor, state);
        active = null;
    }

    /// <summary>
    /// Only items with a When condition and no briefing are deferred, and an item already open is
    /// not added twice.
    /// </summary>
    private void OpenRemainingItems(ActiveChecklist run, int start, AircraftState state)
    {
        for (int i = Math.Max(start, 0); i < run.Checklist.Items.Length; i++)
        {
            if (run.Checklist.Items[i].When != null && !run.Checklist.Items[i].Brief.HasValue && !openItems.Any(open => open.Checklist == run.Checklist && open.ItemIndex == i))
            {
                run.ItemStates[i] = ItemState.Open;
                openItems.Add(new OpenItem { Checklist = run.Checklist, ItemIndex = i });
                Events.Add(new Reminder(state.TimeUtc, run.Checklist.Id, StringTable.LoadString910(), run.Checklist.Items[i].Challenge));
            }
        }
    }

    /// <summary>
    /// Off the ground in the Airborne or Cruise phase, with the descent checklist neither done nor
    /// active, the item found by its challenge text is added pre-briefed once its When condition
    /// holds. If no item matches, nothing happens.
    /// </summary>
    private void ArmDescentItem(AircraftState state, FlightPhase phase)
    {
        if (phase is not (FlightPhase.Airborne or FlightPhase.Cruise)) return;
        if (state.OnGround || Outcome.ContainsKey(StringTable.LoadString375()) || active?.Checklist == ChecklistRules.DescentChecklist) return;
        int index = Array.FindIndex(ChecklistRules.DescentChecklist.Items, item => item.Challenge == StringTable.LoadString1215());
        if (index < 0 || openItems.Any(open => open.Checklist == ChecklistRules.DescentChecklist && open.ItemIndex == index)) return;
        var due = ChecklistRules.DescentChecklist.Items[index].When;
        if (due != null && due(state, Context))
        {
            openItems.Add(new OpenItem { Checklist = ChecklistRules.DescentChecklist, ItemIndex = index, Briefed = true });
            Events.Add(new Reminder(state.TimeUtc, StringTable.LoadString375(), StringTable.LoadString910(), StringTable.LoadString930()));
        }
    }

    /// <summary>
    /// Nothing is serviced until a spoken briefing's estimated time has passed. Each call acts on
    /// the first eligible item and returns.
    /// </summary>
    private void ServiceOpenItems(AircraftState state)
    {
        if (state.TimeUtc < briefingUntil) return;
        foreach (var open in openItems.Where(item => !item.Resolved))
        {
            var item = open.Checklist.Items[open.ItemIndex];
            // Once the condition has passed, Briefed stays set and the condition is not checked
            // again.
            if (!open.Briefed && item.When is { } condition && !condition(state, Context)) continue;
            open.Briefed = true;
            if (item.Brief is { } brief && !Context.Briefed.Contains(brief.Item1))
            {
                // When the pilot briefs, the item is challenged and held. A hold request from an
                // accepted answer counts as the briefing given and resolves it.
                if (PilotAnswers && BriefCopilotYourself)
                {
                    if (holdRequested)
                    {
                        Context.Briefed.Add(brief.Item1);
                        Events.Add(new Reminder(state.TimeUtc, open.Checklist.Id, StringTable.LoadString915(), item.Challenge));
                        open.Resolved = true;
                        if (CompletionOwed.Contains(open.Checklist.Id) && !openItems.Any(other => !other.Resolved && other.Checklist == open.Checklist && IsPendingPrompt(other.Checklist.Items[other.ItemIndex])))
                        {
                            CompletionOwed.Remove(open.Checklist.Id);
                            Say(state, Speaker.FirstOfficer, StringTable.LoadString904(), StringTable.LoadString905());
                        }
                        OpenHold = null;
                        return;
                    }
                    // The challenge is said once per eventMark window, found by searching Events
                    // for a matching reminder. Clears move eventMark, so the challenge can be said
                    // again afterwards.
                    if (!Events.Skip(eventMark).Any(e => e.What == StringTable.LoadString931() && e.Detail == item.Challenge && e.ChecklistId == open.Checklist.Id))
                    {
                        Say(state, Speaker.FirstOfficer, $"{StringTable.LoadString898()}{open.Checklist.Id}{StringTable.LoadString67()}{open.ItemIndex}{StringTable.LoadString913()}", item.Challenge);
                        open.Armed = true;
                        Events.Add(new Reminder(state.TimeUtc, open.Checklist.Id, StringTable.LoadString931(), item.Challenge));
                    }
                    OpenHold = StringTable.LoadString932();
                    heldItem = open;
                    return;
                }
                OpenHold = null;
                heldItem = null;
                Context.Briefed.Add(brief.Item1);
                // Otherwise the engine speaks the briefing, and briefingUntil blocks servicing for
                // its estimated read time.
                SpeakBriefing(brief.Item1, brief.Item2(state, Context), state);
                briefingUntil = state.TimeUtc + EstimateBriefingTime(briefingLines);
                briefingStartedAt = state.TimeUtc;
                return;
            }
            // Verify returns a hold text while the item isn't satisfied. A hold request overrides
            // that text, with a logged reminder.
            string hold = item.Verify?.Invoke(state, Context);
            if (hold != null && holdRequested)
            {
                Events.Add(new Reminder(state.TimeUtc, open.Checklist.Id, StringTable.LoadString921(), item.Challenge));
                hold = null;
            }
            if (hold != null)
            {
                if (!Events.Skip(eventMark).Any(e => e.What == StringTable.LoadString931() && e.Detail == item.Challenge && e.ChecklistId == open.Checklist.Id))
                {
                    Say(state, Speaker.FirstOfficer, $"{StringTable.LoadString898()}{open.Checklist.Id}{StringTable.LoadString67()}{open.ItemIndex}{StringTable.LoadString913()}", item.Challenge);
                    open.Armed = true;
                    Events.Add(new Reminder(state.TimeUtc, open.Checklist.Id, StringTable.LoadString931(), item.Challenge));
                }
                OpenHold = hold;
                heldItem = open;
                return;
            }
            // Armed tells SpeakItem the challenge was already said while the item was held.
            SpeakItem(open.Checklist, open.ItemIndex, state, open.Armed);
            Events.Add(new Reminder(state.TimeUtc, open.Checklist.Id, StringTable.LoadString933(), item.Challenge));
            open.Resolved = true;
            if (CompletionOwed.Contains(open.Checklist.Id) && !openItems.Any(other => !other.Resolved && other.Checklist == open.Checklist && IsPendingPrompt(other.Checklist.Items[other.ItemIndex])))
            {
                CompletionOwed.Remove(open.Checklist.Id);
                Say(state, Speaker.FirstOfficer, StringTable.LoadString904(), StringTable.LoadString905());
            }
            OpenHold = null;
            return;
        }
        // Reached only when no item acted, so no hold is left standing.
        OpenHold = null;
    }

    /// <summary>
    /// Clearing the hold text also drops heldItem, so HeldOpenItem and held-answer matching stop
    /// together.
    /// </summary>
    public string OpenHold
    {
        get => openHold;
        private set
        {
            openHold = value;
            if (value == null) heldItem = null;
        }
    }
}
