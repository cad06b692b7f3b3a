/*
 * Turns a JSON takeoff message from the flight bag into an immutable record, filling a different
 * set of fields depending on which source sent it. Parse loads the document and reads values
 * through local helpers that try several property names in turn and skip missing or wrongly typed
 * ones. It normalises some texts and numbers, builds the record from its positional fields, then
 * sets the init-only properties in a with expression. ReadMismatch copies flagged fields into
 * name/value pairs, and TakeoffKey joins the main performance values into one string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using Advisories;
using App.Text;

namespace App.Efb;

/// <summary>Takeoff performance data as reported by the flight bag, parsed from its JSON message.</summary>
public sealed record TakeoffSetup(
    bool Sent,
    double? V1Speed,
    double? VrSpeed,
    double? V2Speed,
    double? FlexTemperature,
    double? EnginePressureRatio,
    double? Vref,
    string? Airport,
    string? Runway,
    int? FlapDegrees,
    string? Autobrake,
    double? QnhInHg,
    int? OutsideAirTemp)
{
    /// <summary>
    /// Read from the same property names as Sent, but compared against a different table string, so
    /// the two flags come from one field.
    /// </summary>
    public bool Armed { get; init; }

    /// <summary>
    /// string.Join writes null elements as empty strings, so absent values still keep their
    /// separator slots and the field positions stay fixed.
    /// </summary>
    public string TakeoffKey
        => string.Join(StringTable.LoadString96(), new object?[] { Airport, Runway, V1Speed, VrSpeed, V2Speed, FlexTemperature, EnginePressureRatio, FlapDegrees, Trim });

    public bool CanSend { get; init; }

    /// <summary>
    /// Only ever true for messages from the non-matching source; the matching branch forces it to
    /// false.
    /// </summary>
    public bool ForOrigin { get; init; }

    /// <summary>
    /// Left unrounded, and set only for the matching source.
    /// </summary>
    public double? Trim { get; init; }

    /// <summary>
    /// Defaults to an empty list so records built outside Parse never carry a null here.
    /// </summary>
    public IReadOnlyList<StatusReport.NamedValue> Mismatch { get; init; } = Array.Empty<StatusReport.NamedValue>();

    /// <summary>Collects the fields listed in the message's mismatch array together with their reported values.</summary>
    private static List<StatusReport.NamedValue> ReadMismatch(JsonElement root)
    {
        var list = new List<StatusReport.NamedValue>();
        // A missing or non-array property yields an empty list rather than null.
        if (!root.TryGetProperty(StringTable.LoadString2032(), out var names) || names.ValueKind != JsonValueKind.Array)
            return list;
        foreach (var item in names.EnumerateArray())
        {
            // Non-string and empty entries are skipped; a name listed twice is added twice.
            if (item.ValueKind != JsonValueKind.String) continue;
            var name = item.GetString();
            if (name == null || name.Length == 0) continue;
            // The value is turned into a string here, so the list holds no JsonElement and stays
            // valid after the JsonDocument in Parse is disposed. Objects, arrays, JSON null and
            // missing properties all give a null value, but the name is still added.
            string? value = root.TryGetProperty(name, out var element)
                ? element.ValueKind switch
                {
                    JsonValueKind.String => element.GetString(),
                    JsonValueKind.Number => element.GetDouble().ToString(StringTable.LoadString2033(), CultureInfo.InvariantCulture),
                    JsonValueKind.True => StringTable.LoadString2034(),
                    JsonValueKind.False => StringTable.LoadString1648(),
                    _ => null,
                }
                : null;
            list.Add(new StatusReport.NamedValue(name, value));
        }
        return list;
    }

    public bool? ApuOn { get; init; }

    /// <summary>Parses a takeoff message; returns null when the JSON is invalid or not an object.</summary>
    public static TakeoffSetup? Parse(string source, string json)
    {
        try
        {
            // Disposal happens only after the with expression at the end has run, so every helper
            // reads a live document.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return null;

            var sent = ReadString(new[] { StringTable.LoadString2035(), StringTable.LoadString2036() }) == StringTable.LoadString2037();

            var runway = ReadString(new[] { StringTable.LoadString2038(), StringTable.LoadString2039() });
            // Drops the first two characters only when the text starts with the table prefix; any
            // other runway text is kept as given.
            if (runway != null && runway.StartsWith(StringTable.LoadString136()))
                runway = runway.Substring(2);

            var flapsText = ReadString(new[] { StringTable.LoadString2040() });
            // Only the text after the fourth character is parsed, and only when the prefix
            // matches. If the prefix is absent or the rest isn't an integer, FlapDegrees is null.
            int? flapDegrees = flapsText != null && flapsText.StartsWith(StringTable.LoadString2041()) && int.TryParse(flapsText.Substring(4), out var flaps)
                ? flaps
                : null;

            var autobrakeText = ReadString(new[] { StringTable.LoadString924(), StringTable.LoadString2042() });
            string? autobrake;
            // Four exact texts are swapped for table values; any other text, including null,
            // passes through unchanged.
            if (autobrakeText == StringTable.LoadString158()) autobrake = StringTable.LoadString104();
            else if (autobrakeText == StringTable.LoadString159()) autobrake = StringTable.LoadString105();
            else if (autobrakeText == StringTable.LoadString160()) autobrake = StringTable.LoadString106();
            else if (autobrakeText == StringTable.LoadString161()) autobrake = StringTable.LoadString107();
            else autobrake = autobrakeText;

            var temperature = ReadNumber(new[] { StringTable.LoadString2043() });
            // Math.Round uses round-half-to-even here, so 2.5 becomes 2 and 3.5 becomes 4, unlike
            // ReadRounded.
            int? outsideAirTemp = temperature.HasValue ? (int)Math.Round(temperature.Value) : null;

            // Selects which branch fills the record: speeds, EPR, flaps and trim for the matching
            // source, and Vref, autobrake and QNH for every other source.
            var isSource = source == StringTable.LoadString1530();
            TakeoffSetup setup;
            if (!isSource)
            {
                setup = new TakeoffSetup(
                    sent,
                    null,
                    null,
                    null,
                    ReadRounded(new[] { StringTable.LoadString2044() }),
                    null,
                    ReadRounded(new[] { StringTable.LoadString2045(), StringTable.LoadString2046() }),
                    ReadString(new[] { StringTable.LoadString2047(), StringTable.LoadString2020() }),
                    runway,
                    null,
                    autobrake,
                    ReadNumber(new[] { StringTable.LoadString2048() }),
                    outsideAirTemp);
            }
            else
            {
                var eprValue = ReadNumber(new[] { StringTable.LoadString2052() });
                // Kept to two decimals; the other performance numbers go through ReadRounded to
                // whole units.
                double? epr = eprValue.HasValue ? Math.Round(eprValue.Value, 2) : null;
                setup = new TakeoffSetup(
                    sent,
                    ReadRounded(new[] { StringTable.LoadString2049() }),
                    ReadRounded(new[] { StringTable.LoadString2050() }),
                    ReadRounded(new[] { StringTable.LoadString2051() }),
                    ReadRounded(new[] { StringTable.LoadString2044() }),
                    epr,
                    null,
                    ReadString(new[] { StringTable.LoadString2053() }),
                    runway,
                    flapDegrees,
                    null,
                    null,
                    outsideAirTemp);
            }

            // Only a JSON true literal counts; a string such as "true" leaves CanSend false.
            var canSend = root.TryGetProperty(StringTable.LoadString2057(), out var canSendElement) && canSendElement.ValueKind == JsonValueKind.True;

            var apuText = ReadString(new[] { StringTable.LoadString1026() });
            bool? apuOn;
            // Any text other than the two table values, or a missing property, leaves ApuOn null.
            if (apuText == StringTable.LoadString2058()) apuOn = true;
            else if (apuText == StringTable.LoadString161()) apuOn = false;
            else apuOn = null;

            return setup with
            {
                Trim = isSource ? ReadNumber(new[] { StringTable.LoadString2054() }) : null,
                ForOrigin = !isSource && ReadString(new[] { StringTable.LoadString2055() }) == StringTable.LoadString2056(),
                CanSend = canSend,
                Armed = ReadString(new[] { StringTable.LoadString2035(), StringTable.LoadString2036() }) == StringTable.LoadString1684(),
                Mismatch = isSource ? ReadMismatch(root) : Array.Empty<StatusReport.NamedValue>(),
                ApuOn = apuOn,
            };

            // Returns the first name whose value is a JSON number or a string that parses to a
            // finite number under the invariant culture. A present but unusable value moves on to
            // the next name instead of stopping the search.
            double? ReadNumber(string[] names)
            {
                foreach (var name in names)
                {
                    if (!root.TryGetProperty(name, out var element)) continue;
                    if (element.ValueKind == JsonValueKind.Number)
                        return element.GetDouble();
                    if (element.ValueKind == JsonValueKind.String
                        && double.TryParse(element.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
                        && !double.IsNaN(parsed) && !double.IsInfinity(parsed))
                        return parsed;
                }
                return null;
            }

            string? ReadString(string[] names)
            {
                foreach (var name in names)
                {
                    // Empty strings are treated like missing ones, so a later alternate name can
                    // still supply the value.
                    if (root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String)
                    {
                        var text = element.GetString();
                        if (text != null && text.Length > 0)
                            return text;
                    }
                }
                return null;
            }

            double? ReadRounded(string[] names)
            {
                var value = ReadNumber(names);
                // Rounds halves upward: 141.5 becomes 142 and -2.5 becomes -2.
                return value.HasValue ? Math.Floor(value.Value + 0.5) : null;
            }
        }
        catch (JsonException)
        {
            // Malformed JSON yields null, the same result as a non-object root.
            return null;
        }
    }
}
