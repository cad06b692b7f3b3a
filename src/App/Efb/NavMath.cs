using static System.Math;
using Aircraft.CabinSound;

namespace App.Efb;

public static class NavMath
{
    private const double EarthRadiusNm = 3440.065;

    /// <summary>Great-circle distance in nautical miles with the standard spherical formula.</summary>
    public static double DistanceNm(double lat1, double lon1, double lat2, double lon2)
    {
        double dLat = ToRadians(lat2 - lat1), dLon = ToRadians(lon2 - lon1);
        double a = Sin(dLat / 2) * Sin(dLat / 2) + Cos(ToRadians(lat1)) * Cos(ToRadians(lat2)) * Sin(dLon / 2) * Sin(dLon / 2);
        // Min guards Asin against a value slightly above 1 from rounding at antipodal points.
        return 2 * EarthRadiusNm * Asin(Min(1, Sqrt(a)));
    }

    /// <summary>Along-track and total route distance, in nm, of a position against the route's located fixes;
    /// null with fewer than two of them.</summary>
    public static (double along, double total)? GetLegProgress(double lat, double lon, IReadOnlyList<PlanFix> fixes)
    {
        var f = fixes.Where(x => !double.IsNaN(x.Lat) && !double.IsNaN(x.Lon)).ToList();
        if (f.Count < 2)
            return null;
        double traveled = 0, best = double.MaxValue, cross = 0;
        for (int i = 0; i + 1 < f.Count; i++)
        {
            var on = DistanceNm(f[i].Lat, f[i].Lon, lat, lon);
            var off = CrossTrackDistanceNm(lat, lon, new[] { f[i], f[i + 1] });
            // A later leg replaces the best one only when it is closer by more than 0.01 nm, so on
            // near ties the earlier leg wins.
            if (off < best - 0.01)
            {
                best = off;
                // The along-leg distance comes from a flat right triangle, using the distance to
                // the leg start and the off-track distance. It is clamped at zero against
                // rounding.
                var along = Sqrt(Max(0, on * on - off * off));
                // This is capped at the leg length, so a position past the leg's end counts as
                // that leg's end.
                cross = traveled + Min(DistanceNm(f[i].Lat, f[i].Lon, f[i + 1].Lat, f[i + 1].Lon), along); // distance back to beginning
            }
            traveled += DistanceNm(f[i].Lat, f[i].Lon, f[i + 1].Lat, f[i + 1].Lon);
        }
        return (cross, traveled);
    }

    /// <summary>Route-aware off-track distance in nm, not merely distance to the nearest waypoint;
    /// a single usable waypoint gives the distance to it.</summary>
    public static double CrossTrackDistanceNm(double lat, double lon, IReadOnlyList<PlanFix> fixes)
    {
        double lat0 = lat, lon0 = lon;
        // Uses a local flat projection in nm, one degree being 60 nm, with longitude scaled by the
        // cosine of the current latitude. It holds only near the aircraft.
        double scale = Cos(ToRadians(lat)) * 60;

        // Normalises the longitude difference into the range -180 to 180 so that routes across the
        // antimeridian stay continuous.
        static double LonDelta(double lon0, PlanFix f) { var dl = f.Lon - lon0; if (dl > 180) dl -= 360;  if (dl < -180) dl += 360; return dl; }
        double[][] u = fixes.Where(f => !double.IsNaN(f.Lat) && !double.IsNaN(f.Lon)).
                             Select(f => new[] { LonDelta(lon0, f) * scale, (f.Lat - lat0) * 60 }).ToArray();

        double min = double.MaxValue;
        for (int i = 0; i + 1 < u.Length; i++)
        {
            double[] S = u[i], Q = u[i + 1];  // start, end points
            double ex = Q[0] - S[0], ey = Q[1] - S[1];                                                 // segment's length, x and y
            // The projection of the origin onto the segment is clamped to its ends, and a
            // zero-length segment uses its start point.
            double l = (ex * ex + ey * ey) == 0 ? 0 : Math.Clamp(-(S[0] * ex + S[1] * ey) / (ex * ex + ey * ey), 0, 1); // move along it
            double fx = S[0] + l * ex, fy = S[1] + l * ey;
            min = Min(min, Sqrt(fx * fx + fy * fy));                                                   // distance to nearest point
        }
        // With no usable fixes, MaxValue is returned.
        if (u.Length == 1) return Sqrt(u[0][0] * u[0][0] + u[0][1] * u[0][1]);
        return min;
    }

    internal static double ToRadians(double degrees) => degrees * PI / 180;
}
