/*
 * Turns a folder of recordings into time-ordered replay input. LoadEntries gathers messages from
 * two file patterns, whole JSON arrays and one-record-per-line files, into one list sorted by time
 * of day. ReadSamples pairs a CSV sample file with an optional changes file: ReadChanges sorts the
 * changes, and ParseSamples lays them over each sample row by time. Every timestamp goes through
 * ParseTimeOfDay, so it carries only a time of day, and ParseSamples adds whole days when the
 * clock wraps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Aircraft.CabinSound;
using App.Text;

namespace App.Efb;
/// <summary>
/// Reads recorded message logs and aircraft sample logs for replay.
/// </summary>
public static class LogReader
{
    /// <summary>
    /// One recorded message.
    /// </summary>
    public sealed record LogEntry(TimeSpan TimeUtc, string Topic, string Json);

    /// <summary>
    /// All recorded messages in a folder, ordered by time.
    /// </summary>
    public static List<LogEntry> LoadEntries(string root)
    {
        var result = new List<LogEntry>();
        // A missing folder yields an empty list rather than an exception.
        if (!Directory.Exists(root))
        {
            return result;
        }

        foreach (var path in Directory.GetFiles(root, StringTable.VB()))
        {
            // JSON errors in these files are not caught here, so one malformed file makes the
            // whole call throw.
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            foreach (var element in doc.RootElement.EnumerateArray()) {
                // Entries with fewer than three elements are skipped. A numeric first element is
                // read as Unix milliseconds and reduced to its UTC time of day, so the date is
                // discarded.
                if (element.GetArrayLength() < 3) {
                    continue;
                }
                result.Add(new LogEntry(
                    element[0].ValueKind == JsonValueKind.Number
                        ? DateTimeOffset.FromUnixTimeMilliseconds(element[0].GetInt64()).UtcDateTime.TimeOfDay
                        : ParseTimeOfDay(element[0].GetString()!),
                    element[1].GetString()!,
                    element[2].GetString() ?? StringTable.Vb()
                ));
            }
        }
        // Each nonempty line is parsed as its own JSON array, and a malformed line is skipped
        // alone; a FormatException from ParseTimeOfDay is not caught.
        foreach (var path in Directory.GetFiles(root, StringTable.LoadString239()))
        {
            foreach (var line in File.ReadLines(path)) {
                if (line.Length == 0) {
                    continue;
                }
                try {
                    using var doc = JsonDocument.Parse(line);
                    var record = doc.RootElement;
                    result.Add(new LogEntry(
                        ParseTimeOfDay(record[0].GetString()!),
                        record[1].GetString()!, record[2].GetString() ?? StringTable.Vb()
                    ));
                }
                catch (JsonException) { } // malformed line
            }
        }
        // OrderBy is stable, so equal times keep their file order; because only time of day is
        // compared, entries from different days interleave.
        return [.. result.OrderBy(static entry => entry.TimeUtc)];
    }

    /// <summary>
    /// Aircraft samples of a folder, with the recorded value changes merged in.
    /// </summary>
    public static IEnumerable<AircraftState>
    ReadSamples(string root)
    {
        string samplesPath = Path.Combine(root, StringTable.LoadString242());
        string changesPath = Path.Combine(root, StringTable.VC());
        // Only the samples file is required; without a changes file the rows are used as they are.
        List<(TimeSpan, string, double)> changes = File.Exists(changesPath)
            ? ReadChanges(changesPath)
            : new List<(TimeSpan, string, double)>();
        // The changes are read eagerly, but the samples are read lazily, so errors in that file
        // surface while the caller enumerates.
        return ParseSamples(File.ReadLines(samplesPath), changes);
    }

    /// <summary>
    /// Parses csv sample lines (header first). Times that fall far behind the
    /// previous one are taken as the next day.
    /// </summary>
    public static IEnumerable<AircraftState>
    ParseSamples(IEnumerable<string> lines, IReadOnlyList<(TimeSpan, string, double)> lvarChanges)
    {
        string[]? header = null;
        // Values carry over from row to row until they are overwritten, and each yielded state
        // gets its own copy.
        var values = new Dictionary<string, double>(StringComparer.Ordinal);
        var nextChange = 0;
        TimeSpan? previous = null;
        var drift = TimeSpan.Zero;
        foreach (var rawLine in lines)
        {
            // A leading byte-order mark would otherwise corrupt the first header name or time.
            string line = rawLine.TrimStart('\uFEFF');

            // The first line becomes the header even if it is empty.
            if (header == null) {
                header = line.Split(',');
                continue;
            }
            if (line.Length == 0) {
                continue;
            }

            var fields = line.Split(',');
            var time = ParseTimeOfDay(fields[0]) + drift;
            // rollover 
            if (previous != null && time < previous - TimeSpan.FromHours(12)) {
                drift += TimeSpan.FromDays(1);
                time += TimeSpan.FromDays(1);
            }
            previous = time;

            // Requires changes sorted by time. Each change is applied once, with its name
            // prefixed. Change times carry no drift, so after a rollover every remaining change
            // applies at the next row.
            while (nextChange < lvarChanges.Count && lvarChanges[nextChange].Item1 <= time) {
                values[StringTable.jx() + lvarChanges[nextChange].Item2] = lvarChanges[nextChange].Item3;
                nextChange += 1;
            }

            // csv record
            for (var column = 1; column < header.Length && column < fields.Length; column += 1) {
                // A cell that does not parse is stored as NaN. Columns beyond the header are
                // ignored, and a short row leaves its missing columns at their previous values.
                values[header[column]] = double.TryParse(fields[column],
                    NumberStyles.Float, CultureInfo.InvariantCulture,
                    out var parsed) ? parsed : double.NaN;
            }

            yield return new AircraftState(time, new Dictionary<string, double>(values));
        }
    }

    /// <summary>
    /// Recorded value changes (csv with a header line), ordered by time.
    /// </summary>
    public static List<(TimeSpan, string, double)>
    ReadChanges(string path)
    {
        var result = new List<(TimeSpan, string, double)>();
        bool first = true;
        // The header line is skipped. A row needs at least four fields and a numeric fourth field;
        // the third field is not used.
        foreach (var line in File.ReadLines(path)) {
            if (first) {
                first = false;
                continue;
            }
            var fields = line.Split(',');
            if (fields.Length >= 4 && double.TryParse(fields[3], NumberStyles.Float,
                CultureInfo.InvariantCulture, out var value)) {
                result.Add((ParseTimeOfDay(fields[0]), fields[1], value));
            }
        }

        // List.Sort is not stable, so changes with equal times may reorder, and whichever
        // ParseSamples applies last wins.
        result.Sort((left, right) => left.Item1.CompareTo(right.Item1));
        return result;
    }

    /// <summary>
    /// Parses a `HH:mm:ss.SSS` stamp.
    /// </summary>
    public static TimeSpan
    ParseTimeOfDay(string stamp)
    {
        // Needs exactly three colon-separated parts. Hours are not capped and seconds may be
        // fractional: "01:02:03.5" gives 1h 2m 3.5s.
        var t = stamp.Split(':');
        if (t.Length != 3) {
            throw new FormatException(StringTable.Vc() + stamp);
        }
        return new TimeSpan(0, int.Parse(t[0], CultureInfo.InvariantCulture), 
                int.Parse(t[1], CultureInfo.InvariantCulture), 0)
            + TimeSpan.FromSeconds(double.Parse(t[2], NumberStyles.Float,
                CultureInfo.InvariantCulture));
    }
}
