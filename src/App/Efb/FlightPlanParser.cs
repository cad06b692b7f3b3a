/*
 * Turns a SimBrief JSON fetch response into a FlightPlan. It parses the response with JsonDocument
 * and reads nested values through null-tolerant helpers (Get, Str, Num, Mass, Minsec, Epoch), so a
 * missing or null property becomes a null field instead of an exception. Masses are converted to
 * pounds when the fetch units start with "kg". The ATC plan text passes through CleanPlanText,
 * which marks pre blocks with form-feed lines that SplitSections then groups into titled sections.
 * Step climbs come from BuildRouteSteps, and the Describe methods format fuel differences against
 * the planned values; the class keeps no state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using Aircraft.CabinSound;

namespace App.Efb;

public static class FlightPlanParser
{
    /// <summary>
    /// Mass multiplies kilogram values by this, so 1,000 kg becomes about 2,204.6 lb.
    /// </summary>
    public const double KgToLbFactor = 2.20462262;
    /// <summary>
    /// A line starting with this form-feed character opens a section whose title is the rest of
    /// that line; CleanPlanText writes it and SplitSections looks for it.
    /// </summary>
    public const char SectionSeparator = '\x0C';

    public static string BuildSearchUrl(string username)
    {
        username = username.Trim();
        // An all-digit name is sent as a numeric user id and anything else as a username; an empty
        // name counts as a username because of the length check.
        var isNumeric = username.Length > 0 && username.All(char.IsDigit);
        return $"https://www.simbrief.com/api/xml.fetcher.php?{(isNumeric ? "userid" : "username")}={Uri.EscapeDataString(username)}&json=1";
    }

    public static string? CleanPlanText(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Each closed pre block becomes a form feed followed by its tag-stripped, trimmed text and
        // a newline, so the block's first line becomes a section title and its remaining lines
        // join that section's body.
        var s = System.Text.RegularExpressions.Regex.Replace(raw,
            @"<pre[^>]*>(.*?)</pre>",
            m => "\f" + System.Text.RegularExpressions.Regex.Replace(m.Groups[1].Value, "<[^>]+>", "").Trim() + "\n",
            System.Text.RegularExpressions.RegexOptions.Singleline);
        // Without Multiline, $ means end of input, so an unclosed pre tag and everything after it
        // are removed.
        s = System.Text.RegularExpressions.Regex.Replace(s,
            @"<pre[^>]*>.*?$",
            "", System.Text.RegularExpressions.RegexOptions.Singleline);
        // Removes any pre or /pre tag that neither earlier pattern consumed.
        s = System.Text.RegularExpressions.Regex.Replace(s,
            @"</?pre[^>]*>",
            "", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
        s = System.Text.RegularExpressions.Regex.Replace(s,
            @"<br\s*/?>",
            "\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        s = System.Text.RegularExpressions.Regex.Replace(s, @"<[^>]+>", "");
        // Entities are decoded only after tags are stripped, so encoded angle brackets survive as
        // text; all line endings become \n and non-breaking spaces become plain spaces.
        s = System.Net.WebUtility.HtmlDecode(s).Replace("\r\n", "\n").Replace('\r', '\n').Replace('\u00A0', ' ');
        // Trailing spaces go from each line, and leading and trailing blank lines go from the
        // whole text.
        s = string.Join("\n", s.Split('\n').Select(line => line.TrimEnd())).Trim('\n');
        var sections = SplitSections(s);
        if (sections.Count == 0) return null;
        // Text with no titled sections is returned without any separator characters.
        if (sections.Count == 1 && sections[0].Title.Length == 0)
            return sections[0].Body;
        // Sections are rebuilt with their form-feed title lines; sections with empty bodies were
        // already dropped by SplitSections, so a title with no text under it disappears.
        return string.Join("\n", sections.Select(p =>
            (p.Title.Length > 0 ? "\u000C" + p.Title + "\n" : "") + p.Body));
    }

    /// <summary>
    /// Text before the first separator line gets an empty title, and sections whose body is only
    /// whitespace are skipped; for example "intro\n\fA\nx" gives ("", "intro") and ("A", "x").
    /// </summary>
    public static List<(string Title, string Body)> SplitSections(string? s)
    {
        var result = new List<(string, string)>();
        if (string.IsNullOrEmpty(s)) return result;

        string title = "";
        var lines = new List<string>();
        // Flush reads and clears the captured title and lines, so it must run before the title
        // changes and once more after the loop.
        void Flush()
        {
            var body = string.Join("\n", lines).Trim('\n');
            if (body.Trim().Length > 0)
                result.Add((title, body));
            lines.Clear();
        }

        foreach (var line in s.Split('\n'))
        {
            if (line.Length > 0 && line[0] == SectionSeparator)
            {
                Flush();
                title = line[1..].Trim();
            }
            else
            {
                lines.Add(line);
            }
        }
        Flush();
        return result;
    }

    /// <summary>
    /// Returns null with an error message for unparseable JSON, a root without "origin", or a plan
    /// missing its origin or destination ICAO code; on success error stays null.
    /// </summary>
    public static FlightPlan? ParseFlightPlan(string json, out string? error)
    {
        error = null;
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            error = "SimBrief returned an unreadable response.";
            return null;
        }

        // The document is disposed here, and every value is copied into strings or numbers before
        // the block exits.
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("origin", out _))
            {
                // A response without an origin is treated as a failure, and SimBrief's
                // params.status text is reported when present.
                error = Str(Get(Get(root, "params"), "status")) ?? "SimBrief returned an unreadable response.";
                return null;
            }

            var fetch    = Get(root, "fetch");
            var general  = Get(root, "general");
            var fuel     = Get(root, "fuel");
            var weights  = Get(root, "weights");
            var times    = Get(root, "times");
            var wx       = Get(root, "weather");

            // The units flag controls every Mass call below, so all fuel and weight fields end up
            // in pounds.
            var usesKg = (Str(Get(fetch, "units")) ?? "")
                .StartsWith("kg", StringComparison.OrdinalIgnoreCase);

            var alternateElement = Get(root, "alternate");
            // Alternate may be a single object or an array; only the first entry is used, and an
            // empty array leaves all alternate fields null.
            if (alternateElement is { ValueKind: JsonValueKind.Array } alternates)
                alternateElement = alternates.GetArrayLength() > 0 ? alternates[0] : null;

            var fixList = new List<PlanFix>();
            var navlog = Get(root, "navlog");
            // Navlog is either the fix array itself or an object holding it under "fix"; a single
            // fix object that is not an array yields no fixes.
            var fixesArray = navlog is { ValueKind: JsonValueKind.Array }
                             ? navlog
                             : Get(navlog, "fix");

            if (fixesArray is { ValueKind: JsonValueKind.Array } fixArray)
            {
                foreach (var f in fixArray.EnumerateArray())
                {
                    fixList.Add(new PlanFix(
                        Str(Get(f, "ident"))          ?? "",
                        Num(Get(f, "pos_lat"))        ?? double.NaN,
                        Num(Get(f, "pos_long"))       ?? double.NaN,
                        Num(Get(f, "altitude_feet"))  ?? double.NaN,
                        Str(Get(f, "stage"))          ?? "",
                        Str(Get(f, "via_airway")),
                        Str(Get(f, "is_sid_star_wpt")) == "1" || Num(Get(f, "is_sid_star_wpt")) == 1,
                        Mass(Get(f, "fuel_plan_onboard"), usesKg),
                        Num(Get(f, "time_total")),
                        Mass(Get(f, "fuel_min_onboard"), usesKg)));
                }
            }

            // The SID is the airway of the first climb-stage SID/STAR waypoint, and the STAR is
            // the airway of the last descent-stage one.
            var sidStarWpts = fixList.Where(f => f.SidStar && !string.IsNullOrEmpty(f.Airway)).ToList();
            string? sid    = sidStarWpts.FirstOrDefault(f => f.Stage == "CLB")?.Airway;
            string? star   = sidStarWpts.LastOrDefault(f => f.Stage == "DES")?.Airway;

            var initAlt = Num(Get(general, "initial_altitude"));
            var stepsResult = BuildRouteSteps(Str(Get(general, "stepclimb_string")), fixList, initAlt);

            // EnrouteTimeS tries, in order: enroute_time, sched_in minus sched_off as epochs,
            // est_time_enroute, general sched_time_enroute, then sched_out minus the taxi times.
            // Each candidate must be positive, and the first one that is wins. The (int?) and
            // (long?) casts truncate fractions.
            FlightPlan? brief = new FlightPlan
            {
                Origin          = Str(Get(Get(root, "origin"), "icao_code")),
                Destination     = Str(Get(Get(root, "destination"), "icao_code")),
                Alternate       = Str(Get(alternateElement, "icao_code")),

                OriginRunway       = Str(Get(Get(root, "origin"), "plan_rwy")),
                DestinationRunway  = Str(Get(Get(root, "destination"), "plan_rwy")),
                OriginElevationFt      = Num(Get(Get(root, "origin"), "elevation")),
                DestinationElevationFt = Num(Get(Get(root, "destination"), "elevation")),
                InitialAltitudeFt      = initAlt,
                Sid = sid, Star = star,
                OriginLat             = Num(Get(Get(root, "origin"), "pos_lat")),
                OriginLon             = Num(Get(Get(root, "origin"), "pos_long")),
                DestinationLat        = Num(Get(Get(root, "destination"), "pos_lat")),
                DestinationLon        = Num(Get(Get(root, "destination"), "pos_long")),
                AlternateLat          = Num(Get(alternateElement, "pos_lat")),
                AlternateLon          = Num(Get(alternateElement, "pos_long")),

                Route           = Str(Get(general, "route_ifps")),
                RouteDistanceNm = Num(Get(general, "route_distance")),

                PlanText        = CleanPlanText(Str(Get(Get(root, "atc"), "flightplan_text"))),

                CruiseProfile   = Str(Get(general, "cruise_profile")),
                CostIndex       = Str(Get(general, "costindex")),
                AvgWindDirection = (int?)Num(Get(general, "avg_wind_dir")),
                AvgWindSpeedKt   = (int?)Num(Get(general, "avg_wind_spd")),
                WindComponentKt  = ParseSignedInt(Str(Get(general, "avg_wind_comp"))),

                PlanUnitsKg = usesKg,
                BlockFuelLb       = Mass(Get(fuel, "plan_ramp"), usesKg),
                TakeoffFuelLb     = Mass(Get(fuel, "plan_takeoff"), usesKg),
                MinTakeoffFuelLb  = Mass(Get(fuel, "min_takeoff"), usesKg),
                TripBurnLb        = Mass(Get(fuel, "enroute_burn"), usesKg),
                ReserveLb         = Mass(Get(fuel, "reserve"), usesKg),
                LandingFuelLb     = Mass(Get(fuel, "plan_landing"), usesKg),

                ZeroFuelWeightLb  = Mass(Get(weights, "est_zfw"), usesKg),
                TakeoffWeightLb   = Mass(Get(weights, "est_tow"), usesKg),
                LandingWeightLb   = Mass(Get(weights, "est_ldw"), usesKg),
                PayloadLb         = Mass(Get(weights, "payload"), usesKg),
                Passengers        = (int?)Num(Get(weights, "pax_count")),

                EnrouteTimeS = Positive(Minsec(Get(times, "enroute_time")))
                            ?? Positive(Epoch(Get(times, "sched_in")) - Epoch(Get(times, "sched_off")))
                            ?? Positive(Minsec(Get(times, "est_time_enroute")))
                            ?? Positive(Minsec(Get(general, "sched_time_enroute")))
                            ?? Positive(Minsec(Get(times, "sched_out")) - (Minsec(Get(times, "taxi_out")) ?? 0) - (Minsec(Get(times, "taxi_in")) ?? 0)),
                BlockTime     = Str(Get(times, "sched_out")),

                Callsign     = Str(Get(Get(root, "atc"), "callsign")),
                Registration = Str(Get(Get(root, "aircraft"), "reg")),

                OriginMetar      = Str(Get(wx, "origin_metar")),
                DestinationMetar = Str(Get(wx, "destination_metar")),
                AlternateMetar   = Str(Get(wx, "alternate_metar")),

                Fixes = fixList,
                Steps = stepsResult.Steps,
                DroppedSteps = stepsResult.Dropped,

                Generated = (long?)Num(Get(fetch, "time_generated")),
            };

            if (brief.Origin is null || brief.Destination is null)
            {
                error = "SimBrief returned an unreadable response.";
                return null;
            }
            return brief;
        }
    }

    /// <summary>
    /// A step string with at least four slash-separated parts is used first, and the navlog cruise
    /// fixes are used otherwise. Either way, steps are then filtered so that levels strictly rise
    /// above the initial altitude.
    /// </summary>
    public static (List<PlanStep> Steps, int Dropped) BuildRouteSteps(
        string? stepString, IReadOnlyList<PlanFix> fixes, double? initialAltitude)
    {
        var steps = new List<PlanStep>();
        var parts = (stepString ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);

        if (parts.Length >= 4)
        {
            var cursor = 0;
            // The first two parts are skipped and the rest are read as ident/level pairs; a pair
            // whose level does not parse is skipped.
            for (var i = 2; i + 1 < parts.Length; i += 2)
            {
                if (!double.TryParse(parts[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var fl))
                    continue;
                // Values above 1000 are read as feet, so 37000 becomes 370.
                if (fl > 1000) fl /= 100;
                var idx = -1;
                // The search starts after the previous match, so repeated idents match successive
                // occurrences in order; an unmatched ident gets index -1 and the "(off-plan)"
                // note.
                for (var k = cursor; k < fixes.Count; k++)
                {
                    if (fixes[k].Ident == parts[i])
                    {
                        idx = k;
                        cursor = k + 1;
                        break;
                    }
                }
                steps.Add(new PlanStep((int)fl, parts[i], idx, idx < 0 ? "(off-plan)" : null));
            }
        }
        else
        {
            // The first cruise altitude starts a group; a later cruise fix more than 500 ft above
            // the group records a step at the fix before it. The level is rounded to the nearest
            // hundred, so 36,990 ft becomes 370. A descent does not lower the group.
            double? group = null;
            for (var i = 0; i < fixes.Count; i++)
            {
                var f = fixes[i];
                if (f.Stage != "CRZ" || double.IsNaN(f.AltitudeFt)) continue;
                if (group is null)
                {
                    group = f.AltitudeFt;
                    continue;
                }
                if (f.AltitudeFt > group + 500 && i > 0)
                {
                    steps.Add(new PlanStep((int)Math.Floor(f.AltitudeFt / 100.0 + 0.5), fixes[i - 1].Ident, i - 1, null));
                    group = f.AltitudeFt;
                }
            }
        }

        // Steps must sit strictly above both the initial level and the last kept step. For
        // example, with an initial 35,000 ft the floor is 350, so steps 350, 370, 360, 390 keep
        // 370 and 390 and drop 2.
        var floor = (initialAltitude ?? 0) / 100.0;
        var kept = new List<PlanStep>();
        var dropped = 0;
        foreach (var st in steps)
        {
            if (st.FlightLevel <= floor) { dropped++; continue; }
            floor = st.FlightLevel;
            kept.Add(st);
        }
        return (kept, dropped);
    }

    /// <summary>
    /// A leading -, M or m makes the value negative and +, P or p makes it positive. The rest must
    /// be plain digits, so "M12" gives -12, "P05" gives 5, and "12.5" or a bare "M" gives null.
    /// </summary>
    public static int? ParseSignedInt(string? min)
    {
        if (string.IsNullOrWhiteSpace(min)) return null;
        min = min.Trim();
        var neg = min[0] is '-' or 'M' or 'm';
        if (neg || min[0] is '+' or 'P' or 'p')
            min = min[1..];
        if (int.TryParse(min, NumberStyles.None, CultureInfo.InvariantCulture, out var n))
            return (neg ? -1 : 1) * n;
        return null;
    }

    public static string? DescribeBlockFuelDelta(double? required, FlightPlan? plan, double threshold = 500)
    {
        if (required is null || double.IsNaN(required.Value) || plan?.BlockFuelLb is null)
            return null;
        // Delta is required minus planned, so a required value below the plan is reported as
        // short. Required 11,000 against planned 12,000 gives "1,000 lb short of fuel — planned
        // 12,000 lb", and a difference of 500 or less gives null.
        var delta = required.Value - plan.BlockFuelLb.Value;
        if (Math.Abs(delta) <= threshold)
            return null;
        return delta < 0
            ? $"{-delta:#,0} lb short of fuel \u2014 planned {plan.BlockFuelLb.Value:#,0} lb"
            : $"{delta:#,0} lb over plan \u2014 planned {plan.BlockFuelLb.Value:#,0} lb";
    }

    public static string? DescribeMinTakeoffFuel(double? required, FlightPlan? plan)
    {
        // A missing or non-positive minimum takeoff fuel gives null, and only a shortfall is
        // reported; for example, 9,500 against 10,000 reports 500 lb short.
        if (required is null || double.IsNaN(required.Value) || plan?.MinTakeoffFuelLb is null or <= 0)
            return null;
        var req = required.Value;
        var min = plan.MinTakeoffFuelLb.Value;
        if (req >= min) return null;
        return $"{min - req:#,0} lb short of fuel \u2014 planned {min:#,0} lb";
    }

    /// <summary>
    /// Lookups work only on objects, and a missing or JSON-null property returns null, so chained
    /// Get calls fall through to null without throwing.
    /// </summary>
    private static JsonElement? Get(JsonElement? e, string name)
    {
        if (e is { ValueKind: JsonValueKind.Object } el && el.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null)
            return v;
        return null;
    }

    /// <summary>
    /// Strings are trimmed and an empty string gives null, but a whitespace-only string comes back
    /// as "". Numbers are returned as their raw JSON text so Num can parse them again.
    /// </summary>
    private static string? Str(JsonElement? e) => e switch
    {
        { ValueKind: JsonValueKind.String } v => v.GetString() is { Length: > 0 } s ? s.Trim() : null,
        { ValueKind: JsonValueKind.Number } v => v.GetRawText(),
        _ => null,
    };

    private static double? Positive(double? v) => v is > 0 ? v : null;

    /// <summary>
    /// "h:m" or "h:m:s" becomes seconds, so "1:30" gives 5400. A four-digit string that starts with
    /// 0 is read as HHMM, so "0145" gives 6300. Anything else falls back to its plain numeric
    /// value.
    /// </summary>
    private static double? Minsec(JsonElement? e)
    {
        var s = Str(e);
        if (s is null) return null;
        var parts = s.Split(':');
        if ((parts.Length == 2 || parts.Length == 3) && parts.All(p => double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out _)))
        {
            var v = parts.Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
            return v[0] * 3600 + v[1] * 60 + (v.Length == 3 ? v[2] : 0);
        }
        if (s.Length == 4 && s[0] == '0' && s.All(char.IsDigit))
            return int.Parse(s[..2]) * 3600 + int.Parse(s[2..]) * 60;
        return Num(e);
    }

    /// <summary>
    /// Numeric values are returned unchanged; a date string is parsed as UTC when it has no offset
    /// and returned as Unix seconds, and the callers subtract two of these values.
    /// </summary>
    private static double? Epoch(JsonElement? e)
    {
        var dblNum = Num(e);
        if (dblNum is not null) return dblNum;
        var s = Str(e);
        if (s is null || !DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var dto))
            return null;
        return dto.ToUnixTimeSeconds();
    }

    private static double? Num(JsonElement? e)
    {
        var s = Str(e);
        // Parses with the invariant culture, so the decimal point is always '.', whatever the
        // machine's locale.
        return s is not null && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    /// <summary>
    /// Returns pounds for every plan; a missing or non-numeric value gives null rather than zero.
    /// </summary>
    private static double? Mass(JsonElement? el, bool usesKg)
    {
        var raw = Num(el);
        if (raw is null) return null;
        return usesKg ? raw.Value * KgToLbFactor : raw;
    }
}
