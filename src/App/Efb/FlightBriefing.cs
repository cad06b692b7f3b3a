using System;
using System.Collections.Generic;
using System.Linq;
using Aircraft.CabinSound;
using App.Text;

namespace App.Efb
{
    /// <summary>
    /// Everything worth surviving a refresh: mission/cabin progress, mid-mission state, and the airborne
    /// history needed to rebuild the Flight screen's trendlines.
    /// </summary>
    public sealed class FlightBriefing
    {
        /// <summary>How many airborne samples to carry, newest last.</summary>
        public const int MinutesPerDay = 1440;

        public DateTime SavedUtc { get; set; } // UTC
        public string Title { get; set; } = StringTable.LoadString124();
        public double Lat { get; set; }
        public double Lon { get; set; }
        public bool OnGround { get; set; }
        public bool BatteryOn { get; set; }
        /// <summary>
        /// Compared modulo one day, so only the time of day matters.
        /// </summary>
        public double? ZuluSeconds { get; set; } // zulu seconds at save, to cross-check the sim clock at restore

        // Coarse recovery point, restored so a refresh resumes where the flight was.
        public string Phase { get; set; } = StringTable.LoadString124();
        public bool HasFlown { get; set; }

        // Briefing + chosen outcomes.
        public Dictionary<string, string> Outcome { get; set; } = new();
        public List<string> Briefed { get; set; } = new();
        public double? Minimums { get; set; }
        public double? MissedApproachAltitude { get; set; }
        public string? RunwayPick { get; set; }

        // Startup resolution context.
        public bool PlanLoaded { get; set; }
        public bool FirstFlightOfDay { get; set; } = true;
        public bool FirstFlightKnown { get; set; } = true;
        public bool FireTestDone { get; set; }

        /// <summary>
        /// Null unless assigned; the other List properties without initializers are likewise null
        /// by default.
        /// </summary>
        public List<string[]> Log { get; set; }

        // The airborne span's own trace so a resumed Flight screen redraws what a page refresh would otherwise lose.
        public List<double?[]> Profile { get; set; }
        public double? AirborneS { get; set; } // accumulated airborne seconds so far (the profile x axis)
        public double? AltTrueFt { get; set; }
        public double? IndicatedAltitudeFt { get; set; }
        public double? HdgTrue { get; set; }

        public double? MagneticHeading { get; set; } // sim magnetic heading (degrees)
        public double? IndicatedAirspeedKt { get; set; } // sim indicated airspeed (knots)
        public double? TrueAirspeedKt { get; set; } // sim true airspeed (knots)
        public double? FuelLb { get; set; }
        public double? FuelLeftGal { get; set; }
        public double? FuelRightGal { get; set; }
        public double? SelectedAltitudeFt { get; set; } // MCP selected altitude (feet)

        // Phase-transition state.
        public List<double> Payload { get; set; }
        public string? Clearance { get; set; }
        public string? Destination { get; set; }
        public string? Recording { get; set; }
        public string? CabinSecureFor { get; set; }
        public List<string> CabinDone { get; set; }
        public bool CabinFlew { get; set; }

        public bool Settled { get; set; }

        /// <summary>The profile buffer (last MinutesPerDay samples) as save-ready rows.</summary>
        public static List<double?[]> ToSeries(IEnumerable<(TimeSpan Elapsed, double AltFt, double NrmG)> points) =>
            points.Where(p => !double.IsNaN(p.AltFt)).TakeLast(MinutesPerDay)
                  .Select(p => new double?[] { p.Elapsed.TotalSeconds, Math.Round(p.AltFt), double.IsNaN(p.NrmG) ? null : Math.Round(p.NrmG, 2) }).ToList();

        /// <summary>Decoded profile rows back into buffer form (malformed rows dropped; a missing load factor becomes NaN).</summary>
        public static List<(TimeSpan, double, double)> FromSeries(List<double?[]> rows) =>
            (rows ?? new()).Where(r => r is { Length: 3 } && r[0] is not null && r[1] is not null)
                           .Select(r => (TimeSpan.FromSeconds(r[0]!.Value), r[1]!.Value, r[2] ?? double.NaN)).ToList();

        /// <summary>No mission state at all.</summary>
        public bool Empty => Outcome.Count == 0 && Briefed.Count == 0 && Phase == StringTable.LoadString2311();

