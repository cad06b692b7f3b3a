using System.Text.RegularExpressions;

namespace Aircraft.CabinSound;

/// <summary>Runway designators compared by number and side: the same runway, or either end of one strip.</summary>
public static class RunwayMatcher
{
    private static (int Number, string Side)? Parse(string runway)
    {
        var match = Regex.Match(runway.Trim().ToUpperInvariant(), @"(\d{1,2})([LCR]?)\s*$");
        return match.Success ? (int.Parse(match.Groups[1].Value), match.Groups[2].Value) : null;
    }

    /// <summary>The designator as the crew names it, with two digits: "9L" gives "09L".</summary>
    public static string Describe(string runway) => Parse(runway) is { } r ? $"{r.Number:00}{r.Side}" : runway.Trim().ToUpperInvariant();

    public static bool IsSameRunway(string a, string b) => Describe(a) == Describe(b);

    /// <summary>The other end of the runway's strip: 18 apart, left and right swapped.</summary>
    public static bool IsSameStrip(string a, string b)
    {
        if (Parse(a) is not { } x || Parse(b) is not { } y) return false;
        var side = x.Side switch { "L" => "R", "R" => "L", _ => x.Side };
        return (x.Number + 18 - 1) % 36 + 1 == y.Number && side == y.Side;
    }
}
