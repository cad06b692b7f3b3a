using App.Text;

namespace App.Efb;

/// <summary>Observed or forecast QNH parsed from a METAR/TAF-style remark or plain text.</summary>
public sealed record Altimeter(double Qnh, bool IsHpa)
{
    /// <summary>
    /// hPa values are converted to inHg so both kinds can be compared on one basis.
    /// </summary>
    public double InHg => IsHpa ? Qnh / MetarReader.HpaPerInHg : Qnh;

    public string Text => IsHpa
        ? Qnh.ToString(StringTable.LoadString50(), System.Globalization.CultureInfo.InvariantCulture)
        : Qnh.ToString(StringTable.rR(), System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>True when the given observed QNH (inHg basis) rounds to the same value.</summary>
    public bool MatchesPressure(double otherInHg)
    {
        // hPa values are compared to the nearest whole hPa, inHg values to the nearest hundredth,
        // e.g. 29.92 vs 29.921 match.
        if (IsHpa) return Math.Round(otherInHg * MetarReader.HpaPerInHg) == Math.Round(Qnh);
        return Math.Round(otherInHg * 100) == Math.Round(Qnh * 100);
    }
}
