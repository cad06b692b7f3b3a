using System.Globalization;
using System.Text.RegularExpressions;
using Aircraft.CabinSound;
using App.Text;
using ZalmeVex.Core;

namespace App.Efb;

/// <summary>Immutable decoded METAR, including unit conversions for display.</summary>
public sealed record MetarReport
{
    /// <summary>
    /// The properties below are initialized independently, so the derived texts assume the flags
    /// and values were set consistently by whoever built the report.
    /// </summary>
    public bool Valid { get; init; }
    public string Raw { get; init; } = StringTable.LoadString124();
    public string? Station { get; init; }
    public string? Time { get; init; }
    public int? WindDirection { get; init; }
    public bool WindVariable { get; init; }
    public int? WindSpeedKt { get; init; }
    public int? WindGustKt { get; init; }
    public bool Calm { get; init; }
    public double? VisibilityMiles { get; init; }
    public bool Cavok { get; init; }
    public IReadOnlyList<string> Weather { get; init; } = [];
    public IReadOnlyList<CloudLayer> Layers { get; init; } = [];
    public bool SkyClear { get; init; }
    public int? CeilingFt { get; init; }
    public int? TemperatureC { get; init; }
    public int? DewpointC { get; init; }
    public double? Qnh { get; init; }
    public bool QnhIsHpa { get; init; }
    public FlightCategory Category { get; init; }

    /// <summary>The altimeter setting in inches of mercury, regardless of reporting unit.</summary>
    public double? QnhInHg =>
        Qnh is not double q ? null : QnhIsHpa ? q / 33.8638866667 : q;

    /// <summary>The altimeter setting in hectopascals, regardless of reporting unit.</summary>
    public double? QnhHpa =>
        Qnh is not double q ? null : QnhIsHpa ? q : q * 33.8638866667;

    /// <summary>Human-readable wind, or <c>null</c> when wind data is absent/unrecognized.</summary>
    public string? WindText
    {
        get
        {
            // Calm is checked first and wins over any speed that is also set.
            if (Calm)
            {
                return Strings.CALM;
            }
            if (WindSpeedKt is not int speed)
            {
                return null;
            }
            // When the wind is variable the direction is left out; when it is neither variable nor
            // known, wind starts as null and the concatenation below treats it as empty.
            string? wind = WindVariable ? Strings.VARY : WindDirection?.ToString(StringTable.LoadString76());
            wind += StringTable.LoadString238() + speed.ToString(StringTable.LoadString90());
            return WindGustKt is int gust
                ? wind + Strings.GUST + gust.ToString(StringTable.LoadString90())
                : wind + StringTable.LoadString124();
        }
    }

    public string? VisibilityText { get; init; }

    /// <summary>Human-readable ceiling, or <c>null</c> when cloud data is absent.</summary>
    public string? CeilingText
    {
        get
        {
            if (Cavok)
            {
                return Strings.NOCEIL;
            }
            if (CeilingFt is not int ceiling)
            {
                // A reported sky with no ceiling (clear, or layers none of which form one) gives
                // the unknown-ceiling text, while a report with no cloud data at all gives null.
                return SkyClear || Layers.Count > 0 ? Strings.CEIL_UK : null;
            }
            // Callers keep CeilingFt equal to the height of a layer flagged Ceiling; if no such
            // layer exists, First throws InvalidOperationException.
            var bkn = Layers.First(l => l.Ceiling && l.HeightFt == ceiling);
            return bkn.Cover + StringTable.LoadString77() + ceiling.ToString(StringTable.LoadString93());
        }
    }

    /// <summary>Human-readable temperature pair, or <c>null</c> without temperature data.</summary>
    public string? TemperatureText =>
        TemperatureC is not int t
            ? null
            : DewpointC is int d ? t + StringTable.LoadString238() + d : $"{t}";

    /// <summary>Human-readable altimeter in the reporting unit, or <c>null</c> without a value.</summary>
    public string? QnhText =>
        Qnh is not double q
            ? null
            : QnhIsHpa
                ? q.ToString(StringTable.LoadString50(), CultureInfo.InvariantCulture)
                : q.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// UNKNOWN maps to null so the category is left out of the display instead of shown as a name.
    /// </summary>
    public string? CategoryText => Category == FlightCategory.UNKNOWN ? null : Category.ToString();

    /// <summary>True when the METAR reports matching weather or reduced visibility.</summary>
    public bool VisibleMoisture =>
        Weather.Any(w => Regex.IsMatch(w, StringTable.GetString3745()))
        || VisibilityMiles is double vis && vis <= 0.9320567883560009;

    /// <summary>The wind and altimeter fields as a wind report.</summary>
    public WindReport GetWind() =>
        new(WindDirection, Calm ? 0 : WindVariable ? null : WindSpeedKt, WindGustKt, Qnh);
}
