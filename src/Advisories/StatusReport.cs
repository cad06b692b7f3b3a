/*
 * Turns a list of name/value entries into one line of text, with readings from an AircraftState
 * added when one is given. FormatEntries and FormatSummary each join the per-entry texts built by
 * FormatEntry. FormatEntry picks a template by comparing the entry name against table strings in
 * order, and falls back to a generic name-and-value form. Small helpers handle underscores, flap
 * positions and state descriptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Aircraft.CabinSound;
using App.Text;

namespace Advisories;

public static class StatusReport
{
    public const string ArmedNotice = "Take-off data is armed, not active yet. ";

    public static string FormatEntries(IReadOnlyList<NamedValue> entries, AircraftState state)
    {
        // A null or empty list yields null here, whereas FormatSummary returns a fixed text
        // instead.
        if (entries is not { Count: > 0 })
        {
            return null;
        }

        return StringTable.aCe() + string.Join(StringTable.LoadString77(), entries.Select(e => FormatEntry(e, state)));
    }

    public static string FormatSummary(IReadOnlyList<NamedValue> entries, AircraftState state)
    {
        if (entries is not { Count: > 0 })
        {
            return StringTable.aCF();
        }

        return StringTable.aCf() + string.Join(StringTable.LoadString77(), entries.Select(e => FormatEntry(e, state)));
    }

    public static string FormatEntry(NamedValue entry, AircraftState state)
    {
        string name = entry.Name;
        // Cases are tried top to bottom, and a name matching none of them falls to the last arm; a
        // null state leaves out every state-derived part rather than failing.
        return name switch
        {
            _ when name == StringTable.tG() =>
                StringTable.aCI() +
                Slashed(entry.Value) +
                (state is not null ? StringTable.aCi() + FlapName(state.FlapIndex) : StringTable.LoadString124()) +
                StringTable.LoadString67(),
            _ when name == StringTable.aCG() =>
                StringTable.aCJ() +
                DisplayName(entry.Value) +
                (state is null
                    ? StringTable.LoadString124()
                    : DescribeState(state) is { } described ? StringTable.aCj() + described : StringTable.LoadString124()) +
                StringTable.LoadString67(),
            _ when name == StringTable.jT() =>
                StringTable.aCK() +
                Spaced(entry.Value) +
                (state is { } v && v.HasValidValue(StringTable.Iw()) ?
                    (v[StringTable.Iw()] > 50d ? StringTable.aCL() : StringTable.aCk()) :
                StringTable.LoadString124()) +
                StringTable.LoadString67(),
            _ when name == StringTable.aCg() =>
                StringTable.aCl() +
                Spaced(entry.Value) +
                StringTable.aCM(),
            _ when name == StringTable.aCH() =>
                StringTable.aCm() +
                Spaced(entry.Value) +
                StringTable.aCM(),
            _ when name == StringTable.aCh() =>
                StringTable.aCO() +
                (entry.Value == StringTable.tD() || entry.Value == StringTable.aCN() ? StringTable.tP() :
                entry.Value == StringTable.pS() || entry.Value == StringTable.aCn() ? StringTable.LoadString161() : Spaced(entry.Value)) +
                StringTable.aCM(),
            _ =>
                SplitWords(entry.Name) +
                StringTable.aCo() +
                Spaced(entry.Value) +
                StringTable.aCM(),
        };
    }

    /// <summary>
    /// A null or empty value becomes a fixed placeholder, so a missing value still produces
    /// readable text.
    /// </summary>
    static string Spaced(string v) =>
        string.IsNullOrEmpty(v) ? StringTable.aCP() : v.Replace('_', ' ');

    static string Slashed(string v) =>
        string.IsNullOrEmpty(v) ? StringTable.aCP() : v.Replace('_', '/');

    /// <summary>
    /// Positions 0 to 4 have named texts; any other index is written as its invariant-culture
    /// number, such as 7 giving "7".
    /// </summary>
    static string FlapName(int s) => s switch
    {
        0 => StringTable.aCp(),
        1 => StringTable.aCQ(),
        2 => StringTable.aCq(),
        3 => StringTable.aCR(),
        4 => StringTable.aCr(),
        _ => s.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Three values are returned as they are, skipping the underscore replacement that Spaced
    /// applies to every other value.
    /// </summary>
    static string DisplayName(string v) => v switch
    {
        _ when v == StringTable.aCS() => StringTable.aCU(),
        _ when v == StringTable.aCs() => StringTable.aCs(),
        _ when v == StringTable.aCT() => StringTable.aCT(),
        _ when v == StringTable.aCt() => StringTable.aCt(),
        _ => Spaced(v),
    };

    static string DescribeState(AircraftState s)
    {
        // Both readings must be available; if either is missing, no description is returned and
        // FormatEntry adds nothing for the state.
        if (s.GetRoundedValue(StringTable.JV()) is not { } first || s.GetRoundedValue(StringTable.Jv()) is not { } second)
        {
            return null;
        }

        // The third reading equal to 2 is checked first; otherwise a 2 in either of the first two
        // readings wins over the zero checks on the last two.
        bool either = first == 2 || second == 2;
        return s.GetRoundedValue(StringTable.JW()) == 2 ?
            (either ? StringTable.aCV() : StringTable.aCu()) :
        either ? StringTable.aCv() :
        s.GetRoundedValue(StringTable.jJ()) == 0 || s.GetRoundedValue(StringTable.jj()) == 0 ? StringTable.aCW() :
        StringTable.aCw();
    }

    /// <summary>
    /// A space goes before every capital letter after the first character, then everything is
    /// upper-cased, so "FlapSetting" becomes "FLAP SETTING".
    /// </summary>
    static string SplitWords(string s) => string.Concat(s.Select(static (c, i) => (i > 0 && char.IsUpper(c)) ? ' ' + c.ToString() : c.ToString())).ToUpperInvariant();

    public sealed record NamedValue(string Name, string Value);
}
