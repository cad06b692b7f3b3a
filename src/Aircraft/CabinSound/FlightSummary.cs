/*
 * Records one stretch of a flight and turns it into at most nine lines of text. Start saves the
 * launch time, phase and altitude, plus how many journal, checklist and step entries the session
 * already holds. Stop reads only the entries added after those counts and merges them in time
 * order. It then builds Summary from a duration line, a phase and altitude line, the entries
 * (trimmed to fit) and an optional hold line. Start does nothing while recording, and Stop does
 * nothing while not recording. Clear empties Summary without changing On.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Advisories;
using App.Efb;
using App.Text;
using ZalmeVex.Core;

namespace Aircraft.CabinSound;

public sealed class FlightSummary
{
    public bool On { get; private set; }
    public IReadOnlyList<string>? Summary { get; private set; }

    /// <summary>Most lines a summary holds.</summary>
    public const int MaxSummaryLines = 9;

    private TimeSpan _timeAtLaunch;
    private FlightPhase _launchPhase;
    private double _levelAtLaunch;
    private int _judgmentsAt;
    private int _callsAt;
    private int _playbacksAt;

    /// <summary>Starts recording; only entries added after this point are reported.</summary>
    public void Start(CopilotSession flight, AircraftState s, FlightPhase launchPhase)
    {
        if (On)
            return;
        On = true;
        Summary = null;
        _timeAtLaunch = s.TimeUtc;
        _launchPhase = launchPhase;
        _levelAtLaunch = s.Altitude;
        // These counts are start offsets for TakeNewEntries in Stop, so entries logged before
        // Start are left out of the summary.
        _judgmentsAt = flight.Journal.Count;
        _callsAt = flight.Checklists.Events.Count;
        _playbacksAt = flight.Steps.Events.Count;
    }

    /// <summary>Stops recording and builds <see cref="Summary"/>.</summary>
    public void Stop(CopilotSession flight, AircraftState s, FlightPhase phase, Func<TimeSpan, string> clockString)
    {
        if (!On)
            return;
        On = false;

        var journal = new List<string>();
        var elapsed = s.TimeUtc - _timeAtLaunch;
        // Times are times of day, so a stop after midnight gives a negative span; adding a day
        // fixes it, e.g. launch 23:50 and stop 00:10 give -23:40, which becomes 20 minutes.
        if (elapsed < TimeSpan.Zero)
            elapsed += TimeSpan.FromDays(1);
        journal.Add(StringTable.LoadString61() + FormatDuration(elapsed) + StringTable.LoadString62() + clockString(_timeAtLaunch) + StringTable.LoadString63() + clockString(s.TimeUtc) + StringTable.LoadString64());

        var x = StatusBuilder.PhaseLabel(_launchPhase);
        var a = StatusBuilder.PhaseLabel(phase);
        // When the phase label is the same at both ends, a single line shows only the final phase
        // and altitude.
        journal.Add(x != a
            ? StringTable.LoadString65() + x + StringTable.LoadString62() + FormatAltitude(_levelAtLaunch) + StringTable.LoadString66() + a + StringTable.LoadString62() + FormatAltitude(s.Altitude) + StringTable.LoadString67()
            : StringTable.LoadString68() + a + StringTable.LoadString62() + FormatAltitude(s.Altitude) + StringTable.LoadString67());

        var entries = new List<(TimeSpan Time, string Text)>();
        foreach (StepEvent step in TakeNewEntries(flight.Steps.Events, _playbacksAt))
        {
            var what = step.What;
            if (what == StringTable.LoadString69() || what == StringTable.LoadString70() || what == StringTable.LoadString71() ||
                what == StringTable.LoadString72() || what == StringTable.LoadString73() || what == StringTable.LoadString74())
                entries.Add((step.TimeUtc, StringTable.LoadString75() + (step.LevelFt / 100).ToString(StringTable.LoadString76()) + StringTable.LoadString77() + step.What));
        }

        foreach (Reminder reminder in TakeNewEntries(flight.Checklists.Events, _callsAt))
        {
            var name = ChecklistRules.AllChecklistsWithExtras.FirstOrDefault(checklist => checklist.Id == reminder.ChecklistId)?.Name ?? reminder.ChecklistId;
            var what = reminder.What;
            if (what == StringTable.LoadString78() || what == StringTable.LoadString74() || what == StringTable.LoadString79())
                entries.Add((reminder.TimeUtc, name + StringTable.LoadString77() + reminder.What));
            else if (reminder.What == StringTable.LoadString80())
                entries.Add((reminder.TimeUtc, (reminder.ChecklistId == StringTable.LoadString81() ? StringTable.LoadString83() : StringTable.LoadString82()) + StringTable.LoadString84()));
        }

        foreach (JournalEntry entry in TakeNewEntries(flight.Journal, _judgmentsAt))
            entries.Add((entry.TimeUtc, entry.Text));

        // Sorting by time since launch keeps entries logged after midnight behind the ones logged
        // before it, which sorting by raw time of day would not.
        var lines = entries
            .OrderBy(entry => SinceLaunch(entry.Time))
            .Select(entry => clockString(entry.Time) + StringTable.GetString3647() + entry.Text)
            .ToList();

        var hold = flight.Checklists.HoldText;
        var holdLine = hold != null ? StringTable.LoadString85() + hold : null;
        if (lines.Count == 0)
            journal.Add(StringTable.LoadString86());

        // Room is what is left after the opening lines and a reserved hold line. For example, with
        // two opening lines and a hold line, room is 6; ten entry lines then keep the last five
        // plus a line counting the five dropped, for nine in all.
        var room = MaxSummaryLines - journal.Count - (holdLine != null ? 1 : 0);
        if (lines.Count > room)
        {
            journal.AddRange(lines.TakeLast(room - 1));
            journal.Add(StringTable.LoadString87() + (lines.Count - (room - 1)) + StringTable.LoadString88());
        }
        else
        {
            journal.AddRange(lines);
        }

        if (holdLine != null)
            journal.Add(holdLine);
        Summary = journal;

        // Uses the same midnight wrap as the elapsed time, so sort keys are measured from launch.
        TimeSpan SinceLaunch(TimeSpan time)
        {
            var since = time - _timeAtLaunch;
            return since < TimeSpan.Zero ? since + TimeSpan.FromDays(1) : since;
        }
    }

    public void Clear()
    {
        Summary = null;
    }

    private static string FormatDuration(TimeSpan elapsed)
    {
        // Under one minute gives a fixed text, under one hour gives whole minutes, and otherwise
        // whole hours plus the remaining minutes.
        return elapsed.TotalMinutes switch
        {
            < 1 => StringTable.LoadString92(),
            _ => elapsed.TotalHours < 1
                ? (int) elapsed.TotalMinutes + StringTable.LoadString91()
                : (int) elapsed.TotalHours + StringTable.LoadString89() + elapsed.Minutes.ToString(StringTable.LoadString90()) + StringTable.LoadString91()
        };
    }

    private static string FormatAltitude(double levelFt)
    {
        // A NaN altitude gets its own text. At or above 18,000 ft the altitude is shown in
        // hundreds of feet (35,040 becomes 350); below that it is rounded to the nearest 100 ft
        // (4,960 becomes 5,000).
        return double.IsNaN(levelFt)
            ? StringTable.LoadString95()
            : levelFt >= 18000
                ? StringTable.LoadString75() + Math.Round(levelFt / 100).ToString(StringTable.LoadString76())
                : (Math.Round(levelFt / 100) * 100).ToString(StringTable.LoadString93()) + StringTable.LoadString94();
    }

    internal static IEnumerable<T> TakeNewEntries<T>(List<T> list, int start)
    {
        // If the list now holds fewer items than the saved count, the whole list is returned
        // instead of nothing.
        return list.Skip(start <= list.Count ? start : 0);
    }
}
