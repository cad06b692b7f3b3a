/*
 * Turns a JSON array of transcript entries into ClearanceMessage records and builds JSON strings
 * for clearance pages and records. ParseUplinkMessages walks each entry, filters it through the
 * shared seen set, the callsign and the source-kind check, and then hands the text to
 * SplitPrefixedText and ParseUplinkKind. ProcedureState is a separate holder of lists for phases,
 * lines, prompts and checklist data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using App.Text;
using ZalmeVex.Core;

namespace Aircraft.CabinSound;

/// <summary>Extracts clearances from radio transcript entries and classifies them by the
/// vertical instruction they carry.</summary>
public static class UplinkParser
{
    // ---- Extraction (pure string → pure records) ------------------------------------------

    /// <summary>Splits a transcript line into its optional phase prefix and its body.</summary>
    public static (string? Phase, string Body) SplitPrefixedText(string text)
    {
        var t = text.Trim();
        // When the pattern does not match, the whole trimmed line is the body with no phase. When
        // it matches, group 2 is the body.
        var m = Regex.Match(t, StringTable.PhasePrefixPattern(), RegexOptions.Singleline);
        if (!m.Success) return (null, t);
        // An empty first group maps to a null phase, so callers never see an empty-string phase.
        return (m.Groups[1].Value.Length > 0 ? m.Groups[1].Value : null, m.Groups[2].Value.Trim());
    }

    /// <summary>
    /// Built once and shared by all calls. IgnoreCase applies here, but the input is already
    /// uppercased at the call site.
    /// </summary>
    private static readonly Regex altitudeRegex = new(StringTable.AltitudePattern(), RegexOptions.IgnoreCase);

    /// <summary>Classify a clearance body and pick out its altitude, if any.</summary>
    public static (UplinkKind Kind, int? Altitude) ParseUplinkKind(string text)
    {
        // The text is uppercased and normalized before any test, so every prefix and pattern check
        // below runs on the same normalized form.
        var t = Regex.Replace(text.ToUpperInvariant(), StringTable.NormalizePattern(), StringTable.LoadString77()).Trim();
        int? alt = null;
        // A match in the first group is scaled by 100, so 350 yields 35000. A match in the second
        // group is taken as feet as it stands.
        var am = altitudeRegex.Match(t);
        if (am.Success)
            alt = am.Groups[1].Success
                ? int.Parse(am.Groups[1].Value, CultureInfo.InvariantCulture) * 100
                : int.Parse(am.Groups[2].Value, CultureInfo.InvariantCulture);

        // Unable, standby and deferred win before any altitude check and keep whatever altitude
        // was found. Only after them does a missing altitude force Other with a null altitude.
        if (t.StartsWith(StringTable.UnablePrefix())) return (UplinkKind.Unable, alt);
        if (t.StartsWith(StringTable.StandbyPrefix())) return (UplinkKind.Standby, alt);
        if (t.Contains(StringTable.DeferredMarker()) || t.StartsWith(StringTable.DeferredPrefix())) return (UplinkKind.Deferred, alt);
        if (alt is null) return (UplinkKind.Other, null);
        // The first matching pattern wins, in the order climb, descend, maintain. Text with an
        // altitude that matches none of them is Other and keeps the altitude.
        if (Regex.IsMatch(t, StringTable.ClimbPattern())) return (UplinkKind.Climb, alt);
        if (Regex.IsMatch(t, StringTable.DescendPattern())) return (UplinkKind.Descend, alt);
        if (Regex.IsMatch(t, StringTable.MaintainPattern())) return (UplinkKind.Maintain, alt);
        return (UplinkKind.Other, alt);
    }

    /// <summary>Parse one transcript array → 0–N <see cref="ClearanceMessage"/>s. Entries are
    /// de-duped by their id across calls through <paramref name="seen"/>.</summary>
    public static List<ClearanceMessage> ParseUplinkMessages(string json, TimeSpan stamp, string? ourCallsign, HashSet<string> seen)
    {
        var result = new List<ClearanceMessage>();
        // JsonDocument.Parse throws on malformed JSON. A root that is not an array yields an empty
        // list.
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return result;

        foreach (var el in doc.RootElement.EnumerateArray())
        {
            // Without an id property, the entry's raw JSON text serves as its key.
            var id = el.TryGetProperty(StringTable.IdKey(), out var i) ? i.ToString() : el.ToString();
            // The id is recorded before the filters below. An entry skipped for its sender, source
            // kind or empty body stays in seen and is never reconsidered on later calls.
            if (!seen.Add(id)) continue;

            var from = el.TryGetProperty(StringTable.FromKey(), out var f) ? f.GetString() ?? StringTable.LoadString124() : StringTable.LoadString124();
            if (ourCallsign is not null && from.Equals(ourCallsign, StringComparison.OrdinalIgnoreCase))
                continue;                                                         // our own transmission
            // Only a string-valued source kind different from the received kind excludes an entry.
            // A missing field or one of another type lets it through.
            if (el.TryGetProperty(StringTable.SourceKindKey(), out var fk) && fk.ValueKind == JsonValueKind.String && fk.GetString() is { } fks && fks != StringTable.ReceivedKind())
                continue;

            var raw = el.TryGetProperty(StringTable.TextKey(), out var x) ? x.GetString() ?? StringTable.LoadString124() : StringTable.LoadString124();
            var (phase, body) = SplitPrefixedText(raw);
            if (body.Length == 0) continue;

            // A string phase field on the entry overrides the phase taken from the text prefix.
            var phaseNow = el.TryGetProperty(StringTable.PhaseKey(), out var ph) && ph.ValueKind == JsonValueKind.String
                ? ph.GetString() : phase;
            // A distance that is missing or does not fit Int32 becomes null.
            int? distNm =
                el.TryGetProperty(StringTable.DistanceKey(), out var d) && d.TryGetInt32(out var dv) ? dv : null;
            var (kind, alt) = ParseUplinkKind(body);

            result.Add(new ClearanceMessage(stamp, from, body, distNm, phaseNow, kind, alt));
        }
        return result;
    }

    // ---- Line shaping ----------------------------------------------------------------------

    /// <summary>The page request for a clearance, carrying its flight level.</summary>
    public static string BuildPageRequest(string body, int altFt) =>
        JsonSerializer.Serialize(new
        {
            body,
            t = StringTable.ClearanceLabel(),
            atc = new
            {
                level = StringTable.LoadString75() + (altFt / 100).ToString(StringTable.LoadString76()),
                hold1 = StringTable.HoldPlaceholder(),
                hold2 = StringTable.HoldPlaceholder(),
                hold3 = StringTable.LoadString124(),
                cb1 = StringTable.SlotPlaceholder(),
                cb2 = StringTable.SlotPlaceholder(),
                cb3 = StringTable.SlotPlaceholder(),
                cb4 = StringTable.SlotPlaceholder(),
                cb5 = StringTable.SlotPlaceholder()
            },
            scratch = StringTable.LoadString124()
        });

    /// <summary>A clearance record as JSON.</summary>
    public static string SerializeRecord(string body, int altFt, string fourLetter) =>
        JsonSerializer.Serialize(new { body, altFt, fourLetter });
}

/// <summary>The procedure state: phases, lines, approach prompts and checklist events.</summary>
public sealed class ProcedureState
{
    /// <summary>
    /// The properties are get-only and start as empty collections, so they are never null. Callers
    /// fill and clear their contents in place.
    /// </summary>
    public List<global::App.Efb.PhaseTransition> Phases { get; } = new();
    public List<CalloutMessage> Lines { get; } = new();
    public List<ApproachCallout> ApproachPrompts { get; } = new();
    public List<Reminder> ChecklistEvents { get; } = new();
    /// <summary>
    /// The dictionary is keyed by string, so adding a key that already exists throws, while the
    /// indexer replaces the existing stage.
    /// </summary>
    public Dictionary<string, ZalmeVex.Core.ChecklistStage> ChecklistOutcome { get; } = new();
    public List<FoCommand> FoCommands { get; } = new();
    public List<FoFailure> FoFailures { get; } = new();

    public List<global::Advisories.StepEvent> StepEvents { get; } = new();
    public List<global::Advisories.TimedRecord> StepActions { get; } = new();

    public List<global::App.Efb.LaunchRecord> CabinScenes { get; } = new();
}
