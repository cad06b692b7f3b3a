using System.Globalization;
using System.Text;
using System.Text.Json;
using Aircraft.CabinSound;

namespace App.Efb;

/// <summary>
/// Writes a flight log folder: a CSV of sampled values, a file of JSON records, and a
/// tab-separated annotation log.
/// </summary>
public sealed class LogWriter : IDisposable
{
    public const int ShortRunRowLimit = 120;

    private readonly StreamWriter csv;
    private readonly StreamWriter notices;
    private readonly StreamWriter notes;
    private readonly string[] refs;
    private TimeSpan? sampleLast;
    public string Folder { get; }

    /// <summary>
    /// Starts a new flight log folder. The data file's header row lists the logged variables.
    /// </summary>
    public LogWriter(string folder, IEnumerable<string> dataRefs)
        : this(folder, dataRefs, false) { }

    private LogWriter(string folder, IEnumerable<string> dataRefs, bool append)
    {
        Folder = folder;
        Directory.CreateDirectory(folder);
        refs = dataRefs.Distinct().ToArray();
        csv = new StreamWriter(Path.Combine(folder, "data.csv"), append, new UTF8Encoding(false)) { AutoFlush = true };
        notices = new StreamWriter(Path.Combine(folder, "notices.jsonl"), append, new UTF8Encoding(false)) { AutoFlush = true };
        notes = new StreamWriter(Path.Combine(folder, "flight-log.tsv"), append, new UTF8Encoding(false)) { AutoFlush = true };
        if (!append)
        {
            // The resume check in OpenExisting compares against this exact string, so the two must
            // stay identical.
            csv.WriteLine("sim/time/total_running_time_sec," + string.Join(",", refs));
            this.notes.WriteLine("time\tkind\tmessage\tdetail");
        }
        else
        {
            // A resumed log counts as already long enough, so DeleteIfShort never removes a log
            // that existed before this session.
            Rows = ShortRunRowLimit;
        }
    }

    /// <summary>Continues an existing flight log whose header matches the logged variables.</summary>
    public static LogWriter OpenExisting(string folder, IEnumerable<string> dataRefs)
    {
        // Distinct keeps first occurrences in order, matching how the constructor builds the
        // header.
        var expected = (dataRefs.Distinct().ToArray());
        var header = File.ReadLines(Path.Combine(folder, "data.csv")).FirstOrDefault() ?? "";
        if (header != "sim/time/total_running_time_sec," + string.Join(",", expected))
            throw new InvalidOperationException("logged variable set differs from the resumed flight log");
        return new LogWriter(folder, expected, true);
    }

    private static string Clock(TimeSpan t)
        => $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}.{t.Milliseconds / 100}";

    /// <summary>
    /// Writes one row from the latest values. A row is written only when at least a second
    /// has passed since the previous one, or when time went backwards.
    /// </summary>
    public void WriteSample(AircraftState values)
    {
        // Samples less than a second after the previous row are skipped, but a backward time is
        // written and restarts spacing from there.
        if (sampleLast is TimeSpan t0 && values.TimeUtc - t0 < TimeSpan.FromSeconds(1)
            && values.TimeUtc >= t0)
            return;
        sampleLast = values.TimeUtc;
        Rows++;
        var line = new StringBuilder(Clock(values.TimeUtc));
        foreach (var name in refs)
        {
            line.Append(',');
            // An unread value leaves an empty field, keeping every row's column count equal to the
            // header's.
            if (values.Has(name))
                line.Append(values[name].ToString("R", CultureInfo.InvariantCulture));
        }
        csv.WriteLine(line.ToString());
    }

    /// <summary>Writes one timed JSON record.</summary>
    public void WriteJsonRecord(TimeSpan t, string sim, string json)
        => notices.WriteLine(JsonSerializer.Serialize(new[] { Clock(t), sim, json }));

    /// <summary>Writes one annotation. One timed line per event.</summary>
    public void WriteTextLine(TimeSpan t, string kind, string message, string detail)
    {
        // Only the detail has tabs replaced; tabs in kind or message would shift the columns.
        notes.WriteLine($"{Clock(t)}\t{kind}\t{message}\t{detail.Replace("\t", " ")}\t");
    }

    public void Dispose()
    {
        csv.Dispose(); notices.Dispose(); notes.Dispose();
    }

    /// <summary>Written rows, counting a resumed log as already complete.</summary>
    public int Rows { get; private set; }

    /// <summary>True while this log has fewer rows than <see cref="ShortRunRowLimit"/>.</summary>
    public bool Short => Rows < ShortRunRowLimit;

    /// <summary>Closes the log and deletes it if it is short.</summary>
    public bool DeleteIfShort()
    {
        // The writers are closed first so the files can be deleted; the log cannot be written
        // after this call.
        Dispose();
        if (!Short)
            return false;
        try
        {
            foreach (var name in new[] { "data.csv", "notices.jsonl", "flight-log.tsv" })
            {
                var path = Path.Combine(Folder, name);
                if (File.Exists(path))
                    File.Delete(path);
            }
            // The folder is removed only when empty, so other files placed there keep it.
            if (Directory.Exists(Folder)
                && !Directory.EnumerateFileSystemEntries(Folder).Any())
            {
                Directory.Delete(Folder);
            }
            // True only when the folder is gone; a locked or denied file reports false instead of
            // throwing.
            return !Directory.Exists(Folder);
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }
}
