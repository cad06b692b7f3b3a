using System.Globalization;
using App.Text;


namespace Advisories;


/// <summary>
/// Converts numbers, letters and levels to spoken words.
/// </summary>
public static class LevelPhrases
{
    /// <summary>
    /// Indexed both by a value from 0 to 19 and by a digit (ch - '0'), so it must keep 20 entries
    /// in numeric order.
    /// </summary>
    private static readonly string[] NumberWords =
    [
        StringTable.LoadString200(), StringTable.LoadString201(), StringTable.LoadString202(), StringTable.LoadString203(), StringTable.LoadString204(),
        StringTable.LoadString205(), StringTable.LoadString206(), StringTable.LoadString207(), StringTable.LoadString208(), StringTable.LoadString2305(),
        StringTable.GetString2754(), StringTable.GetString2755(), StringTable.GetString2756(), StringTable.GetString2757(), StringTable.GetString2758(),
        StringTable.GetString2759(), StringTable.GetString2760(), StringTable.GetString2761(), StringTable.GetString2762(), StringTable.GetString2763()
    ];

    /// <summary>
    /// Indexed by value / 10 for values 20 to 99; entries 0 and 1 are never reached that way, and
    /// Words skips them.
    /// </summary>
    private static readonly string[] TensWords =
    [
        StringTable.LoadString124(), StringTable.LoadString124(), StringTable.GetString2764(), StringTable.GetString2765(), StringTable.GetString2766(), StringTable.GetString2767(),
        StringTable.GetString2768(), StringTable.GetString2769(), StringTable.GetString2770(), StringTable.GetString2771()
    ];

    /// <summary>
    /// Indexed by value % 10; entry 0 is never reached because multiples of ten return earlier, and
    /// Words skips it.
    /// </summary>
    private static readonly string[] UnitWords =
    [
        StringTable.LoadString124(), StringTable.LoadString201(), StringTable.LoadString202(), StringTable.LoadString203(), StringTable.LoadString204(), StringTable.LoadString205(),
        StringTable.LoadString206(), StringTable.LoadString207(), StringTable.LoadString208(), StringTable.LoadString209()
    ];

    /// <summary>
    /// Letter to spoken word.
    /// </summary>
    public static readonly IReadOnlyDictionary<char, string> LetterWords =
        new Dictionary<char, string>
        {
            ['A'] = StringTable.GetString2772(),
            ['B'] = StringTable.GetString2773(),
            ['C'] = StringTable.GetString2774(),
            ['D'] = StringTable.GetString2775(),
            ['E'] = StringTable.GetString2776(),
            ['F'] = StringTable.GetString2777(),
            ['G'] = StringTable.GetString2778(),
            ['H'] = StringTable.GetString2779(),
            ['I'] = StringTable.GetString2780(),
            ['J'] = StringTable.GetString2781(),
            ['K'] = StringTable.GetString2782(),
            ['L'] = StringTable.GetString2783(),
            ['M'] = StringTable.GetString2784(),
            ['N'] = StringTable.GetString2785(),
            ['O'] = StringTable.GetString2786(),
            ['P'] = StringTable.GetString2787(),
            ['Q'] = StringTable.GetString2788(),
            ['R'] = StringTable.GetString2789(),
            ['S'] = StringTable.GetString2790(),
            ['T'] = StringTable.GetString2791(),
            ['U'] = StringTable.GetString2792(),
            ['V'] = StringTable.GetString2793(),
            ['W'] = StringTable.GetString2794(),
            ['X'] = StringTable.GetString2795(),
            ['Y'] = StringTable.GetString2796(),
            ['Z'] = StringTable.GetString2797()
        };

    /// <summary>
    /// Every word the phrases can use, without repeats.
    /// </summary>
    public static IEnumerable<string> Words => NumberWords.Concat(TensWords.Skip(2)).Concat(UnitWords.Skip(1)).Concat(LetterWords.Values).Concat([StringTable.GetString2737(), StringTable.GetString2738(), StringTable.GetString2739(), StringTable.GetString2740(), StringTable.LoadString1061(), StringTable.LoadString1064(), StringTable.GetString2741(), StringTable.GetString2742()]).Distinct();

    /// <summary>
    /// The digit words followed by the letter words.
    /// </summary>
    public static IEnumerable<string> TailWords => NumberWords.Take(10).Concat(LetterWords.Values);

    /// <summary>
    /// Spells the letters and digits of a string as words separated by spaces,
    /// dropping everything else.
    /// </summary>
    public static string NormalizeText(string registration) =>
        SpellDigitString(new string((registration ?? StringTable.LoadString124()).Where(char.IsLetterOrDigit).ToArray()), speakPoint: false);

