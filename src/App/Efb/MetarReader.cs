/*
 * Turns raw weather report text into structured values. ParseReport reads the first line of a
 * report token by token: each field is filled from the first token that fits it, and parsing stops
 * at certain marker tokens. It relies on TryParseFractionalSM and TryParseTempToken for visibility
 * and temperature groups, and on GetFlightCategory to grade the result. ParseAltimeter pulls one
 * pressure setting out of free text, including a normalized transcript form. GroupByStation splits
 * a multi-station response into one text per requested code. Every method is static and shares
 * only the read-only patterns and constants.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using App.Text;
using ZalmeVex.Core;

namespace App.Efb;

public static class MetarReader
{
    /// <summary>
    /// Hectopascals per inch of mercury, used both ways: Altimeter divides by it and
    /// MatchesPressure multiplies by it, so 29.92 inHg is about 1013 hPa.
    /// </summary>
    public const double HpaPerInHg = 33.8638866667;
    public const double MetersPerMile = 1609.344;
    public const string MetarUrl = "https://aviationweather.gov/api/data/metar?format=raw&ids=";
    public const string TafUrl = "https://aviationweather.gov/api/data/taf?format=raw&ids=";

    /// <summary>
    /// Built once and shared by all calls to ParseReport. The wind groups are direction, speed,
    /// optional gust and unit; the cloud groups are coverage, height in hundreds of feet and an
    /// optional suffix.
    /// </summary>
    private static readonly Regex WindPattern = new(StringTable.SZ());
    private static readonly Regex CloudPattern = new(StringTable.Sz());
    private static readonly Regex GroupPattern = new(StringTable.sA());

    public static Altimeter? ParseAltimeter(string text)
    {
        // Null, empty or blank text gives null rather than an Altimeter.
        if (string.IsNullOrWhiteSpace(text)) return null;
        var upper = text.ToUpperInvariant();
        var norm = FlightApi.NormalizeTranscript(text).ToUpperInvariant();
        norm = Regex.Replace(norm, StringTable.SG(), StringTable.LoadString67());
        norm = Regex.Replace(norm, StringTable.Sg(), StringTable.LoadString67());
        norm = Regex.Replace(norm, StringTable.SH(), StringTable.LoadString124());
        // The uppercased raw text is tried before the normalized transcript, and hPa before inHg
        // within each, so the first acceptable match wins.
        foreach (var src in new[] { upper, norm })
        {
            var q = Regex.Match(src, StringTable.Sh());
            if (!q.Success) q = Regex.Match(src, StringTable.SI());
            // A hPa reading counts only if its cleaned digits parse as an integer from 900 to
            // 1080. Otherwise the search goes on to the inHg patterns.
            if (q.Success && double.TryParse(Regex.Replace(q.Groups[1].Value, StringTable.Nz(), StringTable.LoadString124()), NumberStyles.Integer, CultureInfo.InvariantCulture, out var qh) && qh >= 900 && qh <= 1080)
                return new Altimeter(qh, true);
            var a = Regex.Match(src, StringTable.Si());
            if (!a.Success) a = Regex.Match(src, StringTable.SJ());
            if (a.Success)
            {
                var whole = Regex.Replace(a.Groups[1].Value, StringTable.Nz(), StringTable.LoadString124());
                var frac = Regex.Replace(a.Groups[2].Value, StringTable.Nz(), StringTable.LoadString124());
                // The whole and fractional groups are joined with a separator and read as one
                // number, kept only from 27.5 to 31.5. For example, 29 and 92 give 29.92.
                if (double.TryParse(whole + StringTable.LoadString67() + frac, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v >= 27.5 && v <= 31.5)
                    return new Altimeter(v, false);
            }
        }
        return null;
    }

    public static MetarReport ParseReport(string? metar)
    {
        // Blank input returns an empty report, leaving Valid unset.
        if (string.IsNullOrWhiteSpace(metar)) return new MetarReport();
        // Only the first line is read, so any later lines are ignored.
        var raw = metar.Split('\n')[0].Trim();
        var tokens = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0) return new MetarReport();

        string? station = null, time = null, visText = null;
        int? wdir = null, wspd = null, wgst = null, temp = null, dew = null;
        bool wvar = false, calm = false, cavok = false, skyClear = false, qhHpa = false;
        double? visMiles = null, qnh = null;
        var weather = new List<string>();
        var layers = new List<CloudLayer>();

        for (var i = 0; i < tokens.Length; i++)
        {
            var tok = tokens[i];
            // Parsing stops at any of these marker tokens, so nothing after them fills a field.
            if (tok == StringTable.Sj()) break;
            if (tok == StringTable.SK() || tok == StringTable.Sk() || tok == StringTable.SL() || tok == StringTable.Sl() || tok == StringTable.SM()) break;
            if (i == 0 && (tok == StringTable.Sm() || tok == StringTable.SN())) continue;

            if (station == null && Regex.IsMatch(tok, StringTable.Sn()))
            {
                station = tok;
                continue;
            }
            if (time == null && Regex.IsMatch(tok, StringTable.SO()))
            {
                // Keeps the four characters after the first two and appends a fixed suffix.
                time = tok.Substring(2, 4) + StringTable.So();
                continue;
            }
            if (tok == StringTable.SP() || tok == StringTable.Sp()) continue;
            // Only the first wind group is used. After a speed or calm is set, later tokens skip
            // this test.
            if (wspd == null && !calm)
            {
                var wm = WindPattern.Match(tok);
                if (wm.Success)
                {
                    // Speeds and gusts are scaled by 1.94384 when the unit group equals that
                    // entry, so 10 becomes 19 after rounding.
                    var factor = wm.Groups[4].Value == StringTable.SQ() ? 1.94384 : 1.0;
                    var speed = (int)Math.Round(int.Parse(wm.Groups[2].Value, CultureInfo.InvariantCulture) * factor);
                    wvar = wm.Groups[1].Value == StringTable.rP();
                    // Calm needs a fixed direction equal to that entry and a speed that rounds to
                    // zero. Direction then stays null and speed is 0.
                    if (!wvar && wm.Groups[1].Value == StringTable.LoadString76() && speed == 0)
                    {
                        calm = true; wspd = 0; continue;
                    }
                    wdir = wvar ? (int?)null : int.Parse(wm.Groups[1].Value, CultureInfo.InvariantCulture);
                    wspd = speed;
                    if (wm.Groups[3].Success) wgst = (int)Math.Round(int.Parse(wm.Groups[3].Value, CultureInfo.InvariantCulture) * factor);
                    continue;
                }
            }
            if (Regex.IsMatch(tok, StringTable.Sq())) continue;
            if (tok == StringTable.rq())
            {
                cavok = true;
                // This token sets visibility to 10 miles, and the report's SkyClear flag becomes
                // true as well.
                visMiles = 10;
                visText = StringTable.rq();
                continue;
            }
            if (tok == StringTable.SR() || tok == StringTable.Sr() || tok == StringTable.SS() || tok == StringTable.Ss())
            {
                skyClear = true;
                continue;
            }
            if (visMiles == null && tok.EndsWith(StringTable.ST()))
            {
                // The previous token is passed in so a separate whole-number part can join the
                // fraction. Blank text stands in for the first token.
                if (TryParseFractionalSM(tok, i > 0 ? tokens[i - 1] : StringTable.LoadString124(), out var miles, out var text))
                {
                    visMiles = miles; visText = text; continue;
                }
            }
            // Metric visibility is read only after wind (or calm), so numeric tokens earlier in
            // the line are not taken as visibility.
            if (visMiles == null && (wspd != null || calm) && Regex.IsMatch(tok, StringTable.St()))
            {
                var m = int.Parse(tok, CultureInfo.InvariantCulture);
                // 9999 maps to 6.3 miles; other values are converted from metres, so 1600 gives
                // about 0.99. Text for 3000 is 3 with the thousands suffix, and for 1500 it is
                // 1500 with the metre suffix.
                visMiles = m == 9999 ? 6.3 : (m / MetersPerMile);
                visText = m == 9999 ? StringTable.SV() : (m >= 1000 && m % 1000 == 0 ? $"{m / 1000}{StringTable.Su()}" : $"{m}{StringTable.SU()}");
                continue;
            }
            // Skips a whole-number token when the next token is a fraction. TryParseFractionalSM
            // then reads it through its prev argument, so it is not counted twice.
            if (Regex.IsMatch(tok, StringTable.Sv()) && i + 1 < tokens.Length && tokens[i + 1].Contains('/') && tokens[i + 1].EndsWith(StringTable.ST()))
            {
                continue;
            }

            var cm = CloudPattern.Match(tok);
            if (cm.Success)
            {
                var coverage = cm.Groups[1].Value;
                // Height is the group times 100, so 025 gives 2500 ft. Only the three listed
                // coverages mark a layer as a ceiling.
                layers.Add(new CloudLayer(coverage, int.Parse(cm.Groups[2].Value, CultureInfo.InvariantCulture) * 100, coverage == StringTable.SW() || coverage == StringTable.Sw() || coverage == StringTable.SX(), cm.Groups[3].Success ? cm.Groups[3].Value : null));
                continue;
            }
            var gm = GroupPattern.Match(tok);
            // A token matching the group pattern is kept as weather only when group 2 matched or
            // group 3 is non-empty.
            if (gm.Success && (gm.Groups[2].Success || gm.Groups[3].Value.Length > 0))
            {
                weather.Add(tok);
                continue;
            }
            // Temp/dewpoint like 18/M02.
            if (temp == null && tok.Contains('/') && !tok.EndsWith(StringTable.ST()))
            {
                var td = tok.Split('/');
                // The first half must parse for the token to count. A dewpoint half that fails to
                // parse leaves dew null but keeps the temperature.
                if (td.Length == 2 && TryParseTempToken(td[0], out var t))
                {
                    temp = t;
                    if (TryParseTempToken(td[1], out var d)) dew = d;
                    continue;
                }
            }
            // Altimeter.
            if (qnh == null)
            {
                string p;
                if (Regex.IsMatch(tok, StringTable.Sx()))
                {
                    p = tok;
                    var v = int.Parse(p.Substring(1, p.Length - 1), CultureInfo.InvariantCulture);
                    // Values outside the accepted ranges leave qnh null, so a later token can
                    // still supply it. For example, A2992 gives 29.92 with qhHpa false.
                    if (tok[0] == 'Q' && v >= 900 && v <= 1100) { qnh = v; qhHpa = true; }
                    else if (tok[0] == 'A')
                    {
                        var inhg = v / 100.0;
                        if (inhg >= 26 && inhg <= 32.5) { qnh = v / 100.0; qhHpa = false; }
                    }
                }
            }
        }

        // Lowest ceiling-layer height, or null when no layer is a ceiling, because Min over
        // nullable values returns null for an empty sequence.
        var help = layers.Where(l => l.Ceiling).Select(l => (int?)l.HeightFt).Min();
        return new MetarReport
        {
            Valid = true,
            Raw = raw,
            Station = station,
            Time = time,
            WindDirection = wdir,
            WindVariable = wvar,
            WindSpeedKt = wspd,
            WindGustKt = wgst,
            Calm = calm,
            VisibilityMiles = visMiles,
            VisibilityText = visText,
            Cavok = cavok,
            Weather = weather,
            Layers = layers,
            SkyClear = skyClear || cavok,
            CeilingFt = help,
            TemperatureC = temp,
            DewpointC = dew,
            Qnh = qnh,
            QnhIsHpa = qhHpa,
            Category = GetFlightCategory(visMiles, help)
        };
    }

    private static bool TryParseFractionalSM(string token, string prev, out double miles, out string text)
    {
        miles = 0; text = StringTable.LoadString124();
        // Drops the last two characters, then one leading P or M.
        var raw = token[..^2];
        if (raw.StartsWith('P') || raw.StartsWith('M')) raw = raw[1..];
        if (raw.Length == 0) return false;
        var slash = raw.IndexOf('/');
        if (slash < 0)
        {
            if (!int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var whole)) return false;
            miles = whole;
            text = raw + StringTable.SY();
            return true;
        }
        if (!int.TryParse(raw[..slash], NumberStyles.None, CultureInfo.InvariantCulture, out var num)) return false;
        // A zero denominator is rejected before dividing.
        if (!int.TryParse(raw[(slash + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var den) || den == 0) return false;
        var whole2 = 0.0;
        var prefix = StringTable.LoadString124();
        var prevLen = prev.Length;
        // Only a previous token of one or two digits counts as a whole part. For example, a
        // previous 1 with 1/2 gives 1.5 miles, and its text keeps the 1 with a separator.
        if (prevLen > 0 && prevLen <= 2 && int.TryParse(prev, NumberStyles.None, CultureInfo.InvariantCulture, out var w))
        {
            whole2 = w;
            prefix = prev + StringTable.LoadString77();
        }
        miles = whole2 + (double)num / den;
        text = prefix + raw + StringTable.SY();
        return true;
    }

    private static bool TryParseTempToken(string tok, out int valueC)
    {
        valueC = 0;
        if (tok.Length == 0) return false;
        var sign = tok[0] == 'M' ? -1 : 1;
        var num = tok[0] == 'M' ? tok[1..] : tok;
        // Allows one or two digits after an optional M. NumberStyles.None rejects signs and
        // spaces, so M02 gives -2.
        if (num.Length > 2 || num.Length == 0) return false;
        if (!int.TryParse(num, NumberStyles.None, CultureInfo.InvariantCulture, out var n)) return false;
        valueC = sign * n;
        return true;
    }

    public static FlightCategory GetFlightCategory(double? visMiles, int? ceilingFt)
    {
        if (visMiles == null && ceilingFt == null) return FlightCategory.Unknown;
        // A missing value is replaced by one high enough never to lower the category. For example,
        // null visibility with an 800 ft ceiling gives IFR.
        var v = visMiles ?? 99;
        var c = ceilingFt ?? 99000;
        if (v < 1 || c < 500) return FlightCategory.LIFR;
        if (v < 3 || c < 1000) return FlightCategory.IFR;
        // MVFR uses inclusive limits while the lower categories use strict ones, so exactly 3
        // miles or 1000 ft is MVFR.
        if (v <= 5 || c <= 3000) return FlightCategory.MVFR;
        return FlightCategory.VFR;
    }

    public static List<(string Icao, string Raw)> GroupByStation(string text, IEnumerable<string> icaos)
    {
        // Codes are trimmed, uppercased, deduplicated and dropped if shorter than 3 characters.
        // This also keeps ToDictionary from seeing a duplicate key.
        var order = icaos.Select(i => i.Trim().ToUpperInvariant()).Where(i => i.Length >= 3).Distinct().ToList();
        var found = order.ToDictionary(i => i, _ => StringTable.LoadString124());
        var current = (string?)null;
        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine.TrimEnd('\r', ' ');
            if (line.Length == 0) continue;
            // Skips these leading tokens so a line is matched by its first remaining token.
            var first = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(t => t != StringTable.Sm() && t != StringTable.SN() && t != StringTable.GetString3746() && t != StringTable.GetString3747() && t != StringTable.Sp());
            if (first != null && found.ContainsKey(first))
            {
                current = first;
                // A line starting with a requested code begins that station's text, or is appended
                // with a separator if the code was already seen.
                found[first] = found[first].Length == 0 ? line : found[first] + StringTable.LoadString218() + line;
            }
            else if (current != null)
            {
                // Lines that don't start with a code continue the last matched station; lines
                // before any match are dropped.
                found[current] += StringTable.Sy() + line.Trim();
            }
        }
        // Results follow the requested order, and stations never seen keep their initial text.
        return order.Select(i => (i, found[i])).ToList();
    }
}
