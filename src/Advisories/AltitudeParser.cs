/*
 * Turns altitude inputs into feet rounded to hundreds: a flight level read from free text, a metre
 * value, or a JSON navdata record. ResolveAltitude prefers the text over the navdata and remembers
 * the last key and altitude it returned, so an unchanged repeat yields null until Reset clears
 * that memory.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using App.Text;

namespace Advisories;

public sealed class AltitudeParser {
    private static readonly Regex FlightLevelPattern = new(
        StringTable.ace(),
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly string[] DigitWords = [
        StringTable.acF(), StringTable.acf(), StringTable.acG(), StringTable.acg(), StringTable.acH(),
        StringTable.ach(), StringTable.acI(), StringTable.aci(), StringTable.acJ(), StringTable.acj()];

    /// <summary>
    /// Digit tokens are appended as written, the acc token appends the WI text, and any DigitWords
    /// token appends its index; tokens are upper-cased first, so only upper-case DigitWords entries
    /// can match. If the collected text is 120, level 120 lies in 30..240 and 12000 is returned;
    /// 25, 250 or a number too long for int give null.
    /// </summary>
    public static double? ParseFlightLevel(string s) {
        if (string.IsNullOrWhiteSpace(s)) return null;

        var tab = FlightLevelPattern.Match(s);

        if (!tab.Success) return null;

        var replace = StringTable.LoadString124();

        foreach (var token in Regex.Split(
                     tab.Groups[1].Value.Trim().ToUpperInvariant(), StringTable.Nz())) {
            if (token.Length == 0) continue;

            if (token.All(char.IsDigit)) replace += token;
            else if (token == StringTable.acc()) replace += StringTable.WI();
            else {
                var digit = Array.IndexOf(DigitWords, token);
                if (digit >= 0) replace += digit;
            }
        }

        if (!int.TryParse(replace, out var feet)) return null;

        if (feet is < 30 or > 240) return null;

        return feet * 100.0;
    }

    public static double? MetersToRoundedFeet(double s) {
        // With s = 3000, s * 3.28084 is 9842.52; dividing by 100 gives 98.4, which rounds to 98
        // (ties go to even), so the result is 9800. NaN fails the range test and gives null.
        var c = Math.Round(s * 3.28084 / 100) * 100;

        if (c is not (>= 3000 and <= 18000)) return null;

        return c;
    }

    public static double? PickValidAltitude(double arrival, double alt) {
        // alt is tried before arrival: with alt 0 (0 ft, out of range) and arrival 3500 (11482.9
        // rounds to 11500), the result is 11500.
        foreach (var feet in new[] { alt, arrival }) {
            var c = Math.Round(feet * 3.28084 / 100) * 100;

            if (c is >= 3000 and <= 24000) return c;
        }

        return null;
    }

    public static (string Icao, double arrival, double alt)? ParseNavDataJson(string s) {
        try {
            using var document = JsonDocument.Parse(s);

            var task = document.RootElement;

            if (task.ValueKind != JsonValueKind.Object || !task.TryGetProperty(StringTable.vb(), out var icaoValue)
                || icaoValue.ValueKind != JsonValueKind.String)
                return null;

            var icao = icaoValue.GetString().Trim().ToUpperInvariant();
            // Missing or non-numeric fields read as 0, so the record is kept when either number is
            // positive; only JsonException is caught.
            if (icao.Length == 0
                || (GetNumber(StringTable.acD(), task) <= 0 && GetNumber(StringTable.acd(), task) <= 0))
                return null;

            return (icao, GetNumber(StringTable.acD(), task), GetNumber(StringTable.acd(), task));
        } catch (JsonException) {
            return null;
        }
    }

    private static double GetNumber(string s, JsonElement task)
        => task.TryGetProperty(s, out var value) && value.ValueKind == JsonValueKind.Number
            ? value.GetDouble()
            : 0;

    private string lastKey;
    private double lastAltitude;

    public (double Altitude, string Source)? ResolveAltitude(
        string key, string text, (double arrival, double alt)? navdata) {
        if (string.IsNullOrWhiteSpace(key)) return null;

        (double, string)? found = ParseFlightLevel(text) is { } level ? (level, StringTable.jB())
            : navdata is { } nav && PickValidAltitude(nav.arrival, nav.alt) is { } picked
                ? (picked, StringTable.acE())
                : null;

        if (found is not { } result) return null;

        // Only the latest result is remembered, so key A, then B, then A again with the same
        // altitudes returns all three.
        if (lastKey == key && lastAltitude == result.Item1) return null;

        lastKey = key;
        lastAltitude = result.Item1;
        return result;
    }

    public void Reset() {
        lastKey = null;
        lastAltitude = 0;
    }

    public bool MatchesLast(string s) => s != null && lastKey == s;
}