    /// <summary>
    /// Speaks an integer: as words below 100, digit by digit from 100 up;
    /// a negative value gets a leading word.
    /// </summary>
    public static string IntegerToWords(int value)
    {
        // -int.MinValue overflows back to itself, so this value is handled before the negative
        // branch, which would otherwise recurse forever.
        if (value == int.MinValue) return StringTable.LoadString124();
        if (value < 0) return StringTable.GetString2743() + IntegerToWords(-value);
        // Values 0 to 19 map straight to one entry each.
        if (value < 20) return NumberWords[value];
        // For example 40 gives TensWords[4] alone, while 42 gives TensWords[4], a joining string,
        // then UnitWords[2].
        if (value < 100) return value % 10 == 0 ? TensWords[value / 10] : $"{TensWords[value / 10]}{StringTable.LoadString77()}{UnitWords[value % 10]}";
        // From 100 up, each digit is its own word: 250 becomes the words for 2, 5 and 0.
        return SpellDigitString(value.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Converts an alphanumeric string to spoken characters, one word per digit or letter.
    /// </summary>
    public static string SpellDigitString(string text, bool speakPoint = false)
    {
        // Characters that are not a digit, a known letter or a spoken point are dropped, so empty
        // or all-symbol input gives an empty string.
        var words = new List<string>();
        foreach (char ch in text)
        {
            // Letters are looked up in uppercase, so lowercase input matches; letters outside A to
            // Z have no entry and are dropped.
            if (char.IsDigit(ch)) words.Add(NumberWords[ch - '0']);
            else if (ch == '.' && speakPoint) words.Add(StringTable.GetString2739());
            else if (LetterWords.TryGetValue(char.ToUpperInvariant(ch), out var word)) words.Add(word);
        }
        return string.Join(' ', words);
    }

    /// <summary>
    /// Spells a string character by character: bare digits, not the
    /// grouping of <see cref="IntegerToWords(int)"/>.
    /// </summary>
    public static string SpellDigits(string text) => SpellDigitString(text, speakPoint: false);

    /// <summary>
    /// Converts a runway designator ("16L", "27R", "08C") to spoken text.
    /// </summary>
    public static string ToOrdinalWords(string text)
    {
        text = text.Trim().ToUpperInvariant();
        // The prefix is removed by slicing two characters, so the string it is compared with must
        // be two characters long.
        if (text.StartsWith(StringTable.LoadString136())) text = text[2..];

        // Only the leading run of digits is spoken as a number; whatever follows is the suffix,
        // and a suffix matching none of the three cases adds no word.
        string digits = new(text.TakeWhile(char.IsDigit).ToArray());
        string suffix = text[digits.Length..];

        string suffixWord = suffix switch
        {
            _ when suffix == StringTable.LoadString2158() => StringTable.GetString2744(),
            _ when suffix == StringTable.LoadString1393() => StringTable.GetString2745(),
            _ when suffix == StringTable.LoadString617() => StringTable.GetString2746(),
            _ => StringTable.LoadString124(),
        };

        // Padding makes a single digit read with a leading zero: "8L" is spoken as 0, 8 and then
        // the suffix word.
        return SpellDigitString(digits.PadLeft(2, '0')) + suffixWord;
    }

    /// <summary>
    /// Parses a level or number string; a flight level form gives feet.
    /// </summary>
    public static double? ParseNumber(string text)
    {
        // Null input takes the same path as the fallback string; two substrings are removed before
        // any matching.
        string cleaned = (text ?? StringTable.LoadString124()).Trim().ToUpperInvariant()
            .Replace(StringTable.LoadString307(), StringTable.LoadString124())
            .Replace(StringTable.LoadString77(), StringTable.LoadString124());

        // The suffixes are cut by length (4 and 2 characters), so these slices must match the
        // lengths of the compared strings.
        if (cleaned.EndsWith(StringTable.GetString2747())) cleaned = cleaned[..^4];
        else if (cleaned.EndsWith(StringTable.GetString2748())) cleaned = cleaned[..^2];

        // A two-character prefix followed by 2 or 3 digits is a level in hundreds of feet: 350
        // gives 35000. NumberStyles.None rejects signs and spaces.
        if (cleaned.StartsWith(StringTable.LoadString75()) && (cleaned.Length == 4 || cleaned.Length == 5)
            && int.TryParse(cleaned[2..], NumberStyles.None, CultureInfo.InvariantCulture, out int level))
            return level * 100;

        // NaN and infinities give null rather than a value.
        return double.TryParse(cleaned, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && !double.IsNaN(value) && !double.IsInfinity(value)
            ? value
            : null;
    }

    /// <summary>
    /// Speaks a value rounded to hundreds as thousands and hundreds.
    /// </summary>
    public static string ThousandsToWords(double value)
    {
        // Math.Round rounds halves to even: 12340 gives 12300, which is 12 thousands and 3
        // hundreds. Below 50, or any negative value, leaves both parts at zero or less.
        int rounded = (int)Math.Round(value / 100.0) * 100;
        int thousands = rounded / 1000, hundreds = rounded % 1000 / 100;
        var words = new List<string>();
        // One word for 1 to 9 thousand; from 10 up the count is spelled digit by digit, so 12
        // becomes two words.
        if (thousands > 0) words.Add((thousands < 10 ? NumberWords[thousands] : SpellDigitString(thousands.ToString(CultureInfo.InvariantCulture))) + StringTable.GetString2749());
        if (hundreds > 0) words.Add(NumberWords[hundreds] + StringTable.GetString2750());
        // With nothing to say, the result is the same word as NumberWords[0].
        return words.Count > 0 ? string.Join(' ', words) : StringTable.LoadString200();
    }

    /// <summary>
    /// Rounds a value; positive whole hundreds read as thousands and hundreds,
    /// anything else as an integer.
    /// </summary>
    public static string SpellRounded(double value)
    {
        // Only positive exact hundreds take the thousands form: 3000 does, while 3050 and -300 are
        // read as integers.
        int rounded = (int)Math.Round(value);
        return rounded > 0 && rounded % 100 == 0 ? ThousandsToWords((double)rounded) : IntegerToWords(rounded);
    }

    /// <summary>
    /// Formats an integer and spells it digit by digit.
    /// </summary>
    public static string SpellFormattedInteger(int value) => SpellDigitString(value.ToString(StringTable.GetString2751(), CultureInfo.InvariantCulture));

    /// <summary>
    /// Values of 1000 and above are first divided by 100; the result is rounded
    /// to the nearest 10 and spoken digit by digit after a leading word.
    /// </summary>
    public static string SpellApproximate(double value)
    {
        // Away-from-zero rounding to tens: 12345 becomes 123.45, then 120; 456 becomes 460; 125
        // becomes 130.
        int rounded = ((int)Math.Round((value >= 1000 ? value / 100.0 : value) / 10, MidpointRounding.AwayFromZero)) * 10;
        return StringTable.LoadString688() + SpellDigitString(rounded.ToString(StringTable.LoadString76(), CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Speaks a magnetic heading digit by digit; 0 reads as 360.
    /// </summary>
    public static string SpellHeading(double value)
    {
        // The double modulo maps negatives into 0 to 359: -10 becomes 350, and 360 becomes 0,
        // which is spoken as 360.
        int heading = (((int)Math.Round(value) % 360) + 360) % 360;
        return SpellDigitString((heading == 0 ? 360 : heading).ToString(StringTable.LoadString76(), CultureInfo.InvariantCulture), false);
    }

    /// <summary>
    /// Speaks a number digit by digit with its decimal point, trailing zeros dropped.
    /// </summary>
    public static string SpellTrimmed(double value)
    {
        // Trailing zeros are trimmed; if that leaves a bare point, a string is appended so the
        // point is not the last thing spoken.
        string text = value.ToString(StringTable.GetString2753(), CultureInfo.InvariantCulture).TrimEnd('0');
        if (text.EndsWith('.')) text += StringTable.LoadString50();
        return SpellDigitString(text, speakPoint: true);
    }

    /// <summary>
    /// Speaks the hours and minutes of a time digit by digit.
    /// </summary>
    public static string FormatClock(TimeSpan time) => SpellDigitString($"{time.Hours.ToString(StringTable.LoadString90())}{time.Minutes.ToString(StringTable.LoadString90())}");

    /// <summary>
    /// Speaks a number digit by digit; with <paramref name="wholeNumber"/> it is
    /// rounded to an integer first.
    /// </summary>
    public static string SpellDecimal(double value, bool wholeNumber)
    {
        // Math.Round rounds halves to even before the cast, so 2.5 is spoken as 2.
        if (wholeNumber) return SpellDigitString(((int)Math.Round(value)).ToString(CultureInfo.InvariantCulture));

        return SpellDigitString(value.ToString(StringTable.GetString2752(), CultureInfo.InvariantCulture));
    }

    // The names the crew's files call these under.
    public static string SpokenNumber(int value) => IntegerToWords(value);
    public static string ToSpoken(int value) => IntegerToWords(value);
    public static string SpokenRunway(string runway) => ToOrdinalWords(runway);
    public static string SpokenDigits(string text, bool speakPoint) => SpellDigitString(text, speakPoint);
    public static string SpokenFlightLevel(string level, bool speakPoint = false) => SpellDigitString(level, speakPoint);
    public static string SpokenAltitude(double altitudeFt) => SpellRounded(altitudeFt);
    public static string Speak(double levelFt) => SpellApproximate(levelFt);

    /// <summary>Speaks a pressure given in hectopascals: as inches of mercury with two decimals, or as whole hectopascals.</summary>
    public static string FormatPressure(double hectopascals, bool inHg) =>
        inHg ? SpellDecimal(hectopascals / 33.8638866667, false) : SpellDecimal(hectopascals, true);
}

