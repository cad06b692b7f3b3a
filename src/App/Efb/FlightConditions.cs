/*
 * Rates a weather report into one of three escalating tiers and picks a display line for that
 * tier. Rate tests the Rough conditions first, then the Sporty ones, and falls through to Fair.
 * The static constructor fills the per-tier headline and tip tables, which PickHeadline and
 * PickTip index by tier while a caller-supplied picker chooses the variant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Text;
using ZalmeVex.Core;

namespace App.Efb
{
    /// <summary>
    /// WX cue priority: each tier is strictly more urgent. Rough is instrument conditions, strong or gusty wind,
    /// or significant weather; Sporty is anything beyond all-clear numbers outside MVFR; otherwise Fair.
    /// </summary>
    public static class FlightConditions
    {
        public enum Kind { Fair, Sporty, Rough }

        /// <summary>
        /// A positive skew forces Rough before the report is examined, so even a null report rates
        /// Rough when skew is above zero.
        /// </summary>
        public static Kind Rate(MetarReport weather, int skew)
        {
            // Matches each reported weather entry against the codes by case-insensitive substring,
            // so a code also hits any entry that merely contains it.
            bool HasAny(string[] codes) => weather.Weather.Any(w => codes.Any(c => w.Contains(c, StringComparison.OrdinalIgnoreCase)));

            if (skew > 0) return Kind.Rough;
            if (weather is null || !weather.Valid) return Kind.Fair;
            if (weather.Category is FlightCategory.IFR or FlightCategory.LIFR || weather.WindGustKt >= 25 ||
                weather.WindSpeedKt >= 30 || HasAny(new[] { StringTable.LoadString175(), StringTable.LoadString177(), StringTable.LoadString2325(), StringTable.LoadString2326(), StringTable.LoadString2327(), StringTable.LoadString2328() })) return Kind.Rough;
            // MVFR never reaches Sporty. Outside MVFR, IFR and LIFR, a wind of 18 kt with no gust
            // rates Sporty, while the same wind under MVFR falls through to Fair; any reported
            // gust below 25 kt is enough on its own.
            if (weather.Category != FlightCategory.MVFR && (weather.WindSpeedKt >= 15 || weather.WindGustKt is not null || weather.Weather.Count > 0)) return Kind.Sporty;
            return Kind.Fair;
        }

        /// <summary>Picks a headline line for the given kind.</summary>
        public static string PickHeadline(Kind kind, Func<int, int, int> variantPick) => Pick(HeadlinesByKind[kind], variantPick);

        /// <summary>Picks a tip line for the given kind.</summary>
        public static string PickTip(Kind kind, Func<int, int, int> variantPick) => Pick(TipsByKind[kind], variantPick);

        static FlightConditions()
        {
            HeadlinesByKind = new Dictionary<Kind, string[]>
            {
                [Kind.Fair] = new[] { StringTable.LoadString2329(), StringTable.LoadString2330(), StringTable.LoadString2331() },
                [Kind.Sporty] = new[] { StringTable.LoadString2332(), StringTable.LoadString2333(), StringTable.LoadString2334() },
                [Kind.Rough] = new[] { StringTable.LoadString2335(), StringTable.LoadString2336(), StringTable.LoadString2337() },
            };
            TipsByKind = new Dictionary<Kind, string[]>
            {
                [Kind.Fair] = new[] { StringTable.LoadString2338(), StringTable.LoadString2339() },
                [Kind.Sporty] = new[] { StringTable.LoadString2340() }, [Kind.Rough] = new[] { StringTable.LoadString2341(), StringTable.LoadString2342() },
            };
            KindOrder = new[] { Kind.Fair, Kind.Sporty, Kind.Rough };
        }
        /// <summary>
        /// The picker is asked for an index from 0 to the last entry, and its answer is clamped
        /// into range, so with three Fair headlines a pick of 5 still yields index 2.
        /// </summary>
        private static string Pick(string[] kind, Func<int, int, int> variantPick) => kind[Math.Clamp(variantPick(0, kind.Length - 1), 0, kind.Length - 1)];

        public static readonly IReadOnlyDictionary<Kind, string[]> HeadlinesByKind;
        public static readonly IReadOnlyDictionary<Kind, string[]> TipsByKind;

        /// <summary>Fair/Sporty/Rough.</summary>
        public static readonly Kind[] KindOrder;
    }
}
