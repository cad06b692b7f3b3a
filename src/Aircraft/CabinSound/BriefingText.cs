/*
 * Builds spoken pilot briefings for take-off and approach as lists of sentences, and reads those
 * sentences through the LevelPhrases number-to-words helpers. TakeoffBriefing and ApproachBriefing
 * read a Briefing and PerformanceSettings, speak speeds through LabelledSpeed, SpokenAltitude and
 * SpokenNumber, and add one hazard sentence built by JoinPhrases from WindComponents output and a
 * hazard list. WeatherPhrases turns a METAR report into hazard phrases of the kind JoinPhrases
 * joins. FilterPhrases removes certain sentences by exact text, so it depends on the literal
 * wording the two briefing methods emit. Fragments gathers the constants, approach keywords,
 * autobrake labels and a range of spoken numbers into one sequence.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Advisories;
using App.Efb;
using App.Text;
using ZalmeVex.Core;

namespace Aircraft.CabinSound;

public static class BriefingText
{
    /// <summary>
    /// Fragments reads every literal string field of this class by reflection, so any const string
    /// added here also appears in that sequence.
    /// </summary>
    public const string NormalTakeoffIntro = "This will be a normal take-off from runway";
    public const string Flaps = "flaps";
    public const string RejectBelowEightyKnots = "Below eighty knots, we'll reject for any abnormality.";
    public const string RejectAboveEightyKnots = "From eighty knots to V one, we'll reject only for a warning, an engine failure, loss of directional control, or if the aircraft is unsafe to fly.";
    public const string RejectCallout = "I'll call reject, max brakes.";
    public const string AfterV1Continue = "After V one, we'll continue the take-off, get the aircraft airborne and stable if possible, then work the issue. After performing the necessary actions, we'll either continue to destination or come back for landing, whichever is in our best interest.";
    public const string DepartureIs = "Departure is the";
    public const string InitialAltitude = "Initial altitude";
    public const string AnyQuestions = "Any questions?";
    public const string WeGot = "We've got";
    public const string StayAlertDeparture = "So let's stay sharp on this departure.";
    public const string StayAlertApproach = "So let's stay sharp on this approach.";
    public const string And = "and";
    public const string Thunderstorms = "thunderstorms in the area";
    public const string LightRain = "light rain";
    public const string Rain = "rain";
    public const string HeavyRain = "heavy rain";
    public const string Drizzle = "drizzle";
    public const string LightSnow = "light snow";
    public const string Snow = "snow";
    public const string HeavySnow = "heavy snow";
    public const string LowVisibility = "low visibility";
    public const string LowCeilings = "low ceilings";
    public const string IcingConditions = "icing conditions";
    public const string Windshear = "windshear reported";
    public const string NoQuestions = "No questions.";
    public const string IlsApproachIntro = "This will be an ILS";
    public const string LdaApproachIntro = "This will be an LDA";
    public const string NdbApproachIntro = "This will be an NDB";
    public const string ApproachToRunwayIntro = "This will be an approach to runway";
    public const string ApproachIntro = "This will be an approach";
    public const string WillBeA = "This will be a";
    public const string ApproachToRunway = "approach to runway";
    public const string Runway = "runway";
    public const string Glideslope = "Glideslope";
    public const string Degrees = "degrees";
    public const string DecisionAltitudeMinimums = "Minimums, decision altitude";
    public const string MinimumDescentMinimums = "Minimums, minimum descent altitude";
    public const string ColdTemperatureCorrection = "It's cold, so we'll correct the minimums for temperature.";
    public const string VRef = "V ref";
    public const string ApproachSpeed = "approach speed";
    public const string ApproachClimbSpeed = "approach climb speed";
    public const string MissedApproachPublished = "Missed approach as published.";
    public const string MissedApproachClimbing = "Missed approach as published, climbing to";
    public const string GoAroundThrust = "If we go around, it's go-around thrust, flaps six, positive rate, gear up.";
    public const string Crosswind = "crosswind";
    public const string Tailwind = "tailwind";
    public const string KnotsFromRight = "knots from the right";
    public const string KnotsFromLeft = "knots from the left";
    public const string Knots = "knots";
    public const string Autobrake = "Autobrake";
    public const string Point = "point";
    public const string V1Word = "V one";
    public const string Rotate = "rotate";
    public const string V2Word = "V two";
    public const string FinalTakeoffSpeed = "final take-off speed";
    public const string TakeoffEpr = "take-off E P R";

    /// <summary>All distinct phrase fragments used anywhere in the briefing script.</summary>
    public static IEnumerable<string> Fragments =>
        typeof(BriefingText).GetFields()
            .Where(f => f.IsLiteral && f.FieldType == typeof(string))
            .Select(f => (string)f.GetRawConstantValue()!)
            .Concat(ApproachKeywords)
            .Concat(["autobrake 1", "autobrake 2", "autobrake 3", "autobrake off"])
            .Concat(WholeNumbers);

    /// <summary>
    /// ExpandWords matches tokens against these entries ignoring case and emits the entry's own
    /// casing; ApproachRunwayText uses the last entry as its runway text when no runway token is
    /// found.
    /// </summary>
    public static readonly string[] ApproachKeywords =
        ["ILS", "Localizer", "RNAV", "GPS", "LPV", "Approach is a", "RNAV", "LOC", "Approach is an RNAV to runway", "Approach is a visual"];

    /// <summary>Whole numbers used in briefings (100–199, then 21–60 without round tens).</summary>
    public static IEnumerable<string> WholeNumbers =>
        Enumerable.Range(100, 100).Select(SpokenNumber)
            .Concat(Enumerable.Range(21, 40).Where(n => n % 10 != 0).Select(LevelPhrases.IntegerToWords));

    /// <summary>
    /// Only valid for 100 to 199: the remainder goes through LevelPhrases.IntegerToWords, after
    /// "and" for 1 to 9. For example, 104 reads "one hundred and four".
    /// </summary>
    public static string SpokenNumber(int n)
    {
        // 100 gives the fixed "one hundred", while 145 gives remainder 45, which is appended
        // without "and".
        var remainder = n - 100;
        return remainder == 0
            ? "one hundred"
            : remainder >= 10
                ? "one hundred " + LevelPhrases.IntegerToWords(remainder)
                : "one hundred and " + LevelPhrases.IntegerToWords(remainder);
    }

    /// <summary>
    /// Rounds half up, like SpokenAltitude, to choose the separator: ("V one", 99.6) rounds to 100
    /// and reads "V one one hundred", but ("V one", 95) gets a comma, reading "V one, " and then
    /// the words for 95.
    /// </summary>
    internal static string LabelledSpeed(string prefix, double value) =>
        Math.Floor(value + 0.5) >= 100
            ? $"{prefix} {SpokenAltitude(value)}"
            : $"{prefix}, {SpokenAltitude(value)}";

    /// <summary>
    /// When context equals the string from StringTable.LoadString81(), the four reject sentences
    /// and the departure stay-sharp line are dropped. Otherwise the engine-out line and any
    /// glideslope line are dropped. Matching is exact, so the wording in TakeoffBriefing and
    /// ApproachBriefing must stay identical to these literals.
    /// </summary>
    public static List<string> FilterPhrases(string context, List<string> items) =>
        items.Where(item => context == StringTable.LoadString81()
            ? item != "Below eighty knots, we'll reject for any abnormality."
              && item != "From eighty knots to V one, we'll reject only for a warning, an engine failure, loss of directional control, or if the aircraft is unsafe to fly."
              && item != "I'll call reject, max brakes."
              && item != "After V one, we'll continue the take-off, get the aircraft airborne and stable if possible, then work the issue. After performing the necessary actions, we'll either continue to destination or come back for landing, whichever is in our best interest."
              && item != "So let's stay sharp on this departure."
            : item != "Worst case is engine out."
              && !item.StartsWith("Glideslope is")).ToList();

    public static List<string> TakeoffBriefing(Briefing info, PerformanceSettings speeds, double magVarEast)
    {
        var output = new List<string>();
        // The flaps setting is spelled digit by digit, and the sentence ends with a period whether
        // or not flaps are given.
        if (info.TakeoffRunway is { } runway)
            output.Add("This will be a normal take-off from runway " + LevelPhrases.ToOrdinalWords(runway) + (info.TakeoffFlaps is { } flaps ? $", flaps {LevelPhrases.SpellDigitString(flaps)}." : "."));

        // Any available speeds form one comma-joined sentence. With V1 = 142 and Vr = 145 only, it
        // is "V one " + SpokenNumber(142) + ", rotate " + SpokenNumber(145) + ".". Capitalize
        // matters only when EPR is the sole item, turning "take-off" into "Take-off".
        var speedBits = new List<string>();
        if (speeds.V1 is { } v1) speedBits.Add(LabelledSpeed("V one", v1));
        if (speeds.Vr is { } vr) speedBits.Add(LabelledSpeed("rotate", vr));
        if (speeds.V2 is { } v2) speedBits.Add(LabelledSpeed("V two", v2));
        // The EPR always gets two decimals: 1.4 is formatted as "1.40" and read as the words for
        // 1, "point", then the digits "40".
        if (speeds.TakeoffEpr is { } epr) speedBits.Add("take-off E P R " + SpokenValue(epr, 2));
        if (speedBits.Count > 0)
            output.Add(Capitalize(string.Join(", ", speedBits)) + ".");

        // These four sentences are added on every take-off briefing, and FilterPhrases removes
        // them by exact text.
        output.Add("Below eighty knots, we'll reject for any abnormality.");
        output.Add("From eighty knots to V one, we'll reject only for a warning, an engine failure, loss of directional control, or if the aircraft is unsafe to fly.");
        output.Add("I'll call reject, max brakes.");
        output.Add("After V one, we'll continue the take-off, get the aircraft airborne and stable if possible, then work the issue. After performing the necessary actions, we'll either continue to destination or come back for landing, whichever is in our best interest.");
        if (info.InitialAltitude is { } alt)
            output.Add("Initial altitude " + LevelPhrases.SpellRounded(alt) + ".");

        // Wind is resolved against the take-off runway using info.MagVarEast. JoinPhrases returns
        // null when there is no wind phrase and no hazard, so the stay-sharp sentence only follows
        // an actual hazard sentence.
        if (JoinPhrases(
                WindComponents(info.DepartureWeather, info.TakeoffRunway, info.MagVarEast),
                info.DepartureHazards) is { } hazard)
        {
            output.Add(hazard);
            output.Add("So let's stay sharp on this departure.");
        }
        output.Add("Any questions?");
        return output;
    }

    /// <summary>
    /// Only the start of the upper-cased text is tested, in this order; null becomes empty and
    /// yields Other. For example, "RNAV (GPS) RWY 27" gives Rnav and "VOR RWY 6" gives Other.
    /// </summary>
    public static ApproachKind ClassifyApproach(string? approach)
    {
        var value = (approach ?? string.Empty).ToUpperInvariant();
        if (value.StartsWith("ILS")) return ApproachKind.Ils;
        if (value.StartsWith("LOCALIZER") || value.StartsWith("LOC")) return ApproachKind.Localizer;
        if (value.StartsWith("RNAV") || value.StartsWith("LPV") || value.StartsWith("GPS")) return ApproachKind.Rnav;
        if (value.StartsWith("VISUAL")) return ApproachKind.Visual;
        return ApproachKind.Other;
    }

    public static string ExpandWords(string text)
    {
        var bits = new List<string>();
        // Commas become spaces, and " - " and " to runway " are removed before splitting. The
        // string replacements are case-sensitive, so " To Runway " survives as separate tokens.
        var parts = text.Replace(',', ' ').Replace(" - ", " ").Replace(" to runway ", " ")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (var index = 0; index < parts.Length; index++)
        {
            var token = parts[index].ToUpperInvariant();
            // An RWY or RY token takes the following token as the runway designator and skips past
            // it. A trailing RWY with nothing after it is dropped.
            if (token is "RWY" or "RY")
            {
                if (index + 1 < parts.Length)
                    bits.Add("runway " + LevelPhrases.ToOrdinalWords(parts[++index]));
                continue;
            }

            // A token equal to StringTable.GetString3649() maps to the "Approach is an RNAV to
            // runway" keyword. Tokens that match nothing are upper-cased and spelled via
            // SpellDigitString. For example, "ILS Z RWY 27" yields "ILS", the spelled "Z", then
            // "runway" followed by the ordinal words for 27.
            var phrase = ApproachKeywords.FirstOrDefault(item => item.Equals(token, StringComparison.OrdinalIgnoreCase)
                                                                 || (token == "LOCALIZER" && item == "Localizer")
                                                                 || (token == StringTable.GetString3649() && item == "Approach is an RNAV to runway"));
            if (phrase is not null)
                bits.Add(phrase);
            else
                bits.Add(LevelPhrases.SpellDigitString(token));
        }

        return string.Join(' ', bits);
    }

    public static string ApproachRunwayText(string text)
    {
        var parts = text.Replace(',', ' ').Replace(" - ", " ").Replace(" to runway ", " ")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only the first RWY or RY token counts; the tokens before it are the approach name, and
        // the single token after it is the runway.
        var runwayIndex = Array.FindIndex(parts, token => token.Equals("RWY", StringComparison.OrdinalIgnoreCase)
                                                         || token.Equals("RY", StringComparison.OrdinalIgnoreCase));
        var source = runwayIndex >= 0 ? parts.Take(runwayIndex).ToArray() : parts;
        var runway = runwayIndex >= 0 && runwayIndex + 1 < parts.Length
            ? parts[runwayIndex + 1]
            : null;
        var runwayText = runway is null ? ApproachKeywords[^1] : " runway " + LevelPhrases.ToOrdinalWords(runway);
        // Text with no name tokens, such as "RWY 27" or an empty string, gets the short form
        // "Approach to runway ..." or just "Approach".
        if (source.Length == 0)
            return runway is null ? "Approach" : "Approach to runway " + LevelPhrases.ToOrdinalWords(runway);

        // Only ILS, LOC and RNAV as the first token get a fixed lead-in ending in "to runway". Any
        // other first token expands the whole name into the generic "Approach is a ..." form.
        var kind = source[0].ToUpperInvariant() switch
        {
            "ILS" => "Approach is an ILS to runway",
            "LOC" => "Approach is a localizer to runway",
            "RNAV" => "Approach is an RNAV to runway",
            _ => null,
        };
        if (kind is null)
            return $"Approach is a {ExpandWords(string.Join(' ', source))} {runwayText}";

        // The remaining name tokens are expanded and the runway ordinal is appended directly,
        // because the lead-in already says "to runway". For example, "ILS Z RWY 27" gives the ILS
        // lead-in, the spelled "Z", then the words for 27.
        var detail = source.Length > 1 ? ExpandWords(string.Join(' ', source.Skip(1))) + " " : string.Empty;
        return kind + " " + detail + (runway is null ? runwayText : LevelPhrases.ToOrdinalWords(runway));
    }

    public static List<string> ApproachBriefing(
        Briefing info,
        PerformanceSettings speeds,
        double magVarEast,
        int? autobrake = null)
    {
        var output = new List<string>();
        var approachKind = ClassifyApproach(info.Approach);
        if (info.Approach is { } approach)
            output.Add(ApproachRunwayText(approach) + ".");
        // Only ILS approaches mention the angle, and only when it differs from 3 degrees by at
        // least 0.2. An angle of 3.1 is skipped, while 3.5 is spoken with one decimal.
        if (info.GlideslopeAngle is { } angle && Math.Abs(angle - 3) >= 0.2 && approachKind == ApproachKind.Ils)
            output.Add($"Glideslope is {SpokenValue(angle, 1)} degrees.");
        // Decision altitude wording applies to ILS only; localizer, RNAV, visual and other
        // approaches get minimum descent altitude.
        if (info.Minimums is { } minimums)
            output.Add((approachKind == ApproachKind.Ils ? "Minimums, decision altitude" : "Minimums, minimum descent altitude") + " "
                       + LevelPhrases.SpellRounded(minimums) + ".");
        // The cold-temperature sentence needs both minimums and a destination OAT of 0 °C or
        // below.
        if (info.Minimums is { } && info.DestinationOatC is { } oat && oat <= 0)
            output.Add("It's cold, so we'll correct the minimums for temperature.");
        if (speeds.Vref is { } vref)
        {
            // The approach speed adds the gust factor and the climb speed always adds 10. With
            // Vref 132 and wind 15 gusting 27, the speeds read 132, 138 and 142.
            var wx = GustFactor(info.DestinationWeather);
            output.Add($"V ref {SpokenAltitude(vref)}, approach speed {SpokenAltitude(vref + wx)}, approach climb speed {SpokenAltitude(vref + 10)}.");
        }

        // This line is always added here; FilterPhrases drops it in contexts other than the
        // LoadString81 one.
        output.Add("Worst case is engine out.");
        // Visual approaches get no missed-approach sentence.
        if (approachKind != ApproachKind.Visual)
            output.Add(info.MissedApproachAltitude is { } missed
                ? "Missed approach as published, climbing to " + LevelPhrases.SpellRounded(missed) + "."
                : "Missed approach as published.");

        // The runway comes from the approach text via ExtractRunway, so an approach string without
        // an RWY or RY token passes a null runway to WindComponents.
        if (JoinPhrases(
                WindComponents(info.DestinationWeather, ExtractRunway(info.Approach), info.MagVarEast),
                info.DestinationHazards) is { } hazard)
        {
            output.Add(hazard);
            output.Add("So let's stay sharp on this approach.");
        }

        // A string in info.Autobrake wins. Otherwise the integer maps 0 to off and 1–3 to
        // positions, and any other value or null means no autobrake sentence.
        var ab = info.Autobrake ?? autobrake switch { 1 => "autobrake 1", 2 => "autobrake 2", 3 => "autobrake 3", 0 => "autobrake off", _ => null };
        if (ab is not null)
            output.Add("Autobrake set to " + ab switch
            {
                "autobrake 1" => "position 1",
                "autobrake 2" => "position 2",
                "autobrake 3" => "position 3",
                "autobrake off" => "position off",
                _ => ab.ToLowerInvariant(),
            } + ".");

        output.Add("Any questions?");
        return output;
    }

    /// <summary>
    /// Half the gust excess, clamped to 0–10 knots. Wind 15 gusting 27 gives 6, wind 10 gusting 40
    /// gives 10, and a missing gust or speed gives 0.
    /// </summary>
    public static double GustFactor(WindReport? weather) => weather?.WindGust is { } gust && weather.WindSpeed is { } wind
        ? Math.Min(10, Math.Max(0, (gust - wind) / 2.0))
        : 0;

    /// <summary>
    /// Splits on spaces only, finds the first RWY or RY token ignoring case, and returns the next
    /// token unchanged. It returns null when there is no such token or nothing follows it.
    /// </summary>
    public static string? ExtractRunway(string? approach) =>
        (approach ?? string.Empty)
        .Split(' ', StringSplitOptions.RemoveEmptyEntries) is { } items
        && Array.FindIndex(items, item => item.ToUpperInvariant() is "RWY" or "RY") is var index && index >= 0 && index + 1 < items.Length
            ? items[index + 1]
            : null;

    public static List<string> WindComponents(WindReport? weather, string? runway, double? magVar)
    {
        List<string> output = [];
        // Returns an empty list for zero or missing wind speed, missing direction, or a runway
        // heading that ParseRunwayHeading cannot produce.
        if (weather?.WindSpeed is not ({ } speed and > 0) || weather.WindDirection is not { } direction || ChecklistRules.ParseRunwayHeading(runway) is not { } heading)
            return output;

        // A positive sine means wind from the right. The tail value is negated, so headwinds
        // become negative and are never reported. For example, wind 300 at 20 on heading 270 with
        // no variation gives an angle of 30°, a crosswind of 10 from the right, and a headwind of
        // about 17.
        var radians = (direction - magVar.GetValueOrDefault() - heading) * Math.PI / 180;
        var cross = speed * Math.Sin(radians);
        var tail = speed * Math.Cos(radians);
        var crossRounded = (int)Math.Round(Math.Abs(cross));
        var tailRounded = (int)Math.Round(-tail);
        // Crosswind is reported only at 10 knots or more after rounding, and tailwind at 1 knot or
        // more.
        if (crossRounded >= 10)
            output.Add($"crosswind {LevelPhrases.IntegerToWords(crossRounded)} {(cross > 0 ? "knots from the right" : "knots from the left")}");
        if (tailRounded >= 1)
            output.Add($"tailwind {LevelPhrases.IntegerToWords(tailRounded)} knots");
        return output;
    }

    public static string? JoinPhrases(IReadOnlyList<string> weather, IReadOnlyList<string> hazards)
    {
        // Thunderstorms move to the front, followed by the wind phrases and then the other
        // hazards. The list is joined as "a, b and c", with no comma before "and".
        var all = hazards.Where(item => item == "thunderstorms in the area").Concat(weather).Concat(hazards.Where(item => item != "thunderstorms in the area")).ToList();
        if (all.Count == 0) return null;
        var text = all.Count == 1 ? all[0] : string.Join(", ", all.Take(all.Count - 1)) + " and " + all[^1];
        return "We've got " + text + ".";
    }

    public static List<string> WeatherPhrases(MetarReport? metar)
    {
        List<string> output = [];
        // A null or invalid report yields no phrases.
        if (metar is null || !metar.Valid) return output;
        var maxTs = 0;
        var maxIce = 0;
        // A CB cloud layer, or TS in any weather group even when that group also contains NSW,
        // marks thunderstorms.
        var thunderstorm = metar.Layers.Any(layer => layer.Type == "CB");
        var snow = false;
        var icing = false;
        Array.ForEach(metar.Weather.ToArray(), item =>
        {
            var negated = item.Contains("NSW");
            // A leading '-' ranks 1, a leading '+' ranks 3, and anything else ranks 2. maxTs keeps
            // the highest rank seen in groups containing RA, and maxIce the highest in groups
            // containing DZ.
            var rank = item.StartsWith('-') ? 1 : item.StartsWith('+') ? 3 : 2;
            if (item.Contains("TS")) thunderstorm = true;
            // Groups containing NSW contribute nothing beyond the thunderstorm check. Checks are
            // substrings, so "SHRA" counts as rain and "FZRA" sets both rain and icing.
            if (!negated)
            {
                if (item.Contains("RA")) maxTs = Math.Max(maxTs, rank);
                if (item.Contains("DZ")) maxIce = Math.Max(maxIce, rank);
                if (item.Contains("SN")) snow = true;
                if (item.Contains("FZ") || item.Contains("FZRA")) icing = true;
            }
        });

        // Missing visibility or ceiling values do not count as low.
        var lowVisibility = metar.VisibilityMiles is < 3;
        var lowCeilings = metar.CeilingFt is < 1000;
        if (thunderstorm) output.Add("thunderstorms in the area");
        // Rain takes precedence over snow, so a report with both RA and SN only says rain; snow
        // intensity is not spoken.
        if (maxTs > 0) output.Add(maxTs switch { 3 => "heavy rain", 1 => "light rain", _ => "rain" });
        else if (snow) output.Add("snow");
        if (maxIce > 0) output.Add("drizzle");
        if (lowVisibility) output.Add("low visibility");
        if (lowCeilings) output.Add("low ceilings");
        // Icing is added at 10 °C or below when any precipitation, freezing group, low visibility
        // or low ceiling was found. A freezing group alone at warmer temperatures adds nothing.
        if (metar.TemperatureC is <= 10 && (maxTs > 0 || maxIce > 0 || snow || icing || lowVisibility || lowCeilings))
            output.Add("icing conditions");
        // Matches "WS RWY", "WS WY" or "WS ALL RWY" anywhere in the raw text; a null raw string is
        // treated as empty.
        if (Regex.IsMatch(metar.Raw ?? string.Empty, @"WS (R?WY|ALL RWY)"))
            output.Add("windshear reported");
        return output;
    }

    /// <summary>
    /// Values are rounded half up before speaking. Only 100 to 199 use SpokenNumber, and everything
    /// else goes to LevelPhrases.IntegerToWords.
    /// </summary>
    public static string SpokenAltitude(double n) =>
        Math.Floor(n + 0.5) switch { var i when i >= 100 && i <= 199 => SpokenNumber((int)i), var i => LevelPhrases.IntegerToWords((int)i) };

    public static string SpokenValue(double n, int decimals)
    {
        // decimals must be at least 1: with 0 the formatted text has no '.' and parts[1] does not
        // exist. For example, 3.5 with 1 decimal reads the words for 3, "point", then the digit
        // "5".
        var parts = n.ToString("F" + decimals, CultureInfo.InvariantCulture).Split('.');
        return $"{LevelPhrases.IntegerToWords(int.Parse(parts[0], CultureInfo.InvariantCulture))} point {LevelPhrases.SpellDigitString(parts[1], false)}";
    }

    /// <summary>
    /// Upper-cases only the first character, leaving empty text unchanged.
    /// </summary>
    private static string Capitalize(string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];
}
