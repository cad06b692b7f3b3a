using System.Text.Json;
using Aircraft.CabinSound;
using App.Efb;
using App.Text;

namespace App;

/// <summary>The runways of the airports the hub has described, and which one the aircraft is on final for.</summary>
public sealed class RunwayStore
{
    /// <summary>How far out a final is looked for, and how far off the runway's direction the aircraft may be.</summary>
    public const double FinalRangeNm = 15, FinalAngleDegrees = 10;

    private readonly Dictionary<string, List<Runway>> byAirport = new(StringComparer.OrdinalIgnoreCase);

    public bool Has(string ident) => byAirport.ContainsKey(ident);

    public void Set(string ident, List<Runway> runways) => byAirport[ident] = runways;

    /// <summary>
    /// The runway whose threshold lies ahead within FinalRangeNm, in the runway's direction as seen
    /// from the aircraft and with the aircraft heading that way; the nearest such one, with its
    /// distance. Null without a position or heading.
    /// </summary>
    public (Runway, double)? FindFinal(AircraftState snapshot)
    {
        string lat = StringTable.LoadString1522(), lon = StringTable.LoadString1523(), heading = StringTable.LoadString1549();
        if (!snapshot.Has(lat) || !snapshot.Has(lon) || !snapshot.Has(heading))
            return null;
        (Runway, double)? best = null;
        foreach (Runway runway in byAirport.Values.SelectMany(list => list))
        {
            double distance = NavMath.DistanceNm(snapshot[lat], snapshot[lon], runway.Lat, runway.Lon);
            if (distance > FinalRangeNm || Off(Bearing(snapshot[lat], snapshot[lon], runway.Lat, runway.Lon), runway.DirectionTrue) > FinalAngleDegrees
                || Off(snapshot[heading], runway.DirectionTrue) > FinalAngleDegrees * 3)
                continue;
            if (best is not { } nearest || distance < nearest.Item2)
                best = (runway, distance);
        }
        return best;
    }

    /// <summary>
    /// The runway the aircraft stands on heading along it: ahead of its threshold within its length,
    /// within half its width of the centre line, and turned at most FinalAngleDegrees off its
    /// direction. Null without a position or heading.
    /// </summary>
    public Runway? FindLinedUp(AircraftState snapshot)
    {
        string lat = StringTable.LoadString1522(), lon = StringTable.LoadString1523(), heading = StringTable.LoadString1549();
        if (!snapshot.Has(lat) || !snapshot.Has(lon) || !snapshot.Has(heading))
            return null;
        foreach (Runway runway in byAirport.Values.SelectMany(list => list))
        {
            double metres = NavMath.DistanceNm(runway.Lat, runway.Lon, snapshot[lat], snapshot[lon]) * 1852;
            double off = Off(Bearing(runway.Lat, runway.Lon, snapshot[lat], snapshot[lon]), runway.DirectionTrue) * Math.PI / 180;
            if (off <= Math.PI / 2 && metres * Math.Cos(off) <= runway.LengthM && metres * Math.Sin(off) <= runway.WidthM / 2
                && Off(snapshot[heading], runway.DirectionTrue) <= FinalAngleDegrees)
                return runway;
        }
        return null;
    }

    /// <summary>An airport's runways from the hub's airport message; null when it names no airport or no runway.</summary>
    public static (string, List<Runway>)? Parse(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;
        if (!root.TryGetProperty(StringTable.GetText397(), out JsonElement ident) || ident.ValueKind != JsonValueKind.String
            || !root.TryGetProperty(StringTable.RunwaysField(), out JsonElement list) || list.ValueKind != JsonValueKind.Array)
            return null;
        List<Runway> runways = [];
        foreach (JsonElement item in list.EnumerateArray())
        {
            if (Number(item, StringTable.RunwayLatField()) is not double runwayLat || Number(item, StringTable.RunwayLonField()) is not double runwayLon
                || Number(item, StringTable.RunwayHeadingField()) is not double direction
                || !item.TryGetProperty(StringTable.RunwayNameField(), out JsonElement name) || name.ValueKind != JsonValueKind.String)
                continue;
            runways.Add(new Runway(runwayLat, runwayLon, direction, Number(item, StringTable.RunwayLengthField()) ?? 0, Number(item, StringTable.RunwayWidthField()) ?? 0,
                name.GetString()!, Text(item, StringTable.RunwayPrimaryField()), Text(item, StringTable.RunwaySecondaryField())));
        }
        return runways.Count > 0 ? (ident.GetString()!.Trim().ToUpperInvariant(), runways) : null;

        static double? Number(JsonElement item, string key) =>
            item.TryGetProperty(key, out JsonElement value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : null;

        static string Text(JsonElement item, string key) =>
            item.TryGetProperty(key, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : StringTable.GetText33();
    }

    private static double Bearing(double lat1, double lon1, double lat2, double lon2)
    {
        double f1 = lat1 * Math.PI / 180, f2 = lat2 * Math.PI / 180, dl = (lon2 - lon1) * Math.PI / 180;
        double y = Math.Sin(dl) * Math.Cos(f2), x = Math.Cos(f1) * Math.Sin(f2) - Math.Sin(f1) * Math.Cos(f2) * Math.Cos(dl);
        return (Math.Atan2(y, x) * 180 / Math.PI + 360) % 360;
    }

    private static double Off(double a, double b) => Math.Abs(((a - b) % 360 + 540) % 360 - 180);
}
