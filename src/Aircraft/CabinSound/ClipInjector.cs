/*
 * Generates, inserts and removes marker-delimited blocks of clip entries in one text, and adds,
 * strips, extracts and restores folder entries in a bracketed list in another. InjectClips calls
 * RemoveBlock first, so a repeated injection replaces the earlier block instead of stacking
 * copies. Named sections are wrapped and unwrapped with marker lines, and GetPrecedingLine stops a
 * section from being wrapped twice. ExtractInsertions and the record overload of ApplyInsertions
 * form a pair: removed entries keep the path of the entry before them, so they can later go back
 * in the same place. The only shared state is the two static name arrays.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using App.Text;

namespace Aircraft.CabinSound;

public static class ClipInjector
{
    public const string ClipFolderPrefix = "globalcrew_";

    public const string BlockStartMarker = "<!-- Global Crew passenger clips (a separate add-on, added " +
        "with the pilot's say-so; taken out again when unlinked) -->";

    public const string BlockEndMarker = "<!-- end of Global Crew passenger clips -->";

    public const string MurmurStartMarker =
        "<!-- Global Crew: the add-on's murmur, taken out while Global Crew's " +
        "passengers are in (its file kept in Global Crew's user folder; put " +
        "back when unlinked)";

    public const string MurmurEndMarker =
        "end of the add-on's murmur, taken out by Global Crew -->";

    /// <summary>
    /// Recomputed on every access as the table string cut before its last '/'. If that string has
    /// no '/', the range end is -1 and the slice throws.
    /// </summary>
    public static string Folder =>
        StringTable.LoadString273()[..StringTable.LoadString273().LastIndexOf('/')];

    /// <summary>
    /// The slot indexes ClipSuffixes, so it must lie between 0 and ClipSuffixes.Length - 1 (0 to 2
    /// with three suffixes).
    /// </summary>
    public static string BuildClipPath(ClipEntry entry, int slot) =>
        StringTable.LoadString274() + entry.Name + StringTable.LoadString275() + ClipSuffixes[slot];

    /// <summary>
    /// The slot digit goes after the formatted Id, so Id 7 in slot 2 yields the prefix, the
    /// formatted 7, then "2". Every entry and slot pair gets its own key.
    /// </summary>
    public static string BuildClipKey(ClipEntry entry, int slot) =>
        StringTable.LoadString276() + entry.Id.ToString(StringTable.LoadString90()) + slot;

    /// <summary>
    /// Throws JsonException on malformed input, and throws when the array property or any of the
    /// four element properties is missing or has the wrong JSON kind. JSON nulls in the string
    /// fields come through as null.
    /// </summary>
    public static List<ClipEntry> ParseEntries(string json)
    {
        using var doc = JsonDocument.Parse(json);
        return doc.RootElement.GetProperty(StringTable.LoadString277()).EnumerateArray().Select(e => new ClipEntry(
            e.GetProperty(StringTable.LoadString1411()).GetInt32(),
            e.GetProperty(StringTable.GetString3500()).GetString(),
            e.GetProperty(StringTable.GetString3469()).GetString(),
            e.GetProperty(StringTable.LoadString2615()).GetDouble())).ToList();
    }

    /// <summary>
    /// TryAdd keeps the first name seen for a duplicate Id and silently ignores later ones.
    /// </summary>
    public static Dictionary<int, string> ToIdNameMap(IEnumerable<ClipEntry> entries)
    {
        var m = new Dictionary<int, string>();
        foreach (var e in entries) m.TryAdd(e.Id, e.Name);
        return m;
    }

    public static bool HasBlock(string text) =>
        text.Contains(StringTable.LoadString278(), StringComparison.Ordinal);

    /// <summary>
    /// Complete means the start marker, then an end marker after it, with the third string found
    /// strictly between them. A block cut off by hand therefore reads as incomplete even though
    /// HasBlock is true.
    /// </summary>
    public static bool HasCompleteBlock(string text)
    {
        int begin = text.IndexOf(StringTable.LoadString278(), StringComparison.Ordinal);
        int end = begin < 0 ? -1 : text.IndexOf(StringTable.LoadString279(), begin, StringComparison.Ordinal);
        return begin >= 0 && end > begin &&
            text.IndexOf(StringTable.LoadString280(), begin, end - begin, StringComparison.Ordinal) >= 0;
    }

    /// <summary>
    /// Returns the input unchanged, with any old block still in it, when the markers or the anchor
    /// are missing. Otherwise the old block is removed and a new one is placed on whole lines
    /// directly above the anchor's line.
    /// </summary>
    public static string InjectClips(string text, IReadOnlyList<ClipEntry> entries, ClipPlacement? placed = null)
    {
        if (!CabinSoundPatcher.HasCabinSoundMarkers(text)) return text;
        string stripped = RemoveBlock(text);
        int anchor = stripped.LastIndexOf(StringTable.LoadString281(), StringComparison.Ordinal);
        if (anchor < 0) return text;
        // LastIndexOf returns -1 when the anchor is on the first line, so lineStart becomes 0 and
        // insertion happens at the very start.
        int lineStart = stripped.LastIndexOf('\n', anchor) + 1;
        // The line ending is copied from the line break just before the anchor's line, so CRLF
        // files stay CRLF.
        string newline = lineStart >= 2 && stripped[lineStart - 2] == '\r'
            ? StringTable.LoadString282()
            : StringTable.LoadString218();
        var indentMatch = Regex.Match(stripped, StringTable.LoadString283());
        string indent = indentMatch.Success ? indentMatch.Groups[1].Value : StringTable.LoadString284();
        string inner = indent + StringTable.LoadString285();
        string innermost = inner + StringTable.LoadString285();

        var sb = new StringBuilder();
        sb.Append(indent).Append(StringTable.LoadString278()).Append(newline);
        // Each entry yields one eight-line record per suffix. For example, 2 entries × 3 suffixes
        // gives 6 records, which is 48 lines plus the two marker lines.
        foreach (var entry in entries)
        {
            for (int slot = 0; slot < ClipSuffixes.Length; slot++)
            {
                string key = BuildClipKey(entry, slot);
                // A null placement falls back to the default table string. Slot 0 takes cabin
                // coordinates and the other slots take door coordinates.
                sb.Append(indent).Append(
                    StringTable.LoadString286() + entry.Id.ToString(StringTable.LoadString90()) + slot +
                    StringTable.LoadString287() + BuildClipPath(entry, slot) +
                    StringTable.LoadString288() + key +
                    StringTable.LoadString289() + (placed?.ToInjectionText(slot) ?? StringTable.LoadString124()) +
                    StringTable.LoadString290()).Append(newline);
                sb.Append(inner).Append(StringTable.LoadString291()).Append(newline);
                sb.Append(inner).Append(StringTable.LoadString292() + 97 + StringTable.LoadString293()).Append(newline);
                sb.Append(innermost).Append(StringTable.LoadString294() + 3 + StringTable.LoadString295()).Append(newline);
                sb.Append(innermost).Append(StringTable.LoadString296() + 25 + StringTable.LoadString297() + 25 +
                    StringTable.LoadString295()).Append(newline);
                sb.Append(innermost).Append(StringTable.LoadString298()).Append(newline);
                sb.Append(inner).Append(StringTable.LoadString299()).Append(newline);
                sb.Append(indent).Append(StringTable.LoadString300()).Append(newline);
            }
        }
        sb.Append(indent).Append(StringTable.LoadString279()).Append(newline);
        return stripped[..lineStart] + sb.ToString() + stripped[lineStart..];
    }

    /// <summary>
    /// Removes whole lines, from the start of the start-marker line through the line break after
    /// the end marker, so no blank line is left behind. Only the first block is removed, and the
    /// text is unchanged if either marker is missing.
    /// </summary>
    public static string RemoveBlock(string text)
    {
        int begin = text.IndexOf(StringTable.LoadString278(), StringComparison.Ordinal);
        if (begin < 0) return text;
        int end = text.IndexOf(StringTable.LoadString279(), begin, StringComparison.Ordinal);
        if (end < 0) return text;
        int lo = text.LastIndexOf('\n', begin) + 1;
        int hi = text.IndexOf('\n', end);
        return text[..lo] + text[(hi < 0 ? text.Length : hi + 1)..];
    }

    /// <summary>
    /// Removes earlier folder entries first, so calling this again does not duplicate them. Returns
    /// null when there is no ']' or no '}' before it, or when that '}' comes before the first
    /// occurrence of the table string. New objects are inserted after the last '}' that precedes
    /// the last ']', each one prefixed by a comma.
    /// </summary>
    public static string? ApplyInsertions(string text, IEnumerable<(string, long, long)> files)
    {
        string stripped = StripFolderEntries(text) ?? text;
        int close = stripped.LastIndexOf(']');
        if (close < 0) return null;
        int brace = stripped.LastIndexOf('}', close);
        if (brace < 0 || brace < stripped.IndexOf(StringTable.LoadString301(), StringComparison.Ordinal)) return null;
        // CRLF is chosen when the table string appears anywhere in the text, not only near the
        // insertion point.
        string newline = stripped.Contains(StringTable.LoadString282(), StringComparison.Ordinal)
            ? StringTable.LoadString282()
            : StringTable.LoadString218();
        var indentMatch = Regex.Match(stripped, StringTable.LoadString302());
        string outer = indentMatch.Success ? indentMatch.Groups[1].Value : StringTable.LoadString284();
        string inner = indentMatch.Success ? indentMatch.Groups[2].Value : StringTable.LoadString303();

        var sb = new StringBuilder();
        foreach (var file in files)
        {
            sb.Append(',').Append(newline).Append(outer).Append('{').Append(newline).Append(inner)
                .Append(StringTable.LoadString304() + file.Item1 + StringTable.LoadString305())
                .Append(newline).Append(inner)
                .Append(StringTable.LoadString306() + file.Item2 + StringTable.LoadString307())
                .Append(newline).Append(inner)
                .Append(StringTable.LoadString308() + file.Item3)
                .Append(newline).Append(outer).Append('}');
        }
        return stripped[..(brace + 1)] + sb.ToString() + stripped[(brace + 1)..];
    }

    /// <summary>
    /// Deletes every match of an entry whose path begins with Folder plus the table suffix.
    /// Regex.Escape makes characters in the folder path match literally.
    /// </summary>
    public static string StripFolderEntries(string text) =>
        Regex.Replace(text,
            StringTable.LoadString309() + Regex.Escape(Folder + StringTable.LoadString310()) + StringTable.LoadString311(),
            StringTable.LoadString124());

    /// <summary>
    /// Paths come out entry by entry, and within each entry slot by slot.
    /// </summary>
    public static IEnumerable<string> ExpandPaths(IEnumerable<ClipEntry> entries) =>
        entries.SelectMany(e => Enumerable.Range(0, ClipSuffixes.Length)
            .Select(slot => Folder + StringTable.LoadString238() + BuildClipPath(e, slot) + StringTable.LoadString312()));

    public static string BuildFolderPath(string name) =>
        Folder + StringTable.LoadString238() + name + StringTable.LoadString312();

    /// <summary>
    /// A new Regex is built on each call. Singleline lets '.' match across line breaks, so one
    /// match can cover a section spread over several lines.
    /// </summary>
    private static Regex NamedSectionRegex(string name) =>
        new Regex(StringTable.LoadString313() + Regex.Escape(name) + StringTable.LoadString314(), RegexOptions.Singleline);

    /// <summary>
    /// Lists a name only if its section is present and not already wrapped by a marker line
    /// directly above it.
    /// </summary>
    public static List<string> SelectPresentNames(string text) =>
        KnownClipNames.Where(name =>
        {
            var m = NamedSectionRegex(name).Match(text);
            return m != null && m.Success &&
                !GetPrecedingLine(text, m.Index).EndsWith(StringTable.LoadString315(), StringComparison.Ordinal);
        }).ToList();

    /// <summary>
    /// Returns the trimmed line that ends just before index. For "ab\r\nX" with index 4: end
    /// becomes 3, then 2 after stepping over '\r', start becomes 0, and the result is "ab". Index 0
    /// yields the default table string.
    /// </summary>
    private static string GetPrecedingLine(string text, int index)
    {
        int end = index - 1;
        if (end < 0) return StringTable.LoadString124();
        if (end > 0 && text[end - 1] == '\r') end--;
        int start = end > 0 ? text.LastIndexOf('\n', end - 1) + 1 : 0;
        return text[start..end].TrimEnd();
    }

    /// <summary>
    /// Wraps only the first match for each name, reusing that section's own indent and line ending.
    /// The marker line inserted above becomes the preceding line that the check tests, so a second
    /// call leaves the section alone. Sections that contain the second table string are skipped.
    /// </summary>
    public static string ApplyInsertions(string text, IEnumerable<string>? names = null)
    {
        if (!CabinSoundPatcher.HasCabinSoundMarkers(text)) return text;
        string result = text;
        foreach (var name in names ?? KnownClipNames)
        {
            var m = NamedSectionRegex(name).Match(result);
            if (m.Success &&
                !GetPrecedingLine(result, m.Index).EndsWith(StringTable.LoadString315(), StringComparison.Ordinal) &&
                !m.Value.Contains(StringTable.LoadString316(), StringComparison.Ordinal))
            {
                string indent = m.Groups[1].Value;
                string newline = m.Groups[2].Value;
                result = string.Concat(
                    result[..m.Index],
                    indent, StringTable.LoadString315(), newline,
                    m.Value,
                    indent, StringTable.LoadString317(), newline,
                    result[(m.Index + m.Length)..]);
            }
        }
        return result;
    }

    /// <summary>
    /// Replaces each wrapped section, markers included, with its captured inner text. This reverses
    /// the wrapping overload above, but only for the first occurrence of each name.
    /// </summary>
    public static string UnwrapNamedSections(string text, IEnumerable<string>? names = null)
    {
        string result = text;
        foreach (var name in names ?? KnownClipNames)
        {
            var m = new Regex(
                StringTable.LoadString318() + Regex.Escape(StringTable.LoadString315()) +
                StringTable.LoadString319() + Regex.Escape(name) +
                StringTable.LoadString320() + Regex.Escape(StringTable.LoadString317()) +
                StringTable.LoadString321(),
                RegexOptions.Singleline).Match(result);
            if (m.Success)
                result = result[..m.Index] + m.Groups[1].Value + result[(m.Index + m.Length)..];
        }
        return result;
    }

    /// <summary>
    /// When the regex finds nothing before an entry, no record is made and the entry stays in the
    /// text. Otherwise the last such match before the entry becomes its After anchor, and the entry
    /// is cut out.
    /// </summary>
    public static (string, List<InjectionRecord>) ExtractInsertions(string text, IEnumerable<string>? names = null)
    {
        string result = text;
        var records = new List<InjectionRecord>();
        foreach (var name in names ?? KnownClipNames)
        {
            string path = BuildFolderPath(name);
            var m = Regex.Match(result, StringTable.LoadString309() + Regex.Escape(path) + StringTable.LoadString322());
            if (!m.Success) continue;
            var prior = Regex.Matches(result[..m.Index], StringTable.LoadString323());
            if (prior.Count == 0) continue;
            records.Add(InjectionRecord.Create(path, prior[prior.Count - 1].Groups[1].Value, m.Value));
            result = result[..m.Index] + result[(m.Index + m.Length)..];
        }
        return (result, records);
    }

    /// <summary>
    /// Skips records whose path is already present. A record goes after the first '}' that follows
    /// its After path, or after the last '}' before the last ']' when After is null or not found.
    /// Processing in reverse keeps the original order among records that share an anchor: B goes in
    /// after X first, then A, giving X A B.
    /// </summary>
    public static string ApplyInsertions(string text, IEnumerable<InjectionRecord> records)
    {
        string result = text;
        foreach (var record in records.Reverse())
        {
            if (result.Contains(StringTable.LoadString304() + record.Path + StringTable.LoadString324(), StringComparison.Ordinal))
                continue;
            int after = record.After == null
                ? -1
                : result.IndexOf(StringTable.LoadString304() + record.After + StringTable.LoadString324(), StringComparison.Ordinal);
            int close = after >= 0
                ? result.IndexOf('}', after)
                : result.LastIndexOf('}', Math.Max(0, result.LastIndexOf(']')));
            if (close >= 0)
                result = result[..(close + 1)] + record.Text + result[(close + 1)..];
        }
        return result;
    }

    /// <summary>
    /// The number of suffixes sets how many slots, and therefore how many records and paths, each
    /// entry produces.
    /// </summary>
    public static readonly string[] ClipSuffixes =
    {
        StringTable.LoadString325(), StringTable.LoadString326(), StringTable.LoadString327()
    };

    /// <summary>
    /// The default name list, used whenever the optional names argument is null.
    /// </summary>
    public static readonly string[] KnownClipNames =
    {
        StringTable.LoadString328(), StringTable.LoadString329(), StringTable.LoadString330(),
        StringTable.LoadString331(), StringTable.LoadString332(), StringTable.LoadString333()
    };

    public sealed record ClipEntry(int Id, string Name, string Kind, double Seconds);

    /// <summary>
    /// Holds two positions, each with a scale: slot 0 uses the cabin values and every other slot
    /// uses the door values.
    /// </summary>
    public sealed class ClipPlacement
    {
        public double CabinX { get; set; }
        public double CabinY { get; set; }
        public double CabinZ { get; set; }
        public double CabinFullScale { get; set; }
        public double DoorX { get; set; }
        public double DoorY { get; set; }
        public double DoorZ { get; set; }
        public double DoorFullScale { get; set; }

        public string ToInjectionText(int slot)
        {
            if (slot != 0)
                return StringTable.GetString3659() + FormatNumber(DoorX) +
                    StringTable.GetString3660() + FormatNumber(DoorY) +
                    StringTable.GetString3661() + FormatNumber(DoorZ) +
                    StringTable.GetString3662() + FormatNumber(DoorFullScale) +
                    StringTable.LoadString324();
            return StringTable.GetString3659() + FormatNumber(CabinX) +
                StringTable.GetString3660() + FormatNumber(CabinY) +
                StringTable.GetString3661() + FormatNumber(CabinZ) +
                StringTable.GetString3662() + FormatNumber(CabinFullScale) +
                StringTable.LoadString324();
        }

        /// <summary>
        /// Returns null for blank input, for malformed JSON and for the literal JSON null.
        /// Exceptions other than JsonException propagate.
        /// </summary>
        public static ClipPlacement? FromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                return JsonSerializer.Deserialize<ClipPlacement>(json);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// The invariant culture keeps the number format the same whatever the machine's locale.
        /// </summary>
        internal static string FormatNumber(double value) =>
            value.ToString(StringTable.LoadString669(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A null After makes ApplyInsertions fall back to inserting at the end of the list.
    /// </summary>
    public sealed class InjectionRecord
    {
        public string Path { get; set; } = StringTable.LoadString124();
        public string? After { get; set; }
        public string Text { get; set; } = StringTable.LoadString124();

        public static InjectionRecord Create(string path, string? after, string text) =>
            new InjectionRecord { Path = path, After = after, Text = text };
    }
}
