/*
 * Turns simulator text and JSON into the app's data. ParseSingle and ParseRecords map one text
 * line to NamedValue entries by trying a fixed sequence of regular expressions. ParseVariables
 * reads a JSON object of numeric variables into an AircraftState. ParsePlanItems builds PlanItem
 * entries from JSON filter definitions plus built-in key lists, and it runs every filter text
 * through ParseStatus, which splits a matched text into a name and a state string. All members are
 * static and share only the readonly regexes and arrays set at type initialization; most text
 * constants come from StringTable.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Text.Json;
using Aircraft.CabinSound;
using App.Efb;
using App.Text;

namespace Advisories;

public static class SimDataParser
{
    public const string TransponderStateKey = "A:TRANSPONDER STATE:1";

    /// <summary>
    /// Matches the trimmed input against xpdr and returns null when the match fails or the state is
    /// rejected; otherwise it returns a composed name and a normalized state string. The input must
    /// not be null, since Trim is called on it.
    /// </summary>
    public static (string on, string off)? ParseStatus(string input)
    {
        var match = xpdr.Match(input.Trim());
        if (!match.Success)
            return null;

        var on = match.Groups[1].Value;
        var off = match.Groups[2].Value.Trim();
        // A missing third group means no explicit state, so the default state string is used; a
        // present one is trimmed and lowercased before the comparisons below.
        var state = match.Groups[3].Success ? match.Groups[3].Value.Trim().ToLowerInvariant() : StringTable.LoadString2493();

        // One specific state value rejects the whole match, so the caller gets null just as for
        // non-matching text.
        if (state == StringTable.LoadString2494())
            return null;

        // Two other state values are folded into the default state, so callers see one value for
        // all three.
        if (state == StringTable.LoadString2495() || state == StringTable.LoadString2496())
            state = StringTable.LoadString2493();

        // When the first group equals one marker value, only the trimmed second group becomes the
        // name; otherwise the untrimmed first group, a separator and the trimmed second group are
        // joined.
        var bro = on == StringTable.LoadString2497() ? off : on + StringTable.LoadString868() + off;

        // Although the return type names its elements on and off, the first element carries the
        // composed name and the second the state string; ParsePlanItems deconstructs them as
        // (what, unit).
        return (bro, state);
    }

    /// <summary>
    /// Builds the result in four stages, in this order: items from each filter of each definition
    /// in the root array, every defaultKeys entry with a prefix, fixedEntries as written, and then
    /// prefixed CabinSimulator lookup keys that are not already present.
    /// </summary>
    public static List<PlanItem> ParsePlanItems(string json)
    {
        var bros = new List<PlanItem>();

        // Malformed JSON makes Parse throw, and GetProperty throws when a required property is
        // absent, so bad input reaches the caller instead of giving a partial list; the document
        // is disposed on exit.
        using var doc = JsonDocument.Parse(json);

        var defs = doc.RootElement.GetProperty(StringTable.LoadString2498()).EnumerateArray();
        foreach (var def in defs)
        {
            var filters = def.GetProperty(StringTable.LoadString2499()).EnumerateArray();
            foreach (var filter in filters)
            {
                var id = filter.GetProperty(StringTable.LoadString1411()).GetString();
                string? t = null;
                // The first text property wins if it is a non-empty string; if it is missing, null
                // or empty, the second property is tried, and its text is wrapped between two
                // fixed strings before parsing. Filters with neither are skipped.
                if (filter.TryGetProperty(StringTable.LoadString642(), out var x) && x.GetString() is { Length: > 0 } at)
                    t = at;
                else if (filter.TryGetProperty(StringTable.LoadString2500(), out var x2) &&
                    x2.GetString() is { Length: > 0 } atd)
                    t = StringTable.LoadString2501() + atd + StringTable.LoadString133();
                if (t is not null)
                {
                    // Filters whose text ParseStatus rejects are dropped without notice.
                    var r = ParseStatus(t);
                    if (r is not null)
                    {
                        var (what, unit) = r.Value;
                        bros.Add(new PlanItem(id, what, unit));
                    }
                }
            }
        }

        // Each default key is prefixed and used as both key and name, with the default state
        // string as unit.
        bros.AddRange(defaultKeys.Select(x => new PlanItem(StringTable.LoadString1035() + x,
            StringTable.LoadString1035() + x, StringTable.LoadString2493())));
        // Fixed entries keep their own keys, names and units, with no prefix.
        bros.AddRange(fixedEntries);

        // The set is seeded from every key collected so far, and HashSet.Add returns false for a
        // key already present, so a lookup key whose prefixed form already exists is skipped.
        // Repeated lookup keys are dropped as well. Only this stage is deduplicated, so duplicates
        // from earlier stages stay in the list.
        var knowns = bros.Select(x => x.Key).ToHashSet();
        foreach (var lookupKey in CabinSimulator.LookupKeys())
        {
            if (knowns.Add(StringTable.LoadString1035() + lookupKey))
            {
                bros.Add(new PlanItem(StringTable.LoadString1035() + lookupKey, StringTable.LoadString1035() + lookupKey,
                    StringTable.LoadString2493()));
            }
        }

        return bros;
    }

    /// <summary>
    /// Wraps ParseSingle. An unparsable line gives an empty list; otherwise the list holds that
    /// value, plus a second flag entry when its name matches otherVarName.
    /// </summary>
    public static List<NamedValue> ParseRecords(string input)
    {
        var result = new List<NamedValue>();
        var single = ParseSingle(input);
        if (single is null)
            return result;

        result.Add(single);
        if (otherVarName.IsMatch(single.Name))
        {
            var variableName = single.Name;
            // The flag entry keeps the name from its third character onward under another prefix,
            // with value 1; for a six-character name, the last four characters remain. Substring
            // needs a name of at least two characters.
            result.Add(new NamedValue(StringTable.LoadString2502() + variableName.Substring(2, variableName.Length - 2), 1d));
        }

        return result;
    }

    /// <summary>
    /// Tries four patterns in a fixed order on the trimmed text and returns the first hit, or null
    /// when none matches. Order matters: text matching several patterns takes the earliest meaning,
    /// so the value-less custom form is checked before the numeric one.
    /// </summary>
    public static NamedValue? ParseSingle(string s)
    {
        s = s.Trim();

        var match = genericAircraftVariable.Match(s);
        if (match.Success)
        {
            // Group 1 is the number and group 2 the name. The invariant culture makes a dot the
            // decimal separator whatever the machine locale, and double.Parse throws if the group
            // is not numeric.
            return new NamedValue(StringTable.LoadString1035() + match.Groups[2].Value,
                double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture));
        }

        match = dcsbiosAircraftVariable.Match(s);
        if (match.Success)
        {
            // This form always yields the same fixed name. Group 1 is parsed as an integer and
            // widened to double, so a fractional or out-of-range group throws.
            return new NamedValue(StringTable.LoadString2503(),
                int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture));
        }

        match = customVariable.Match(s);
        if (match.Success)
        {
            // A bare custom variable carries no value in the text and is reported as set, with 1.
            return new NamedValue(StringTable.LoadString2502() + match.Groups[1].Value, 1d);
        }

        match = customNumericVariable.Match(s);
        if (match.Success)
        {
            // Group 1 is optional: when it took no part in the match, the value defaults to 0.
            return new NamedValue(StringTable.LoadString2504() + match.Groups[2].Value,
                match.Groups[1].Success ? double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : 0d);
        }

        return null;
    }

    /// <summary>
    /// Null titles are replaced by a fixed fallback string. The result is true when the alternate
    /// title contains either of two markers, when the title contains a third, or when it contains a
    /// fourth together with any of three more. Every check ignores case except the first of those
    /// three, which is ordinal.
    /// </summary>
    public static bool IsSimulatorMatch(string title, string alternateTitle)
    {
        var first = title ?? StringTable.LoadString124();
        var second = alternateTitle ?? StringTable.LoadString124();
        return second.Contains(StringTable.LoadString2505(), StringComparison.OrdinalIgnoreCase) ||
            second.Contains(StringTable.LoadString2506(), StringComparison.OrdinalIgnoreCase) ||
            first.Contains(StringTable.LoadString2507(), StringComparison.OrdinalIgnoreCase) ||
            (first.Contains(StringTable.LoadString2508(), StringComparison.OrdinalIgnoreCase) &&
             (first.Contains(StringTable.LoadString2509(), StringComparison.Ordinal) ||
              first.Contains(StringTable.LoadString2510(), StringComparison.OrdinalIgnoreCase) ||
              first.Contains(StringTable.LoadString2511(), StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Reads the numeric members of one JSON object property into a name-to-value map and pairs it
    /// with the caller's elapsed time. It returns null when that property is missing or not an
    /// object, or when the JSON is malformed.
    /// </summary>
    public static AircraftState? ParseVariables(string json, TimeSpan elapsed)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty(StringTable.LoadString2512(), out var variables) ||
                variables.ValueKind != JsonValueKind.Object)
                return null;

            var values = new Dictionary<string, double>();
            foreach (var property in variables.EnumerateObject())
            {
                // Strings, booleans, nulls and nested values are skipped, as are numbers
                // TryGetDouble rejects and NaN, so the map holds only usable doubles.
                if (property.Value.ValueKind == JsonValueKind.Number &&
                    property.Value.TryGetDouble(out var value) && !double.IsNaN(value))
                {
                    // The indexer overwrites, so a repeated member name keeps its last value
                    // instead of throwing as Add would.
                    values[property.Name] = value;
                }
            }

            return new AircraftState(elapsed, values);
        }
        catch (JsonException)
        {
            // Only JsonException is handled here; it covers malformed text reported by Parse.
            return null;
        }
    }

    /// <summary>
    /// Base names that ParsePlanItems prefixes and turns into items, each with the default state
    /// string as unit. The same array instance is read on every call.
    /// </summary>
    public static readonly string[] defaultKeys =
    [
        StringTable.LoadString2513(),
        StringTable.LoadString2514(),
        StringTable.LoadString2515(),
        StringTable.LoadString2516(),
        StringTable.LoadString2517(),
        StringTable.LoadString2518(),
        StringTable.LoadString2519(),
        StringTable.LoadString2520(),
        StringTable.LoadString2521(),
        StringTable.LoadString2522(),
        StringTable.LoadString2523(),
        StringTable.LoadString2524(),
        StringTable.LoadString2525(),
        StringTable.LoadString2526(),
        StringTable.LoadString2527(),
        StringTable.LoadString2528(),
        StringTable.LoadString2529(),
        StringTable.LoadString2530(),
        StringTable.LoadString2531(),
        StringTable.LoadString1731(),
        StringTable.LoadString1734(),
        StringTable.LoadString1735(),
        StringTable.LoadString2532(),
        StringTable.LoadString2533(),
        StringTable.LoadString2534(),
        StringTable.LoadString2535(),
        StringTable.LoadString2536(),
        StringTable.LoadString2537(),
        StringTable.LoadString2538(),
        StringTable.LoadString2539(),
        StringTable.LoadString2540(),
        StringTable.LoadString2541(),
        StringTable.LoadString2542(),
        StringTable.LoadString2543(),
        StringTable.LoadString2544(),
        StringTable.LoadString2545(),
        StringTable.LoadString2546(),
        StringTable.LoadString2547(),
        StringTable.LoadString2548(),
        StringTable.LoadString2549(),
        StringTable.LoadString2550(),
        StringTable.LoadString2551(),
        StringTable.LoadString2552(),
        StringTable.LoadString2553(),
        StringTable.LoadString2554(),
        StringTable.LoadString2555(),
        StringTable.LoadString2556(),
        StringTable.LoadString2557(),
        StringTable.LoadString2558(),
        StringTable.LoadString2559(),
        StringTable.LoadString2560(),
        StringTable.LoadString434(),
        StringTable.LoadString2310(),
        StringTable.LoadString2561(),
        StringTable.LoadString2562(),
        StringTable.LoadString2563(),
        StringTable.LoadString2564(),
        StringTable.LoadString2565(),
        StringTable.LoadString2566(),
        StringTable.LoadString2567(),
        StringTable.LoadString2568(),
        StringTable.LoadString2569(),
        StringTable.LoadString2570(),
        StringTable.LoadString2571(),
        StringTable.LoadString2572(),
        StringTable.LoadString2573(),
        StringTable.LoadString2574(),
        StringTable.LoadString2575(),
        StringTable.LoadString2576(),
        StringTable.LoadString2577(),
        StringTable.LoadString2578(),
        StringTable.LoadString2579(),
        StringTable.LoadString2580(),
        StringTable.LoadString2581(),
        StringTable.LoadString2582(),
        StringTable.LoadString2583(),
        StringTable.LoadString2584(),
        StringTable.LoadString2585(),
        StringTable.LoadString2586(),
        StringTable.LoadString2587(),
        StringTable.LoadString1038(),
        StringTable.LoadString1039(),
        StringTable.LoadString1043(),
        StringTable.LoadString1044(),
        StringTable.LoadString2588(),
        StringTable.LoadString2589(),
        StringTable.LoadString1048(),
        StringTable.LoadString1050(),
        StringTable.LoadString1052(),
        StringTable.LoadString1054(),
        StringTable.LoadString1067(),
        StringTable.LoadString1069(),
        StringTable.LoadString1071(),
        StringTable.LoadString1078(),
        StringTable.LoadString1079(),
        StringTable.LoadString1082(),
        StringTable.LoadString2590(),
        StringTable.LoadString2591(),
        StringTable.LoadString2592(),
        StringTable.LoadString2593(),
        StringTable.LoadString2594(),
        StringTable.LoadString1060(),
        StringTable.LoadString1063(),
        StringTable.LoadString1059(),
        StringTable.LoadString1062()
    ];

    /// <summary>
    /// Ready-made (Key, Name, Unit) triples that ParsePlanItems appends unchanged after the
    /// prefixed default keys. Their keys also enter the set that suppresses duplicate lookup keys.
    /// </summary>
    public static readonly PlanItem[] fixedEntries =
    [
        new(StringTable.LoadString1388(), StringTable.LoadString2595(), StringTable.LoadString2493()),
        new(StringTable.LoadString1389(), StringTable.LoadString2596(), StringTable.LoadString2597()),
        new(StringTable.LoadString1522(), StringTable.LoadString2598(), StringTable.LoadString147()),
        new(StringTable.LoadString1523(), StringTable.LoadString2599(), StringTable.LoadString147()),
        new(StringTable.LoadString2600(), StringTable.LoadString2601(), StringTable.LoadString2602()),
        new(StringTable.LoadString2603(), StringTable.LoadString2604(), StringTable.LoadString2602()),
        new(StringTable.LoadString30(), StringTable.LoadString2605(), StringTable.LoadString2602()),
        new(StringTable.LoadString1804(), StringTable.LoadString2606(), StringTable.LoadString2607()),
        new(StringTable.LoadString1805(), StringTable.LoadString2608(), StringTable.LoadString2607()),
        new(StringTable.LoadString1806(), StringTable.LoadString2609(), StringTable.LoadString2607()),
        new(StringTable.LoadString1583(), StringTable.LoadString2610(), StringTable.LoadString2611()),
        new(StringTable.LoadString1814(), StringTable.LoadString2612(), StringTable.LoadString147()),
        new(StringTable.LoadString825(), StringTable.LoadString2613(), StringTable.LoadString147()),
        new(StringTable.LoadString589(), StringTable.LoadString2614(), StringTable.LoadString2615()),
        new(StringTable.LoadString791(), StringTable.LoadString2616(), StringTable.LoadString2617()),
        new(StringTable.LoadString855(), StringTable.LoadString2618(), StringTable.LoadString147()),
        new(StringTable.LoadString888(), StringTable.LoadString2619(), StringTable.LoadString147()),
        new(StringTable.LoadString997(), StringTable.LoadString2620(), StringTable.LoadString2621()),
        new(StringTable.LoadString998(), StringTable.LoadString2622(), StringTable.LoadString2621()),
        new(StringTable.LoadString1000(), StringTable.LoadString2623(), StringTable.LoadString2621()),
        new(StringTable.LoadString752(), StringTable.LoadString2624(), StringTable.LoadString2602()),
        new(StringTable.LoadString783(), StringTable.LoadString2625(), StringTable.LoadString2602()),
        new(StringTable.LoadString2626(), StringTable.LoadString2627(), StringTable.LoadString2628()),
        new(StringTable.LoadString2629(), StringTable.LoadString2630(), StringTable.LoadString2628()),
        new(StringTable.LoadString972(), StringTable.LoadString2631(), StringTable.LoadString147()),
        new(StringTable.LoadString558(), StringTable.LoadString2632(), StringTable.LoadString2493()),
        new(StringTable.LoadString881(), StringTable.LoadString2633(), StringTable.LoadString2607()),
        new(StringTable.LoadString882(), StringTable.LoadString2634(), StringTable.LoadString2607()),
        new(StringTable.LoadString2635(), StringTable.LoadString2636(), StringTable.LoadString2493()),
        new(StringTable.LoadString2637(), StringTable.LoadString2638(), StringTable.LoadString2493()),
        new(StringTable.LoadString2639(), StringTable.LoadString2640(), StringTable.LoadString2493()),
        new(StringTable.LoadString969(), StringTable.LoadString2641(), StringTable.LoadString2495()),
        new(StringTable.LoadString970(), StringTable.LoadString2642(), StringTable.LoadString2621()),
        new(StringTable.LoadString878(), StringTable.LoadString2643(), StringTable.LoadString147()),
        new(StringTable.LoadString2644(), StringTable.LoadString2645(), StringTable.LoadString2646()),
        new(StringTable.LoadString2647(), StringTable.LoadString2648(), StringTable.LoadString2649()),
        new(StringTable.LoadString2650(), StringTable.LoadString2651(), StringTable.LoadString2652()),
        new(StringTable.LoadString2653(), StringTable.LoadString2654(), StringTable.LoadString2652()),
        new(StringTable.LoadString965(), StringTable.LoadString2655(), StringTable.LoadString2656()),
        new(StringTable.LoadString966(), StringTable.LoadString2657(), StringTable.LoadString2656()),
        new(StringTable.LoadString967(), StringTable.LoadString2658(), StringTable.LoadString2659()),
        new(StringTable.LoadString2660(), StringTable.LoadString2661(), StringTable.LoadString2615()),
        new(StringTable.LoadString2662(), StringTable.LoadString2663(), StringTable.LoadString2493()),
        new(StringTable.LoadString2664(), StringTable.LoadString2665(), StringTable.LoadString2493()),
        new(StringTable.LoadString2666(), StringTable.LoadString2667(), StringTable.LoadString2493()),
        new(StringTable.LoadString1548(), StringTable.LoadString2668(), StringTable.LoadString2649()),
        new(StringTable.LoadString1549(), StringTable.LoadString2669(), StringTable.LoadString147()),
        new(StringTable.LoadString1550(), StringTable.LoadString2670(), StringTable.LoadString171()),
        new(StringTable.LoadString1433(), StringTable.LoadString2671(), StringTable.LoadString2649()),
        new(StringTable.LoadString2672(), StringTable.LoadString2673(), StringTable.LoadString2659()),
        new(StringTable.LoadString2674(), StringTable.LoadString2675(), StringTable.LoadString2659()),
        new(StringTable.LoadString2676(), StringTable.LoadString2677(), StringTable.LoadString2659()),
        new(StringTable.LoadString2678(), StringTable.LoadString2679(), StringTable.LoadString2659()),
        new(StringTable.LoadString2680(), StringTable.LoadString2681(), StringTable.LoadString2659()),
        new(StringTable.LoadString2682(), StringTable.LoadString2683(), StringTable.LoadString2659()),
        new(StringTable.LoadString2684(), StringTable.LoadString2685(), StringTable.LoadString2659()),
        new(StringTable.LoadString2686(), StringTable.LoadString2687(), StringTable.LoadString2659()),
        new(StringTable.LoadString2688(), StringTable.LoadString2689(), StringTable.LoadString2659()),
        new(StringTable.LoadString2690(), StringTable.LoadString2691(), StringTable.LoadString2659()),
        new(StringTable.LoadString2692(), StringTable.LoadString2693(), StringTable.LoadString2659()),
        new(StringTable.LoadString2694(), StringTable.LoadString2695(), StringTable.LoadString2659()),
        new(StringTable.LoadString2696(), StringTable.LoadString2697(), StringTable.LoadString2659()),
        new(StringTable.LoadString2698(), StringTable.LoadString2699(), StringTable.LoadString2659()),
        new(StringTable.LoadString2700(), StringTable.LoadString2701(), StringTable.LoadString2659()),
        new(StringTable.LoadString2702(), StringTable.LoadString2703(), StringTable.LoadString2659())
    ];

    /// <summary>
    /// Patterns are loaded from StringTable and built once when the type initializes; an invalid
    /// pattern fails type initialization. ParseStatus uses xpdr, ParseSingle the next four patterns
    /// and ParseRecords otherVarName, and the group numbers those methods read must stay in step
    /// with the pattern texts.
    /// </summary>
    private static readonly Regex xpdr = new(StringTable.LoadString2704());
    private static readonly Regex genericAircraftVariable = new(StringTable.LoadString2705());
    private static readonly Regex dcsbiosAircraftVariable = new(StringTable.LoadString2706());
    private static readonly Regex customNumericVariable = new(StringTable.LoadString2707());
    private static readonly Regex customVariable = new(StringTable.LoadString2708());
    private static readonly Regex otherVarName = new(StringTable.LoadString2709());
}
