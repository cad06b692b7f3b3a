/*
 * Parses JSON text from airport, ATIS and VATSIM feeds into tuples, lists and dictionaries. Each
 * parser reads the whole string with JsonDocument, returns null or an empty collection when the
 * JSON is malformed, and skips elements of the wrong kind instead of failing. ParseAtisDirectory
 * builds a case-insensitive map, and LookupAtis then probes it with up to three keys in a fixed
 * order. ClassifyStatus reduces a status string to one of two values. MainActionChecks holds a
 * predicate over MainAction states.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using App.Text;

namespace Advisories;

/// <summary>Endpoint URLs and parsers for the airport, ATIS and VATSIM feeds.</summary>
public static class FeedParser {

	public const string AviationWeatherUrl = "https://aviationweather.gov/api/data/airport?format=json&ids=";

	public const string AtisUrl = "https://atis.info/api/";

	public const string VatsimDataUrl = "https://data.vatsim.net/v3/vatsim-data.json";

	// ========================================================================
	// MARK: - Airport coordinates
	// ========================================================================

	public static (double Lat, double Lon, double? Elev)? ParseCoordinates(string json) {
		// The document is declared outside the try so that only parsing is guarded, and the using
		// block below owns its disposal.
		JsonDocument doc;
		try {
			doc = JsonDocument.Parse(json);
		} catch (JsonException) {
			return null;
		}
		using (doc) {
			JsonElement root = doc.RootElement;
			// A top-level array is accepted, but only its first element is used; an empty array
			// yields null.
			if (root.ValueKind == JsonValueKind.Array) {
				if (root.GetArrayLength() == 0) return null;
				root = root[0];
			}
			if (root.ValueKind != JsonValueKind.Object) return null;
			// A result needs both coordinates; elevation is optional and stays null when it is
			// missing or unparsable.
			double? lat = ReadNumber(StringTable.oH());
			double? lon = ReadNumber(StringTable.oh());
			return lat is { } la && lon is { } lo
				? (la, lo, ReadNumber(StringTable.agA()))
				: null;

			// JSON numbers are taken directly, and strings are parsed with the invariant culture,
			// so the text "12.5" gives 12.5 on any machine locale; any other kind gives null.
			double? ReadNumber(string key) {
				if (!root.TryGetProperty(key, out JsonElement value)) return null;
				if (value.ValueKind == JsonValueKind.Number) return value.GetDouble();
				if (value.ValueKind != JsonValueKind.String
					|| !double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
					return null;
				return parsed;
			}
		}
	}

	// ========================================================================
	// MARK: - ATIS
	// ========================================================================

	/// <summary>Picks the entry for the requested mode (the first entry otherwise)
	/// and returns its status and text.</summary>
	public static (string Letter, string? Lines)? ParseAtisInfo(string json, bool departure = true) {
		JsonDocument doc;
		try {
			doc = JsonDocument.Parse(json);
		} catch (JsonException) {
			return null;
		}
		using (doc) {
			if (doc.RootElement.ValueKind != JsonValueKind.Array) return null;
			// Only objects that carry the status property count as candidates.
			List<JsonElement> candidates = doc.RootElement.EnumerateArray()
				.Where(s => s.ValueKind == JsonValueKind.Object && s.TryGetProperty(StringTable.aga(), out _))
				.ToList();
			if (candidates.Count == 0) return null;
			// FirstOrDefault on a struct yields default(JsonElement), whose ValueKind is
			// Undefined; the next line tests for that to fall back to the first candidate.
			JsonElement selected = candidates.FirstOrDefault(s => s.TryGetProperty(StringTable.ne(), out var l)
				&& l.GetString() == (departure ? StringTable.GetString3836() : StringTable.GetString3835()));
			if (selected.ValueKind == JsonValueKind.Undefined) selected = candidates[0];
			string status = selected.GetProperty(StringTable.aga()).GetString() ?? StringTable.LoadString124();
			string? lines = selected.TryGetProperty(StringTable.agB(), out var t)
				? t.GetString()
				: null;
			// An empty status means no usable entry, so null is returned even when text exists.
			return status.Length > 0
				? (status, lines)
				: null;
		}
	}

	/// <summary>ATIS text and letter per station, keyed case-insensitively.</summary>
	public static Dictionary<string, (string Lines, string? Letter)> ParseAtisDirectory(string json) {
		// The case-insensitive comparer lets LookupAtis, which upper-cases its code, still find
		// lower-case callsigns.
		Dictionary<string, (string, string?)> result = new(StringComparer.OrdinalIgnoreCase);
		try {
			using var doc = JsonDocument.Parse(json);
			JsonElement root = doc.RootElement;
			if (root.ValueKind != JsonValueKind.Object
				|| !root.TryGetProperty(StringTable.agb(), out var stations)
				|| stations.ValueKind != JsonValueKind.Array) {
				return result;
			}
			foreach (JsonElement s in stations.EnumerateArray()) {
				if (s.ValueKind != JsonValueKind.Object
					|| !s.TryGetProperty(StringTable.vN(), out var callsign))
					continue;
				string? facility = callsign.GetString();
				if (facility is null or { Length: 0 }) continue;
				if (!s.TryGetProperty(StringTable.agC(), out var status)
					|| status.ValueKind != JsonValueKind.Array) continue;
				// String items are trimmed, other items become StringTable.LoadString124(), and
				// empty pieces are dropped before joining with single spaces, so [" A ", "", "B"]
				// gives "A B".
				string line =
					string.Join(' ', status.EnumerateArray()
						.Select(n => n.ValueKind == JsonValueKind.String
							? (n.GetString() ?? StringTable.LoadString124()).Trim()
							: StringTable.LoadString124())
						.Where(n => n.Length > 0));
				// A station whose joined text is empty is left out of the map.
				if (line.Length == 0) continue;
				string? letter =
					s.TryGetProperty(StringTable.agc(), out var letterEl) && letterEl.ValueKind == JsonValueKind.String
						? letterEl.GetString() is { Length: > 0 } ltr ? ltr : null
						: null;
				// A later station with the same callsign, ignoring case, overwrites the earlier
				// one.
				result[facility] = (line, letter);
			}
		} catch (JsonException) {
		}
		return result;
	}

	/// <summary>Match a station for one airport: the code with the preferred suffix
	/// first, then the plain code, then the code with the other suffix.</summary>
	public static (string Lines, string? Letter)? LookupAtis(IReadOnlyDictionary<string, (string Lines, string? Letter)> list, string code, bool departure) {
		// Trimming and upper-casing happen before the candidate keys are built from the code.
		code = code.Trim().ToUpperInvariant();
		// Keys are tried in order: the first key inserts one of two suffix parts, picked by
		// departure; the second has no suffix part; the third inserts the other part. All three
		// end with agd().
		string[] candidates = [
			code + $"{StringTable.LoadString275()}{(departure ? StringTable.Ya() : StringTable.agD())}{StringTable.agd()}",
			code + StringTable.agd(),
			code + $"{StringTable.LoadString275()}{(departure ? StringTable.agD() : StringTable.Ya())}{StringTable.agd()}",
		];
		foreach (string c in candidates) {
			if (list.TryGetValue(c, out var hit)) return hit;
		}
		return null;
	}

	/// <summary>Text of the entry whose identifier matches the given code, or null.</summary>
	public static string? FindAtisText(string json, string code) {
		try {
			using var doc = JsonDocument.Parse(json);
			JsonElement root = doc.RootElement;
			if (root.ValueKind != JsonValueKind.Object
				|| !root.TryGetProperty(StringTable.age(), out var entries)
				|| entries.ValueKind != JsonValueKind.Array)
				return null;
			foreach (JsonElement entry in entries.EnumerateArray()) {
				if (entry.ValueKind != JsonValueKind.Object
					|| !entry.TryGetProperty(StringTable.vl(), out var id)
					|| id.ValueKind != JsonValueKind.String)
					continue;
				// Identifiers are compared after trimming and without regard to case. A matching
				// entry with missing or empty text does not end the search, so later entries are
				// still checked.
				if (!string.Equals(id.GetString()?.Trim(), code.Trim(), StringComparison.OrdinalIgnoreCase)
					|| !entry.TryGetProperty(StringTable.agb(), out var text)
					|| text.ValueKind != JsonValueKind.String)
					continue;
				string? value = text.GetString();
				if (value is { Length: > 0 }) return value.Trim();
			}
		} catch (JsonException) {
		}
		return null;
	}

	public static string ClassifyStatus(string? status) {
		// Returns agG() when the status is null, contains neither marker (agF() ignoring case,
		// agf() exactly), or contains XO() with an ordinal match; otherwise it returns agg().
		if (status == null
			|| (!status.Contains(StringTable.agF(), StringComparison.OrdinalIgnoreCase) && !status.Contains(StringTable.agf(), StringComparison.Ordinal))
			|| status.Contains(StringTable.XO()))
			return StringTable.agG();
		return StringTable.agg();
	}

	// ========================================================================
	// MARK: - VATSIM DataFeed
	// ========================================================================

	public static List<string> ParseAirportCodes(string json) {
		List<string> collected = [];
		try {
			using var doc = JsonDocument.Parse(json);
			JsonElement root = doc.RootElement;
			// This uses the same array unwrapping as ParseCoordinates, but an empty array yields
			// an empty list.
			if (root.ValueKind == JsonValueKind.Array) {
				if (root.GetArrayLength() == 0) return collected;
				root = root[0];
			}
			if (root.ValueKind != JsonValueKind.Object
				|| !root.TryGetProperty(StringTable.vC(), out var controllers)
				|| controllers.ValueKind != JsonValueKind.Array)
				return collected;
			foreach (JsonElement c in controllers.EnumerateArray()) {
				if (c.ValueKind != JsonValueKind.Object
					|| !c.TryGetProperty(StringTable.nd(), out var frequency))
					continue;
				string? freq = frequency.GetString();
				if (freq is null) continue;
				// The frequency is split on '/', and the pieces are trimmed with empty ones
				// dropped. A piece is kept only if it matches the agE() pattern and has not been
				// collected before, so a value shared by several controllers appears once.
				foreach (string piece in freq.Split('/').Select(s => s.Trim()).Where(s => s.Length > 0)) {
					if (Regex.IsMatch(piece, StringTable.agE())
						&& !collected.Contains(piece))
						collected.Add(piece);
				}
			}
		} catch (JsonException) {
		}
		// Sorting is numeric on the first match of the second pattern, with the string itself
		// breaking ties, so a value holding 9 comes before one holding 10, unlike plain string
		// order.
		return collected
			.OrderBy(value => int.Parse(Regex.Match(value, StringTable.GetString3834()).Value))
			.ThenBy(value => value)
			.ToList();
	}
}

public static class MainActionChecks {

	/// <summary>
	/// Returns true for every MainAction except Terminating, Standby and NextFlight.
	/// </summary>
	public static bool IsOngoingAction(ZalmeVex.Core.MainAction s) => s
		is not (ZalmeVex.Core.MainAction.Terminating or ZalmeVex.Core.MainAction.Standby
			or ZalmeVex.Core.MainAction.NextFlight);
}