        /// <summary>The resume prompt predicate: an unfinished flight of this plan.</summary>
        public (bool Resume, bool Vouched, string? Reason) Validate(AircraftState state, string title, DateTime utcNow)
        {
            if (Empty) return (false, false, StringTable.LoadString2312());
            if (!string.Equals(Title, title, StringComparison.OrdinalIgnoreCase)) return (false, false, StringTable.LoadString2313());
            // Ground saves defer entirely to BlockReason and are never vouched.
            if (OnGround)
            {
                var wrong = BlockReason(state, title, utcNow);
                return wrong is null ? (true, false, null) : (false, false, wrong);
            }
            var age = utcNow - SavedUtc;
            // Airborne saves use their own staleness limit, reported in hours rather than minutes.
            if (age < TimeSpan.FromSeconds(-5) || age > Limits.AirborneStaleAfter)
                return (false, false, StringTable.LoadString2314() + Math.Abs(age.TotalHours).ToString(StringTable.LoadString2315()) + StringTable.LoadString2316());
            // An airborne resume is vouched for only when the live aircraft is also airborne and
            // within 10 nm of the saved position.
            return (true, state.Has(StringTable.LoadString1522()) && state.Has(StringTable.LoadString1523()) &&
                    NavMath.DistanceNm(Lat, Lon, state[StringTable.LoadString1522()], state[StringTable.LoadString1523()]) <= 10 && !state.OnGround, null);
        }

        /// <summary>The specific reason a save cannot be offered, or null if it is usable.</summary>
        public string? BlockReason(AircraftState state, string title, DateTime utcNow)
        {
            if (Empty) return StringTable.LoadString2312();
            if (!string.Equals(Title, title, StringComparison.OrdinalIgnoreCase)) return StringTable.LoadString2313();
            var age = utcNow - SavedUtc;
            // A save up to five seconds in the future is tolerated for clock skew; anything
            // earlier or older than StaleAfter is refused.
            if (age < TimeSpan.FromSeconds(-5) || age > StaleAfter)
                return StringTable.LoadString2314() + Math.Abs(age.TotalMinutes).ToString(StringTable.LoadString50()) + StringTable.LoadString2317();
            // Only checked when the battery was on at save; a missing value passes.
            if (BatteryOn && state.IntOrNull(StringTable.LoadString1463()) is { } load && load != 2) return StringTable.LoadString2318();
            if (!state.Has(StringTable.LoadString1522()) || !state.Has(StringTable.LoadString1523())) return StringTable.LoadString2319();
            var dist = NavMath.DistanceNm(Lat, Lon, state[StringTable.LoadString1522()], state[StringTable.LoadString1523()]);
            // A ground-to-ground resume must sit within 2 nm; otherwise the allowance grows with
            // age, e.g. 3 minutes old gives 5+10*3 = 35 nm. A negative age counts as zero.
            var allow = OnGround && state.OnGround ? 2 : 5 + 10 * Math.Max(0, age.TotalMinutes);
            if (dist > allow) return StringTable.LoadString2320() + dist.ToString(StringTable.LoadString50()) + StringTable.LoadString2321();
            // A save taken airborne but restored on the ground within two minutes is refused.
            if (!OnGround && state.OnGround && age < TimeSpan.FromMinutes(2)) return StringTable.LoadString2322();
            if (ZuluSeconds is { } zulu && state.Has(StringTable.LoadString589()))
            {
                // Wraps the zulu difference into 0..86399 seconds so a save before midnight and a
                // restore after it still compare; the extra +86400 keeps a negative remainder
                // positive.
                var clockGap = ((state[StringTable.LoadString589()] - zulu) % 86_400 + 86_400) % 86_400;
                // A gap over half a day means the sim clock went backwards or jumped a full day
                // rather than forwards by the save's age.
                if (clockGap > 43_200) return StringTable.LoadString2323();
                // Allows the sim clock to run up to 16 times faster than wall time, plus two
                // minutes; e.g. a save 5 minutes old tolerates a gap of 300*16+120 = 4920 seconds.
                if (clockGap > Math.Max(0, age.TotalSeconds) * 16 + 120) return StringTable.LoadString2324();
            }
            return null;
        }

        /// <summary>How old a save may be before it is no longer offered.</summary>
        public static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(45);
    }
}
