using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace App.Efb;

/// <summary>
/// The date-stamped run folders under a cache root: listing them, describing them in one
/// line, and deleting them.
/// </summary>
public static class FolderArchive
{
    /// <summary>
    /// The <c>yyyyMMdd_HHmmss</c> run folders, and nothing else. Every name that fails to
    /// match is left alone.
    /// </summary>
    private static readonly Regex RunFolderName = new Regex(
        @"^(\d{8})_(\d{6})$",
        RegexOptions.CultureInvariant);

    /// <summary>One run folder: its full path, how big it is and which day it is.</summary>
    public sealed record FolderEntry(string Folder, long Bytes, DateTime Day);

    /// <summary>
    /// Every run folder directly under the root that exists right now, with how big it is
    /// and which day it is. Oldest first (name, which sorts this way).
    /// </summary>
    public static List<FolderEntry> ListFolders(string root)
    {
        var found = new List<FolderEntry>();
        try
        {
            // A missing root gives an empty list instead of throwing.
            if (!Directory.Exists(root)) return found;
            foreach (var folder in Directory.GetDirectories(root))
            {
                var m = RunFolderName.Match(Path.GetFileName(folder));
                if (!m.Success) continue;
                // The regex accepts any eight digits, so this parse also drops folders whose date
                // cannot exist, such as month 13. Only the date half of the name is checked.
                if (!DateTime.TryParseExact(
                        m.Groups[1].Value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None,
                        out var day)) continue;
                // If sizing fails partway, the folder is still listed with the bytes counted
                // before the failure.
                long bytes = 0;
                try
                {
                    foreach (var f in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                        bytes += new FileInfo(f).Length;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                found.Add(new FolderEntry(folder, bytes, day));
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        // The names are fixed-width digits, so ordinal name order is also chronological order. A
        // failure during the scan still returns, sorted, whatever was found before it.
        return found.OrderBy(r => Path.GetFileName(r.Folder), StringComparer.Ordinal).ToList();
    }

    /// <summary>One line for the operator: how many runs there are, how much they hold, and since when.</summary>
    public static string DescribeFolders(IReadOnlyList<FolderEntry> runs)
    {
        if (runs.Count == 0) return "no weather has been recorded here yet";
        // For example, 1,572,864 bytes is 1.5 MB and rounds to 2. Anything that rounds to 0 is
        // shown as "under 1 MB".
        long mb = (long)Math.Round(runs.Sum(r => r.Bytes) / (1024.0 * 1024.0));
        string size = mb < 1 ? "under 1 MB" : mb.ToString("N0", CultureInfo.InvariantCulture) + " MB";
        // Takes the minimum rather than the first entry, so callers need not pass the list sorted.
        var oldest = runs.Min(r => r.Day);
        return $"{runs.Count} run{(runs.Count == 1 ? "" : "s")}, {size}, since {oldest.ToString("MMM d", CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// Deletes every run folder except <paramref name="keep"/> (typically the one just
    /// written) and returns how many folders it removed. A folder that cannot be deleted
    /// is skipped.
    /// </summary>
    public static int PurgeFolders(string root, string? keep, Action<string> delete)
    {
        int removed = 0;
        foreach (var run in ListFolders(root))
        {
            // Both paths are made full, stripped of trailing separators and compared
            // case-insensitively, so "keep" with a trailing slash still matches the listed folder.
            if (keep != null && string.Equals(
                    Path.GetFullPath(run.Folder).TrimEnd('\\', '/'),
                    Path.GetFullPath(keep).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                continue;
            // A folder counts as removed only if the delegate returns without throwing. Exceptions
            // other than these two propagate to the caller.
            try { delete(run.Folder); removed++; }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return removed;
    }
}
