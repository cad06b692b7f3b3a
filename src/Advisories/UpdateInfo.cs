using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using App.Text;

namespace Advisories;

/// <summary>
/// Parsed form of an update manifest: the advertised version, its release page, the
/// installer URL with its SHA-256 and size, and the release notes. Apart from checking a
/// downloaded file against it, nothing here does I/O.
/// </summary>
public sealed record UpdateInfo(
    string Version,
    string? Page,
    string? Installer,
    string? Sha256,
    string? Notes)
{
    /// <summary>
    /// Lead-in of a new-version announcement.
    /// </summary>
    public const string NewVersionPrefix = "New version: ";

    // The installer's byte count; null whenever the manifest omits it.
    public long? Size { get; init; }

    /// <summary>
    /// File existence plus the exact published size. Without a published size there is
    /// nothing to compare, so the file passes.
    /// </summary>
    public bool MatchesFileSize(string path)
    {
        // Without a published size there is nothing to compare, so the file passes. A manifest
        // that gives no usable size turns this into no check at all.
        long expected;
        if (Size.HasValue)
        {
            expected = Size.GetValueOrDefault();
        }
        else
        {
            return true;
        }

        try
        {
            // The existence test lets a missing file return false before FileInfo is built. Only
            // IOException is caught below.
            return System.IO.File.Exists(path) && new System.IO.FileInfo(path).Length == expected;
        }
        catch (System.IO.IOException)
        {
            return false;
        }
    }

    public static string BuildNewVersionMessage(UpdateInfo info) => StringTable.aed() + info.Version + StringTable.aeE();

    /// <summary>
    /// Null when the text is not valid JSON, is not an object, or carries no version the
    /// install locator can parse. Every string member is optional and trimmed, an empty one
    /// reading as absent.
    /// </summary>
    public static UpdateInfo? ParseJson(string json)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            long? size;
            // Size counts only when it is a positive integer that fits in a long. Zero, a
            // negative, a fraction or a quoted number all leave Size null, and MatchesFileSize
            // then passes any file.
            if (!(root.TryGetProperty(StringTable.aee(), out JsonElement sizeElement) && sizeElement.ValueKind == JsonValueKind.Number && sizeElement.TryGetInt64(out long byteCount) && byteCount > 0))
            {
                size = null;
            }
            else
            {
                size = byteCount;
            }

            string? version = ReadString(StringTable.aeF(), root);
            // An unparseable version rejects the whole manifest, even when every other field is
            // well formed.
            if (version == null || !InstallLocator.TryParseVersion(version, out System.Version _))
            {
                return null;
            }

            // Argument order maps to Page, Installer, Sha256 and Notes.
            return new UpdateInfo(version, ReadString(StringTable.aef(), root), ReadString(StringTable.aeG(), root), ReadString(StringTable.aeg(), root), ReadString(StringTable.aeH(), root))
            {
                Size = size,
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public bool MatchesVersion(string version) => InstallLocator.IsNewerVersion(Version, version);

    public static bool IsHttpUrl(string location)
    {
        return System.Uri.TryCreate(location, System.UriKind.Absolute, out System.Uri? uri)
            && (uri.Scheme == System.Uri.UriSchemeHttps || uri.Scheme == System.Uri.UriSchemeHttp);
    }

    /// <summary>
    /// Whether <see cref="Installer"/> is an absolute https URL of the expected file type and
    /// <see cref="Sha256"/> has the expected form.
    /// </summary>
    public bool CanInstall
    {
        get
        {
            // Plain http is refused here, although IsHttpUrl accepts it.
            if (Installer is string { } s
                && System.Uri.TryCreate(s, System.UriKind.Absolute, out System.Uri? uri)
                && uri.Scheme == System.Uri.UriSchemeHttps
                && uri.AbsolutePath.EndsWith(StringTable.aeh(), System.StringComparison.OrdinalIgnoreCase)
                && Sha256 is { } hash)
            {
                // This checks only the form of the hash. VerifyHash compares it with the actual
                // file.
                return System.Text.RegularExpressions.Regex.IsMatch(hash, StringTable.aeI());
            }

            return false;
        }
    }

    /// <summary>
    /// Whether the SHA-256 of the file at <paramref name="path"/> equals <see cref="Sha256"/>
    /// (case-insensitive). False when <see cref="Sha256"/> is absent, the file is missing, or
    /// it cannot be read.
    /// </summary>
    public bool VerifyHash(string path)
    {
        if (Sha256 == null || !System.IO.File.Exists(path))
        {
            return false;
        }

        try
        {
            using System.IO.FileStream file = System.IO.File.OpenRead(path);
            // Convert.ToHexString yields upper-case hex, so the comparison ignores case to accept
            // a lower-case published hash.
            return System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(file)).Equals(Sha256, System.StringComparison.OrdinalIgnoreCase);
        }
        catch (System.IO.IOException)
        {
            return false;
        }
    }

    public static string FormatTitle(string version)
    {
        return StringTable.aei() + FormatVersionSuffix(version) + StringTable.aeJ();
    }

    public static string FormatSubtitle(string version)
    {
        return StringTable.aej() + FormatVersionSuffix(version) + StringTable.aeK();
    }

    /// <summary>
    /// Whether an available update differs from <paramref name="current"/> in its first three
    /// parts and, when a build number is given, <paramref name="current"/> is not already at
    /// or above it.
    /// </summary>
    public static bool IsNewerUpdate(bool available, string? current, string version, string? buildNumber = null)
    {
        if (available && !string.Equals(TrimRevision(current ?? StringTable.LoadString124()), TrimRevision(version), System.StringComparison.OrdinalIgnoreCase))
        {
            return buildNumber == null
                || !InstallLocator.TryParseVersion(current, out System.Version currentVersion)
                || !InstallLocator.TryParseVersion(buildNumber, out System.Version buildVersion)
                || !(currentVersion >= buildVersion);
        }

        return false;
    }

    /// <summary>
    /// Whether the version has exactly four dotted parts and its last one is a number from
    /// 1 to 26.
    /// </summary>
    public static bool IsValidVersionTag(string version)
    {
        string[] parts = version.Split('.');
        // The range 1 to 26 matches the letters a to z that FormatVersionSuffix can produce.
        return parts.Length == 4 && int.TryParse(parts[3], out int revision) && revision >= 1 && revision <= 26;
    }

    public static bool IsUpdateCandidate(bool available, string? current, string version, string? buildNumber = null)
    {
        if (available && IsValidVersionTag(version) && !string.Equals(current ?? StringTable.LoadString124(), version, System.StringComparison.OrdinalIgnoreCase))
        {
            return !IsNewerUpdate(available, current, version, buildNumber);
        }

        return false;
    }

    /// <summary>
    /// Parses release-notes markdown into one <see cref="ChangelogEntry"/> per top-level
    /// heading, in the order they appear. Blank or headingless input yields an empty list.
    /// </summary>
    public static IReadOnlyList<ChangelogEntry> ParseChangelog(string markdown)
    {
        if (string.IsNullOrWhiteSpace(markdown))
        {
            return System.Array.Empty<ChangelogEntry>();
        }

        List<ChangelogEntry> result = new List<ChangelogEntry>();
        string? current = null;
        List<(string?, List<string>)> sections = new List<(string?, List<string>)>();
        string? sub = null;
        List<string>? items = null;
        // Carriage returns become line breaks, so the split yields one element per line. Blank
        // elements are skipped below.
        string[] lines = markdown.Replace(StringTable.LoadString282(), StringTable.LoadString218()).Replace('\r', '\n').Split('\n');
        foreach (string raw in lines)
        {
            string trimmed = raw.Trim();
            // A new heading closes the previous entry. The Substring assumes this marker is three
            // characters long. A heading with no text leaves current null, so its lines are
            // ignored until the next heading.
            if (trimmed.StartsWith(StringTable.aek()))
            {
                FlushEntry(result, ref current, sections, ref sub, ref items);
                string heading = trimmed.Substring(3).Trim();
                current = heading.Length > 0 ? heading : null;
            }
            else if (current != null && trimmed.Length != 0)
            {
                if (trimmed.StartsWith(StringTable.aeL()))
                {
                    sub = CleanMarkdown(trimmed.Substring(4));
                    // Clearing items makes the next bullet open a new section under this
                    // sub-heading.
                    items = null;
                }
                else if (trimmed.StartsWith(StringTable.ael()) || trimmed.StartsWith(StringTable.aeM()))
                {
                    string bullet = CleanMarkdown(trimmed.Substring(2));
                    if (bullet.Length != 0)
                    {
                        if (items == null)
                        {
                            items = new List<string>();
                            // A section is added only at its first bullet. This is why a
                            // sub-heading with no bullets never becomes a group.
                            sections.Add((sub, items));
                        }

                        items.Add(bullet);
                    }
                }
                else if (items != null && items.Count > 0)
                {
                    string continuation = CleanMarkdown(trimmed);
                    if (continuation.Length > 0)
                    {
                        items[^1] = items[^1] + StringTable.LoadString77() + continuation;
                    }
                }
            }
        }

        // The last entry has no following heading to close it.
        FlushEntry(result, ref current, sections, ref sub, ref items);
        return result;
    }

    /// <summary>
    /// The entry of <paramref name="markdown"/> whose label matches the version, either in its
    /// formatted form or as given, case-insensitively, relabelled with the formatted form;
    /// null when the changelog does not mention that version.
    /// </summary>
    public static ChangelogEntry? FindChangelogGroup(string? markdown, string? version)
    {
        if (string.IsNullOrWhiteSpace(markdown) || string.IsNullOrWhiteSpace(version))
        {
            return null;
        }

        string formatted = FormatVersionSuffix(version);
        // The first matching entry wins when a version appears more than once.
        ChangelogEntry? entry = ParseChangelog(markdown).FirstOrDefault(e => string.Equals(e.Label, formatted, System.StringComparison.OrdinalIgnoreCase) || string.Equals(e.Label, version, System.StringComparison.OrdinalIgnoreCase));
        if (entry is not null)
        {
            return new ChangelogEntry(formatted, entry.Groups);
        }

        return null;
    }

    /// <summary>
    /// Turns a four-part version whose last part is 1 to 26 into the form with that part as a
    /// lower-case letter (a=1). Anything else is returned unchanged.
    /// </summary>
    public static string FormatVersionSuffix(string version)
    {
        string[] parts = version.Split('.');
        if (parts.Length != 4 || !int.TryParse(parts[3], out int n) || n < 1 || n > 26)
        {
            return version;
        }

        string prefix;
        // The third part is kept unless the first part differs from the table value and the third
        // part equals it. In that case only the first two parts are used.
        if (parts[0] == StringTable.LoadString50() || parts[2] != StringTable.LoadString50())
        {
            prefix = $"{parts[0]}{StringTable.LoadString67()}{parts[1]}{StringTable.LoadString67()}{parts[2]}";
        }
        else
        {
            prefix = parts[0] + StringTable.LoadString67() + parts[1];
        }

        // 97 is 'a', so revision 3 gives 97 + 3 - 1 = 99, which is 'c'.
        return $"{prefix}{(char)(97 + n - 1)}";
    }

    /// <summary>
    /// The first three parts of a four-part version, or the input unchanged when it does not
    /// have exactly four parts.
    /// </summary>
    public static string TrimRevision(string version)
    {
        string[] parts = version.Split('.');
        return parts.Length != 4 ? version : string.Join('.', parts.Take(3));
    }

    public static string FormatCountMessage(int? count, bool alternate)
    {
        if (!count.HasValue)
        {
            return alternate ? StringTable.aeN() : StringTable.aem();
        }

        return $"{StringTable.aen()}{count.GetValueOrDefault()}{StringTable.aeO()}";
    }

    public static string FormatLocation(string path, bool primary = true)
    {
        return $"{StringTable.aeo()}{(primary ? StringTable.LoadString124() : StringTable.aeP())}{StringTable.aep()}{path.TrimEnd('\\', '/')}{StringTable.LoadString324()}";
    }

    private static string? ReadString(string propertyName, JsonElement root)
    {
        // A whitespace-only value passes the length test, so it comes back as an empty string, not
        // null.
        if (root.TryGetProperty(propertyName, out JsonElement value) && value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 } text)
        {
            return text.Trim();
        }

        return null;
    }

    internal static string CleanMarkdown(string s)
    {
        return Regex.Replace(s.Trim(), StringTable.aeU(), StringTable.aeu()).Replace(StringTable.aeV(), StringTable.LoadString124())
            .Trim();
    }

    private static void FlushEntry(List<ChangelogEntry> entries, ref string? label, List<(string?, List<string>)> sections, ref string? sub, ref List<string>? items)
    {
        if (label == null)
        {
            return;
        }

        // Sections are added only with an item, so this filter drops nothing today. An entry left
        // with no groups is not added at all.
        List<ReleaseSection> groups = sections.Where(g => g.Item2.Count > 0).Select(g => new ReleaseSection(g.Item1, g.Item2)).ToList();
        if (groups.Count > 0)
        {
            entries.Add(new ChangelogEntry(label, groups));
        }

        // The caller's state is passed by ref so that it is reset here ready for the next heading.
        label = null;
        sections.Clear();
        sub = null;
        items = null;
    }

    /// <summary>
    /// One sub-heading group of bullets within a changelog entry. A sub-heading with no
    /// bullets never becomes a group.
    /// </summary>
    public sealed record ReleaseSection(string? Heading, IReadOnlyList<string> Items);

    /// <summary>
    /// One top-level heading of the changelog and the groups under it.
    /// </summary>
    public sealed record ChangelogEntry(string Label, IReadOnlyList<ReleaseSection> Groups);
}
