/*
 * Routes the pilot's answers to whichever item is listening: the item the active checklist is
 * waiting on, or a deferred open item held for a reply. An accepted answer goes through
 * HoldChecklist, which either marks the waiting item challenged or raises the hold request that
 * ServiceOpenItems acts on later in the same Update. The same partial builds the recogniser
 * vocabulary and speaks briefings into Lines and Events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Advisories;
using App.Efb;
using App.Text;
using ZalmeVex.Core;

namespace Aircraft.CabinSound;

public sealed partial class ChecklistEngine
{
    /// <summary>
    /// Returns null when nothing is listening. The active run's waiting item comes first. NotYet
    /// records the answer time and clears Reading for that item. For a held open item, only a full
    /// Answer has any effect.
    /// </summary>
    public SpeechFilter.Result? ApplyAnswer(string answer, AircraftState state)
    {
        var item = WaitingItem;
        if (item != null && active is { } pending)
        {
            var result = SpeechFilter.Match(answer, item, state);
            if (result == SpeechFilter.Result.Answer) HoldChecklist();
            else if (result == SpeechFilter.Result.NotYet) { pending.AnswerTime = state.TimeUtc; pending.Reading = false; }
            return result;
        }
        var held = HeldOpenItem; if (held is null) return null; var answered = SpeechFilter.Match(answer, held, state); if (answered == SpeechFilter.Result.Answer) HoldChecklist(); return answered;
    }

    public IReadOnlyList<string> GetChallengeWords(AircraftState state)
    {
        List<string> result = [];
        if (active is { Stage: ChecklistStage.Reading } walk) foreach (var item in walk.Checklist.Items) result.AddRange(ChecklistText.ExpandResponse(item, state));
        if (heldItem is { } open) result.AddRange(ChecklistText.ExpandResponse(open.Checklist.Items[open.ItemIndex], state));
        if (WaitingItem is { } waiting) result.AddRange(SpeechFilter.CollectWords(waiting, state));
        else if (HeldOpenItem is { } held) result.AddRange(SpeechFilter.CollectWords(held, state));
        return result.Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Tries three listeners in turn: the awaiting item, then the item the active run is paused on
    /// (HoldNote set), then a held open item. The first listener present decides, and a rejection
    /// returns false without trying the others.
    /// </summary>
    public bool TryAcceptAnswer(string answer, AircraftState state)
    {
        var run = active;
        if (run != null && run.Awaiting && run.WaitingMessage == null && run.Cursor < run.Checklist.Items.Length)
        {
            if (!Matches(run.Checklist.Items[run.Cursor])) return false;
            HoldChecklist();
            return true;
        }
        var hold = active;
        if (hold != null && hold.HoldNote != null && hold.Cursor < hold.Checklist.Items.Length)
        {
            if (!Matches(hold.Checklist.Items[hold.Cursor])) return false;
            HoldChecklist();
            return true;
        }
        var held = HeldOpenItem;
        if (held != null)
        {
            if (!Matches(held) && SpeechFilter.Match(answer, held, state) != SpeechFilter.Result.Answer) return false;
            HoldChecklist();
            return true;
        }
        return false;

        // The exact match against expanded responses is case-sensitive. The speech filter is
        // consulted here only for items that take an acknowledgement, though a held open item also
        // accepts any full filter match.
        bool Matches(ChecklistChallenge item) => ChecklistText.ExpandResponse(item, state).Contains(answer)
            || ChecklistText.HasAcknowledgement(item) && SpeechFilter.Match(answer, item, state) == SpeechFilter.Result.Answer;
    }

    /// <summary>
    /// Marks <paramref name="id"/> briefed and speaks it. Returns the lines the briefing added.
    /// </summary>
    public List<CalloutMessage> Brief(string id, AircraftState state)
    {
        int from = Lines.Count; Context.Briefed.Add(id);
        var lines = id == StringTable.LoadString81()
            ? BriefingText.TakeoffBriefing(Context.BuildBriefing(), Context.Perf, Context.TransitionAltitude)
            : BriefingText.ApproachBriefing(Context.BuildBriefing(), Context.Perf, Context.TransitionLevel, state.GetInt(StringTable.LoadString924()));
        SpeakBriefing(id, lines, state); return Lines.GetRange(from, Lines.Count - from);
    }

    private void SpeakBriefing(string id, List<string> lines, AircraftState state)
    {
        string length = id == StringTable.LoadString81() ? Context.TakeoffBriefingLength : Context.ApproachBriefingLength;
        // One length setting suppresses speech entirely. briefingLines is emptied, so
        // EstimateBriefingTime gives 0 + 1 = 1 second, and only a reminder is logged.
        if (length == StringTable.LoadString165())
        {
            briefingLines = new List<string>();
            Events.Add(new Reminder(state.TimeUtc, id, StringTable.LoadString80(), StringTable.LoadString925()));
            return;
        }
        if (length == StringTable.LoadString926()) lines = BriefingText.FilterPhrases(id, lines);
        briefingLines = lines;
        for (int i = 0; i < lines.Count; i++)
            Say(state, Speaker.Captain, $"{StringTable.LoadString927()}{id}{StringTable.LoadString67()}{i}", lines[i]);
        Say(state, Speaker.FirstOfficer, StringTable.LoadString928(), StringTable.LoadString929());
        Events.Add(new Reminder(state.TimeUtc, id, StringTable.LoadString80(), string.Join(StringTable.LoadString77(), lines)));
    }

    /// <summary>
    /// Each line costs its word count / 2.75 + 0.25 s, plus 1 s overall. For example, two 11-word
    /// lines give 4.25 + 4.25 + 1 = 9.5 s. ServiceOpenItems uses this to set briefingUntil.
    /// </summary>
    public static TimeSpan EstimateBriefingTime(IEnumerable<string> lines) =>
        TimeSpan.FromSeconds(lines.Sum(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length / 2.75 + 0.25) + 1);

    public HashSet<string> CompletionOwed { get; } = new();

    /// <summary>
    /// ServiceOpenItems checks for such prompts before saying an owed completion line.
    /// </summary>
    internal static bool IsPendingPrompt(ChecklistChallenge item) => item.When != null && !item.Brief.HasValue && item.WaitSay == null;
}
