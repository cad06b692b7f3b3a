/*
 * Holds the mutable state of one checklist run as settable properties and get-only collections
 * that callers fill and read between steps. BuildBriefing is the only logic: it merges the flight
 * plan and METAR reports into the shared Briefing instance, filling gaps without overwriting
 * values already set, and caches parsed METARs back into this object. Collections are created once
 * and never replaced, so callers change their contents in place.
 */
using System;
using System.Collections.Generic;
using Advisories;
using App.Efb;
using App.Text;

namespace Aircraft.CabinSound
{
    /// <summary>Mutable flight state for one checklist run, owned and seeded by the caller.</summary>
    public sealed class FlightProgress
    {
        /// <summary>
        /// Starts with all seven settings null, so Perf is never null, though none of its values
        /// are known yet.
        /// </summary>
        public PerformanceSettings Perf { get; set; } = new PerformanceSettings(null, null, null, null, null, null, null);
        public int? TakeoffFlapIndex { get; set; }
        public bool TakeoffDataArmed { get; set; }
        public IReadOnlyList<StatusReport.NamedValue> TakeoffMismatches { get; set; } = Array.Empty<StatusReport.NamedValue>();
        public bool DepPerfReady { get; set; }
        public TimeSpan? LandedAt { get; set; }
        public double? PlannedCruiseFt { get; set; }
        public bool AskPushback { get; set; }
        public bool? PushbackWanted { get; set; }
        public bool PushbackSeen { get; set; }
        public double? TakeoffTrim { get; set; }
        public bool? ApproachIsIls { get; set; }
        public bool? NavSourceIsFms { get; set; }
        /// <summary>Transition altitude, feet.</summary>
        public double TransitionAltitude { get; set; } = 18000;
        /// <summary>
        /// Defaults to the same 18000 as TransitionAltitude; the two are set independently.
        /// </summary>
        public double TransitionLevel { get; set; } = 18000;
        public bool FirstFlightOfDay { get; set; } = true;
        public bool FirstFlightKnown { get; set; } = true;
        public bool FoHandlesApu { get; set; } = true;
        public bool FoHandlesWingLights { get; set; } = true;
        /// <summary>
        /// Both briefing lengths start from the same string table entry and can diverge later.
        /// </summary>
        public string TakeoffBriefingLength { get; set; } = StringTable.LoadString261();
        public string ApproachBriefingLength { get; set; } = StringTable.LoadString261();

        public bool StandbyAligning { get; set; }
        public bool FireTestDone { get; set; }
        /// <summary>
        /// Get-only: callers add and remove entries, and the set lives as long as this object.
        /// </summary>
        public HashSet<string> EmsTestsDone { get; } = new();
        public HashSet<string> EmsTestsRunning { get; } = new();
        public bool BusCasSeen { get; set; }
        public bool StallPusherDone { get; set; }
        public bool StallCasSeen { get; set; }
        public bool StallProtectCasSeen { get; set; }
        public HashSet<string> StallCasActive { get; } = new();
        public bool CvrTested { get; set; }
        public bool CvrTestPressed { get; set; }
        public Dictionary<string, TimeSpan> EmsTestQuietSince { get; } = new();
        public bool BrakesChecked { get; set; }
        public bool ReversersChecked { get; set; }
        public TimeSpan? ApuBleedOffSince { get; set; }
        public bool FireTestRunning { get; set; }
        public TimeSpan? ApuAtSpeedSince { get; set; }
        public TimeSpan? StabTrimMovedAt { get; set; }
        public bool CruiseCheck { get; set; } = true;
        public string FlightControlsToDo { get; set; }

        public MetarReport? DepartureMetar { get; set; }
        public MetarReport? DestinationMetar { get; set; }
        public Altimeter? DepartureAtisQnh { get; set; }
        public Altimeter? DestinationAtisQnh { get; set; }
        public FlightPlan? Plan { get; set; }
        public int? AddonPassengers { get; set; }

        /// <summary>
        /// Rebuild the briefing from the current Plan and METARs.
        /// </summary>
        public Briefing BuildBriefing()
        {
            // Mutates the Briefing held by this object in place and returns that same instance, so
            // every holder of it sees the changes.
            var b = Briefing;
            var fp = Plan;
            if (fp is not null)
            {
                // The ??= steps copy plan values only into fields that are still null, so values
                // already on the briefing take precedence over the plan.
                b.Departure ??= fp.Origin;
                b.Destination ??= fp.Destination;
                b.TakeoffRunway ??= fp.OriginRunway;
                b.Sid ??= fp.Sid;
                // Parses the plan's raw METAR only when no report is stored yet and stores the
                // result, so a later plan change is not reparsed while a report remains.
                DepartureMetar ??= (fp.OriginMetar is { } depRaw ? MetarReader.ParseReport(depRaw) : null);
                DestinationMetar ??= (fp.DestinationMetar is { } arrRaw ? MetarReader.ParseReport(arrRaw) : null);
            }
            // Copied on every call, so the briefing always reflects the current MagVarEast,
            // including null.
            b.MagVarEast = MagVarEast;
            b.DepartureHazards = BriefingText.WeatherPhrases(DepartureMetar);
            b.DestinationHazards = BriefingText.WeatherPhrases(DestinationMetar);
            var dep = DepartureMetar;
            if (dep is { Valid: true })
                b.DepartureWeather = dep.GetWind();
            var dest = DestinationMetar;
            if (dest is { Valid: true })
            {
                // QNH precedence is ArrPerfQnh, then the METAR value. The temperature goes
                // ArrPerfOatC, then the METAR temperature, then the briefing's existing value. For
                // example, a METAR without a temperature and no ArrPerfOatC keeps the old
                // DestinationOatC.
                b.DestinationWeather = dest.GetWind() with { Qnh = b.ArrPerfQnh ?? dest.Qnh };
                b.DestinationOatC = b.ArrPerfOatC ?? dest.TemperatureC ?? b.DestinationOatC;
            }
            else if (b.ArrPerfQnh is { } arrPerfQnh)
            {
                // No usable METAR for the destination, but a QNH is known: set it alone.
                var w = b.DestinationWeather ?? new WindReport(null, null, null, null);
                // Keeps any existing wind fields and replaces only Qnh; with no earlier wind, all
                // other fields are null.
                b.DestinationWeather = w with { Qnh = arrPerfQnh };
            }
            return b;
        }

        /// <summary>
        /// Starts non-null so BuildBriefing can mutate it without a null check.
        /// </summary>
        public Briefing Briefing { get; set; } = new Briefing();
        public HashSet<string> Briefed { get; } = new();
        public bool EnginesHaveRun { get; set; }
        public bool EnginesStarting { get; set; }
        public bool? ApproachHasGlideslope { get; set; }
        public TimeSpan? OnRunwaySince { get; set; }
        /// <summary>Magnetic variation, east positive.</summary>
        public double? MagVarEast { get; set; }
        public bool MustLeaveRunway { get; set; }

        /// <summary>
        /// Get-only map from string keys to TimeSpan values, shared across the run like the sets
        /// above.
        /// </summary>
        public Dictionary<string, TimeSpan> Completed { get; } = new();
    }
}
