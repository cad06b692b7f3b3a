using System;
using System.Linq;
using App.Text;
using ZalmeVex.Core;

namespace Aircraft.CabinSound;

public sealed partial class ChecklistEngine
{
    /// <summary>
    /// Reads the checklist from its cursor: one item per pace. An item that does not apply is
    /// passed over, a conditional one waits (WaitSay) or is left open, WaitFor holds it with its
    /// text, the first officer's switches are set as a flow and waited for, a failing check
    /// holds the item until it passes or a hold request accepts it, and the pilot's answer is
    /// awaited where the pilot answers. Past the last item the checklist is complete.
    /// </summary>
    private void ReadItems(ActiveChecklist run, AircraftState state)
    {
        var now = state.TimeUtc;
        if (run.Standby || now < run.HoldUntil || now < briefingUntil) return;
        var items = run.Checklist.Items;
        while (run.Cursor < items.Length)
        {
            int index = run.Cursor;
            var item = items[index];
            string key = $"{StringTable.LoadString898()}{run.Checklist.Id}{StringTable.LoadString67()}{index}";
            if (item.Applies != null && !item.Applies(state, Context))
            {
                run.ItemStates[index] = ItemState.Done;
                run.Cursor++;
                continue;
            }
            if (item.When != null && !item.When(state, Context))
            {
                if (item.WaitSay != null)
                {
                    Wait(item.WaitSay);
                    return;
                }
                if (!openItems.Any(open => open.Checklist == run.Checklist && open.ItemIndex == index))
                {
                    run.ItemStates[index] = ItemState.Open;
                    openItems.Add(new OpenItem { Checklist = run.Checklist, ItemIndex = index });
                    Events.Add(new Reminder(now, run.Checklist.Id, StringTable.LoadString910(), item.Challenge));
                }
                run.Cursor++;
                continue;
            }
            if (item.WaitFor?.Invoke(state, Context) is { } waitText)
            {
                Wait(waitText);
                return;
            }
            run.WaitingMessage = null;
            run.ItemStates[index] = run.HoldNote != null ? ItemState.Held : ItemState.Current;
            if (item.Brief is { } brief && !Context.Briefed.Contains(brief.Item1) && !(PilotAnswers && BriefCopilotYourself))
            {
                Context.Briefed.Add(brief.Item1);
                SpeakBriefing(brief.Item1, brief.Item2(state, Context), state);
                briefingUntil = now + EstimateBriefingTime(briefingLines);
                briefingStartedAt = now;
                return;
            }
            string flowId = $"{StringTable.LoadString907()}{run.Checklist.Id}{StringTable.LoadString67()}{index}";
            if (item.Check == ItemCheck.Fo && !run.Flagged)
            {
                run.Flagged = true;
                runner.StartFlow(flowId, item.Steps(Context));
            }
            if (run.Flagged && !runner.HasCompleted(flowId)) return;
            if (item.Instead?.Invoke(state, Context) is { } instead)
            {
                Say(state, Speaker.FirstOfficer, key + StringTable.LoadString909(), instead);
                Done(ItemDuration(item.Challenge, instead));
                return;
            }
            string hold = AssumeFoSwitchesMove && item.Check == ItemCheck.Fo ? null : item.Verify?.Invoke(state, Context);
            if (hold != null)
            {
                run.PauseSince ??= now;
                bool accepted = holdRequested || pendingChallenge == item.Challenge
                    || AcceptHoldsAfter is { } acceptAfter && now - run.PauseSince.Value >= acceptAfter;
                if (!accepted)
                {
                    // A check that is given time to pass holds the item only once that time is up.
                    if (item.HoldAfter is { } grace && now - run.PauseSince.Value < grace) return;
                    if (run.HoldNote != hold)
                    {
                        Say(state, Speaker.FirstOfficer, key + StringTable.LoadString913(), item.HoldSayDynamic?.Invoke(state, Context) ?? item.HoldSay?.Invoke(state) ?? hold);
                        Events.Add(new Reminder(now, run.Checklist.Id, StringTable.LoadString911(), hold));
                    }
                    run.HoldNote = hold;
                    run.ItemStates[index] = ItemState.Held;
                    return;
                }
                Events.Add(new Reminder(now, run.Checklist.Id, StringTable.LoadString921(), item.Challenge));
            }
            run.HoldNote = null;
            run.PauseSince = null;
            if (pendingChallenge == item.Challenge) pendingChallenge = null;
            if (PilotAnswers && (AnswerAllChecklists || run.Checklist.Type == ChecklistType.ChallengeResponse || item.Check == ItemCheck.Ask))
            {
                if (!run.Challenged)
                {
                    // The challenge is said, then said again after a long pause without an answer
                    // or once the pilot has said "not yet".
                    if (!run.Awaiting || !run.Reading || now - run.AnswerTime >= longPause)
                    {
                        Say(state, Speaker.FirstOfficer, key + StringTable.LoadString913(), item.Challenge);
                        run.Awaiting = true;
                        run.Reading = true;
                        run.AnswerTime = now;
                    }
                    return;
                }
                run.ItemsAnswered.Add(index);
                Done(shortPause);
                return;
            }
            SpeakItem(run.Checklist, index, state, false);
            if (item.Note?.Invoke(state, Context) is { } note) Say(state, Speaker.FirstOfficer, key + StringTable.LoadString912(), note);
            Done(ItemDuration(item.Challenge, item.ResponseFor(state)));
            return;

            void Done(TimeSpan duration)
            {
                run.ItemStates[index] = ItemState.Done;
                run.Awaiting = run.Challenged = run.Reading = run.Flagged = false;
                SaidAt[$"{run.Checklist.Id}{StringTable.LoadString868()}{index}"] = now + duration;
                run.HoldUntil = now + duration;
                run.Cursor++;
                Events.Add(new Reminder(now, run.Checklist.Id, StringTable.LoadString908(), item.Challenge));
            }
        }
        Finish(run, state, ChecklistStage.Complete);
        // The completion line waits while a conditional item of this checklist is still open.
        if (openItems.Any(open => !open.Resolved && open.Checklist == run.Checklist && IsPendingPrompt(open.Checklist.Items[open.ItemIndex])))
            CompletionOwed.Add(run.Checklist.Id);
        else
            Say(state, Speaker.FirstOfficer, StringTable.LoadString904(), StringTable.LoadString905());

        void Wait(string text)
        {
            if (run.WaitingMessage != text) Say(state, Speaker.FirstOfficer, StringTable.LoadString914(), text);
            run.WaitingMessage = text;
        }
    }
}
