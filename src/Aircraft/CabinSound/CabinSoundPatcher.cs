/*
 * Rewrites a sound XML text using regexes whose patterns and inserted fragments come from
 * StringTable. A guard checks for two marker strings and for which range blocks match. Range
 * blocks are then rewritten into a common form, and gear-retract play-sound blocks are expanded
 * with the constants below. The patch is kept only if it changed something and normalizing it
 * again gives back the normalized input; otherwise the original text is returned.
 */
using System;
using System.Text.RegularExpressions;
using App.Text;

namespace Aircraft.CabinSound;

public static class CabinSoundPatcher
{
    public const string SoundFilePath = "simobjects/airplanes/inibuilds_dorvorio/attachments/inibuilds/part_exterior_dorvorio_fuselage/sound/sound.xml";
    public const int PaxSoundIndex = 97;
    public const int MaxSoundRange = 25;
    public const int CabinCrewGroup = 3;
    public const string CabinMuffleVariable = "L:GLOBALCREW_CABIN_MUFFLE";

    private const string RetractBlockPattern = @"(LocalVarEX1=""GLEXPAX_SND_(\d\d)""[^<>]*>\s*<Range[^<>]*/>\s*)";

    private static readonly Regex GearRetractPlaySoundBlock = new(StringTable.LoadString270());
    private static readonly Regex RetractEventBlock = new(StringTable.LoadString271());
    private static readonly Regex MuffleEventBlock = new(StringTable.LoadString272());

    private static string RewriteRangeMatch(Match match)
    {
        // Needs a match with at least four groups; a group that took no part yields an empty
        // string, so its slot drops out.
        return match.Groups[1].Value + StringTable.LoadString264() + match.Groups[2].Value + StringTable.LoadString265() + match.Groups[3].Value + StringTable.LoadString266() + match.Groups[4].Value + StringTable.LoadString267();
    }

    public static bool HasCabinSoundMarkers(string xmlText)
    {
        // Ordinal, case-sensitive search; both markers must be present.
        return xmlText.Contains(StringTable.LoadString268(), StringComparison.Ordinal) && xmlText.Contains(StringTable.LoadString269(), StringComparison.Ordinal);
    }

    public static bool MatchesAnyRangePattern(string xmlText)
    {
        return RetractEventBlock.IsMatch(xmlText) || MuffleEventBlock.IsMatch(xmlText);
    }

    public static bool MatchesOnlyRangePattern(string xmlText)
    {
        return RetractEventBlock.IsMatch(xmlText) && !MuffleEventBlock.IsMatch(xmlText);
    }

    public static string PatchSoundXml(string xmlText)
    {
        // Skip text without the markers, or where the retract block matches but the muffle block
        // does not.
        if (!HasCabinSoundMarkers(xmlText) || MatchesOnlyRangePattern(xmlText))
        {
            return xmlText;
        }

        string normalized = NormalizeRanges(xmlText);
        string patched = GearRetractPlaySoundBlock.Replace(normalized, ExpandRange);
        // Round-trip check: reject a no-op, and reject a patch whose normalization no longer
        // equals the normalized input.
        if (patched == normalized || NormalizeRanges(patched) != normalized)
        {
            return xmlText;
        }

        return patched;
    }

    public static string NormalizeRanges(string xmlText)
    {
        // Retract blocks are rewritten first; the muffle regex then runs on that output.
        return MuffleEventBlock.Replace(RetractEventBlock.Replace(xmlText, RewriteRangeMatch), RewriteRangeMatch);
    }

    private static string ExpandRange(Match match)
    {
        // Group 2 is dropped and group 4 is written twice; with the constants, 97, 3, 25 and 25
        // are spliced in between the fragments.
        return string.Concat(
            match.Groups[1].Value,
            $"{StringTable.LoadString292()}{PaxSoundIndex}{StringTable.LoadString293()}",
            match.Groups[3].Value,
            $"{StringTable.LoadString294()}{CabinCrewGroup}{StringTable.LoadString295()}",
            match.Groups[4].Value,
            $"{StringTable.LoadString296()}{MaxSoundRange}{StringTable.LoadString297()}{MaxSoundRange}{StringTable.LoadString295()}",
            match.Groups[4].Value,
            StringTable.LoadString298());
    }
}
