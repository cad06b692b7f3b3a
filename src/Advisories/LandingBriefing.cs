/*
 * Builds first-officer callouts from the briefing and the live aircraft state each time
 * CheckBriefing is called, appending them to Lines. BuildCrosswindCallout splits a reported wind
 * into crosswind and tailwind parts against a runway heading, and CheckBriefing uses it for both
 * departure and arrival winds. Repeats across calls are held back by the _raised id set, the last
 * unplanned runway and the high-altitude timer start. Reset clears those three so callouts can be
 * said again, but leaves Lines intact.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aircraft.CabinSound;
using App.Text;
using ZalmeVex.Core;

namespace Advisories
{
    /// <summary>
    /// Turns the briefing and the live aircraft state into first-officer callouts:
    /// winds for the planned runways, a runway that was not planned, missing landing
    /// data, an unbriefed approach, a long time high up, and cold oil before takeoff.
    /// </summary>
    public sealed class LandingBriefing
    {
        public const string WindsTitle = "Winds";
        public const string TailWindWarning = "knots on the tail";
        public const string WrongRunwayWarning = "Wrong runway";
        public const string PlannedRunwayPrefix = "We planned";
        public const string LandingDataMissing = "Landing data's not in";
        public const string ApproachNotBriefed = "The approach isn't briefed";
        public const string CabinAltitudeCheck = "Check cabin altitude";
        public const string OilTempLowWarning = "Oil temperature's below twenty";
        /// <summary>
        /// A rounded crosswind below this is left unsaid, while a tailwind is reported from one
        /// knot.
        /// </summary>
        public const int CrosswindThreshold = 5;
        /// <summary>
        /// CheckBriefing compares against literal values equal to these two constants rather than
        /// reading them, so changing a constant alone does not move the thresholds.
        /// </summary>
        public const double AltitudeTimerStart = 8200d;
        public const double AltitudeTimerReset = 7500d;
        public const double GroundSpeedLimit = 20d;

        public static readonly string[] AllCallouts =
        [
            StringTable.LoadString2150(),
            StringTable.LoadString169(),
            StringTable.LoadString168(),
            StringTable.LoadString2151(),
            StringTable.LoadString2152(),
            StringTable.LoadString2153(),
            StringTable.LoadString2154(),
            StringTable.LoadString2155(),
            StringTable.LoadString2156(),
            StringTable.LoadString2157(),
        ];
        /// <summary>
        /// How long the aircraft must stay above the altitude threshold, without a break, before
        /// the cabin-altitude callout.
        /// </summary>
        public static readonly TimeSpan AltitudeAlertDelay = TimeSpan.FromSeconds(10d);

        /// <summary>
        /// Grows with every callout, and Reset does not empty it.
        /// </summary>
        private readonly List<CalloutMessage> _lines = [];
        /// <summary>
        /// Holds the ids already said: HashSet.Add returns false for a duplicate, and that blocks
        /// the repeat.
        /// </summary>
        private readonly HashSet<string> _raised = [];
        /// <summary>
        /// Remembers the unplanned runway last announced, so the same one is not announced again on
        /// every call.
        /// </summary>
        private string? _announcedRunway;

        public List<CalloutMessage> Lines => _lines;

        /// <summary>
        /// Stamps each callout with the state's time and the first officer as speaker.
        /// </summary>
        private void Add(AircraftState state, string id, string text)
        {
            Lines.Add(new CalloutMessage(state.TimeUtc, Speaker.FirstOfficer, id, text));
        }

        /// <summary>
        /// Returns null when there is no weather, the wind is calm or missing, or the runway
        /// heading cannot be parsed.
        /// </summary>
        public static string? BuildCrosswindCallout(WindReport? weather, string? loadedOn, double? magVarEast)
        {
            if (weather == null)
            {
                return null;
            }

            if (weather.WindSpeed is not { } knots || knots <= 0)
            {
                return null;
            }

            if (weather.WindDirection is not { } direction || ChecklistRules.ParseRunwayHeading(loadedOn) is not { } rwy)
            {
                return null;
            }

            // Subtracts the east magnetic variation (zero when unknown) and then the runway
            // heading, treated as degrees, to get the wind angle off the runway in radians. For
            // example, wind 270 at 10 knots on heading 240 gives 30°: across is 5 and along is
            // about 8.66.
            var dir = (direction - magVarEast.GetValueOrDefault() - rwy) * Math.PI / 180d;

            var across = knots * Math.Sin(dir);
            var along = knots * Math.Cos(dir);

            var crosswind = (int)Math.Round(Math.Abs(across));
            // Along is positive for a headwind, so it is negated. In the example this gives -9,
            // and no tailwind is reported.
            var tailwind = (int)Math.Round(-along);

            var reported = new List<string>();

            if (crosswind >= CrosswindThreshold)
            {
                // The sign of across chooses between the two side words. In the example, 5 knots
                // meets the threshold and is spoken.
                reported.Add(LevelPhrases.SpokenNumber(crosswind) + StringTable.LoadString77() + (across > 0d ? StringTable.LoadString169() : StringTable.LoadString168()));
            }

            if (tailwind >= 1)
            {
                reported.Add(LevelPhrases.SpokenNumber(tailwind) + StringTable.GetString2726());
            }

            // Returns null when neither component qualifies.
            return reported.Count > 0 ? StringTable.GetString2727() + string.Join(StringTable.LoadString62(), reported) : null;
        }

        public void CheckBriefing(AircraftState state, FlightPhase phase, FlightProgress progress, string? linedUpOn, string? notPlanned, IEnumerable<CalloutMessage> spoken)
        {
            var briefing = progress.BuildBriefing();

            // Each callout below is gated on a specific earlier message id having been spoken, and
            // is said once until Reset.
            var heard = spoken.Select(m => m.Id).ToHashSet();

            if (heard.Contains(StringTable.LoadString1424()))
            {
                // The runway actually lined up on takes precedence over the briefed takeoff
                // runway.
                if (BuildCrosswindCallout(briefing.DepartureWeather, linedUpOn ?? briefing.TakeoffRunway, briefing.MagVarEast) is { } departureWinds
                    && _raised.Add(StringTable.GetString2728()))
                {
                    Add(state, StringTable.GetString2728(), departureWinds);
                }
            }

            // Clearing this lets the same runway be announced again if it becomes unplanned later.
            if (notPlanned == null)
            {
                _announcedRunway = null;
            }
            else if (_announcedRunway != notPlanned)
            {
                _announcedRunway = notPlanned;

                Add(state, StringTable.GetString2729(), $"{StringTable.LoadString2152()}{StringTable.GetString2730()}{StringTable.LoadString2153()}{StringTable.LoadString77()}{LevelPhrases.SpokenRunway(notPlanned)}");
            }

            if (heard.Contains(StringTable.LoadString723()))
            {
                // The arrival runway is taken from the approach text.
                if (BuildCrosswindCallout(briefing.DestinationWeather, BriefingText.ExtractRunway(briefing.Approach), briefing.MagVarEast) is { } arrivalWinds
                    && _raised.Add(StringTable.GetString2731()))
                {
                    Add(state, StringTable.GetString2731(), arrivalWinds);
                }
            }

            // Once this message has been heard, a missing Vref and an unbriefed approach are each
            // flagged once.
            if (heard.Contains(StringTable.LoadString1584()))
            {
                if (progress.Perf.Vref == null && _raised.Add(StringTable.GetString2732()))
                {
                    Add(state, StringTable.GetString2732(), StringTable.LoadString2154());
                }

                if (!progress.Briefed.Contains(StringTable.LoadString199()) && _raised.Add(StringTable.GetString2733()))
                {
                    Add(state, StringTable.GetString2733(), StringTable.LoadString2155());
                }
            }

            // Being on the ground, or having no altitude reading, stops the timer.
            if (state.OnGround || !state.Has(StringTable.LoadString2647()))
            {
                _cockpitToTowerStartTime = null;
            }
            else if (state[StringTable.LoadString2647()] > 8200d)
            {
                // The ??= keeps the first moment above the threshold, so within measures
                // continuous time up there.
                _cockpitToTowerStartTime ??= state.TimeUtc;

                var within = state.TimeUtc - _cockpitToTowerStartTime;
                if (within >= AltitudeAlertDelay && _raised.Add(StringTable.LoadString325()))
                {
                    Add(state, StringTable.GetString2734(), StringTable.LoadString2156());
                }
            }
            else
            {
                // Between 7500 and 8200 the timer restarts but the callout stays suppressed. Only
                // dropping below 7500 lets it fire again, so small swings near the threshold do
                // not repeat it.
                _cockpitToTowerStartTime = null;
                if (state[StringTable.LoadString2647()] < 7500d)
                {
                    _raised.Remove(StringTable.LoadString325());
                }
            }

            switch (phase)
            {
                // Checks oil only in preflight or taxi, on the ground with both engines running
                // and both readings present, and only when the lower reading is under 20.
                case FlightPhase.Preflight or FlightPhase.Taxi when state.OnGround && state.BothEnginesRunning
                                                                                && state.Has(StringTable.LoadString2650())
                                                                                && state.Has(StringTable.LoadString2653())
                                                                                && Math.Min(state[StringTable.LoadString2650()], state[StringTable.LoadString2653()]) < 20d:

                    if (heard.Any(id => id == StringTable.GetString3772() || id == StringTable.GetString3773()) && _raised.Add(StringTable.GetString2735()))
                    {
                        Add(state, StringTable.GetString2736(), StringTable.LoadString2157());
                    }

                    break;
            }
        }

        /// <summary>
        /// Leaves Lines untouched, so callouts already produced stay.
        /// </summary>
        public void Reset()
        {
            _raised.Clear();
            _cockpitToTowerStartTime = null;
            _announcedRunway = null;
        }
        /// <summary>
        /// When the aircraft first rose above the altitude threshold, or null when no timing is
        /// under way.
        /// </summary>
        private TimeSpan? _cockpitToTowerStartTime;
    }
}
