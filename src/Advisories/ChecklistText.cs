/*
 * Builds the phrase vocabulary for checklist handling, reads a JSON answer that carries the said
 * text and per-word confidence values, and turns accepted text into crew commands. BuildChecklist
 * and Phrases assemble the phrase lists from the OtherKeywords table, checklist name variants and
 * DigitWords. ParseAnswerJson checks the answer against IsWithinLimits, and FindItem maps the
 * accepted text to a command. BuildSections produces a reference table. Its unresolved-phrase
 * section is derived by running every expanded checklist response through FindItem, so any change
 * to the matching rules also changes that table.
 */
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using Aircraft.CabinSound;
using App.Text;
using Commands;
using ZalmeVex.Core;

namespace Advisories;

public static class ChecklistText
{
    public const string ChecklistTitle = "Checklist answers";
    /// <summary>
    /// Upper bound for the model value in IsWithinLimits. A value of exactly 4 still passes, and
    /// 4.01 fails.
    /// </summary>
    public const double MaxSpread = 4d;
    /// <summary>
    /// Lower bound for the weakest word confidence in IsWithinLimits. A value of exactly 0.4
    /// passes, and 0.39 fails.
    /// </summary>
    public const double MinRatio = 0.4;
    public const string UnknownToken = "[unk]";

    /// <summary>
    /// Writes the phrases as a JSON array, with one extra table string always appended last.
    /// Relaxed escaping leaves non-ASCII characters unescaped. ParseAnswerJson rejects any said
    /// text that contains that same appended string.
    /// </summary>
    public static string SerializeAnswers(IEnumerable<string> phrases) =>
        JsonSerializer.Serialize(phrases.Append(StringTable.GetString3231()),
            new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

    /// <summary>
    /// Keyword phrases come first, then every name variant of every checklist. Duplicates are
    /// removed case-insensitively, and the first spelling seen is kept.
    /// </summary>
    public static IEnumerable<string> Phrases =>
        OtherKeywords.Select(f => f.Phrase)
            .Concat(ChecklistRules.AllChecklistsWithExtras.SelectMany(GetNameVariants))
            .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Yields exactly three variants: the lowercased name with one substitution applied, and two
    /// suffixed forms of a stem. FindItem compares its normalized text against these, so they must
    /// stay lowercase.
    /// </summary>
    public static IEnumerable<string> GetNameVariants(ChecklistDefinition checklist)
    {
        string name = checklist.Name.ToLowerInvariant().Replace(StringTable.LoadString134(), StringTable.LoadString77());
        yield return name;

        // When the name ends with the table suffix, the stem is the name minus its last six
        // characters. Otherwise the stem is the whole name.
        string stem = name.EndsWith(StringTable.GetString3831()) ? name.Substring(0, name.Length - 6) : name;
        yield return stem + StringTable.GetString3832();
        yield return stem + StringTable.GetString3833();
    }

    /// <summary>
    /// Lowercases the text, turns hyphens, commas and periods into spaces, and collapses runs of
    /// spaces. For example, "Flaps, Set-Up." becomes "flaps set up".
    /// </summary>
    public static string NormalizeText(string text) =>
        string.Join(' ', text.ToLowerInvariant().Replace('-', ' ').Replace(',', ' ').Replace('.', ' ')
            .Split(' ', StringSplitOptions.RemoveEmptyEntries));

    public static bool HasAcknowledgement(ChecklistChallenge challenge) =>
        NormalizeText(challenge.Response).EndsWith(StringTable.GetString3232(), StringComparison.Ordinal);

    /// <summary>
    /// Yields every spoken form a challenge accepts: the main response, each option and, when a
    /// state is given, the state-specific response. Output can contain duplicates and is not
    /// sorted.
    /// </summary>
    public static IEnumerable<string> ExpandResponse(ChecklistChallenge challenge, AircraftState? state)
    {
        List<string> responses = [challenge.Response, ..challenge.Options];
        if (state != null)
            responses.Add(challenge.ResponseFor(state));

        foreach (string response in responses)
        {
            yield return NormalizeText(response);

            // Adds a second form with one substring replaced. IsUnresolved treats the replacement
            // text as known, so it is never listed as unresolved.
            if (NormalizeText(response).Contains(StringTable.LoadString1930()))
                yield return NormalizeText(response).Replace(StringTable.LoadString1930(), StringTable.LoadString1929());

            // Each comma-separated part is also accepted on its own. Parts that normalize to
            // nothing, such as a lone hyphen, are skipped.
            foreach (string part in response.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0))
                if (NormalizeText(part).Length > 0)
                    yield return NormalizeText(part);
        }
    }

    /// <summary>
    /// Expands every item of every checklist without aircraft state, so state-specific responses
    /// are left out. The result is deduplicated and sorted by ordinal comparison, which makes the
    /// order stable across cultures.
    /// </summary>
    public static IReadOnlyList<string> SortedPhraseList() =>
        ChecklistRules.AllChecklistsWithExtras.SelectMany(checklist => checklist.Items)
            .SelectMany(item => ExpandResponse(item, null))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(phrase => phrase, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Checks against the same six ids that BuildSections lists in its advisory section.
    /// BuildChecklist uses this check to split checklists between the two modes.
    /// </summary>
    public static bool IsAdvisory(string id) =>
        id == StringTable.LoadString1255() || id == StringTable.LoadString375() || id == StringTable.LoadString370() ||
        id == StringTable.LoadString376() || id == StringTable.LoadString858() || id == StringTable.LoadString859();

    /// <summary>
    /// Each section pairs a heading with trigger lines and a list of checklist names. CopyStrings
    /// resolves those names from ids, and a missing id throws.
    /// </summary>
    public static ChecklistSection[] BuildSections() =>
    [
        new(StringTable.GetString3233(),
        [
            new([StringTable.LoadString903()], StringTable.GetString3234()),
            new([StringTable.LoadString1123(), StringTable.LoadString984(), StringTable.GetString3235()],
                StringTable.GetString3236()),
            new([StringTable.GetString3237()], StringTable.GetString3238()),
            new([StringTable.GetString3239()], StringTable.GetString3240()),
            new([StringTable.GetString3241()], StringTable.GetString3242()),
            new([StringTable.LoadString757(), StringTable.LoadString816(), StringTable.LoadString801(),
                StringTable.LoadString756(), StringTable.LoadString2139(), StringTable.LoadString2140(),
                StringTable.LoadString2141()], StringTable.GetString3243()),
            new([StringTable.GetString3244(), StringTable.GetString3245(), StringTable.GetString3246(),
                StringTable.GetString3247()], StringTable.GetString3248()),
            new([StringTable.GetString3249()], StringTable.GetString3250())
        ], []),
        new(StringTable.GetString3251(),
            SortedPhraseList().Where(IsUnresolved).Chunk(int.MaxValue).Select(BuildLine).ToArray(), []),
        new(StringTable.GetString3252(), [new([StringTable.GetString3253()], StringTable.GetString3254())], []),
        new(StringTable.GetString3255(), [],
            CopyStrings([StringTable.LoadString1115(), StringTable.LoadString1159(), StringTable.LoadString1003(),
                StringTable.LoadString875(), StringTable.LoadString1101(), StringTable.LoadString81()])),
        new(StringTable.GetString3256(),
            [new([StringTable.LoadString751(), StringTable.LoadString1491()], StringTable.GetString3243())],
            CopyStrings([StringTable.LoadString1255(), StringTable.LoadString375(), StringTable.LoadString370(),
                StringTable.LoadString376(), StringTable.LoadString858(), StringTable.LoadString859()])),
        new(StringTable.GetString3257(), [],
            CopyStrings([StringTable.LoadString1289(), StringTable.LoadString1308(), StringTable.LoadString874(),
                StringTable.LoadString1299()]))
    ];

    public static List<string> BuildChecklist(
        FlightPhase phase, bool unattended, IReadOnlyList<string>? answers = null)
    {
        // During the takeoff roll and landing, no APU start orders and no checklist names are
        // offered. Only the fixed keywords, digits and answers remain.
        bool devoted = phase == FlightPhase.TakeoffRoll || phase == FlightPhase.Landing;
        // The order is keywords, then checklist names, then the prefix word and digits, then the
        // answers. Distinct keeps the first occurrence, so this order carries into the result.
        List<string> phrases = [];

        foreach ((string phrase, Func<CrewCommand> create) in OtherKeywords)
        {
            // The factory is called only to test the command type. The instance is then discarded.
            CrewCommand action = create();
            // APU start orders are heard only when unattended outside the devoted phases. Gear
            // orders are heard only in attended mode.
            if (action is ApuStartCommand && (!unattended || devoted))
                continue;
            if (action is GearCommand && unattended)
                continue;
            phrases.Add(phrase.ToLowerInvariant());
        }

        // Advisory checklists are offered only in unattended mode, and the others only in attended
        // mode. The == pairs each checklist with exactly one mode.
        foreach (ChecklistDefinition checklist in ChecklistRules.AllChecklistsWithExtras)
            if (!devoted && IsAdvisory(checklist.Id) == unattended)
                phrases.AddRange(GetNameVariants(checklist));

        phrases.Add(StringTable.GetString3258());
        phrases.AddRange(DigitWords);

        if (answers != null)
            phrases.AddRange(answers);

        // Ordinal comparison here, so phrases that differ only in case both remain.
        return phrases.Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Returns the trimmed said text, or null when the JSON is blank, malformed, empty, contains
    /// the marker appended by SerializeAnswers, or fails IsWithinLimits.
    /// </summary>
    public static string? ParseAnswerJson(string responseJson, double confidence)
    {
        if (string.IsNullOrWhiteSpace(responseJson))
            return null;

        try
        {
            using JsonDocument document = JsonDocument.Parse(responseJson);
            string said = document.RootElement.TryGetProperty(StringTable.LoadString2449(), out JsonElement said0) ?
                (said0.GetString() ?? StringTable.LoadString124()).Trim() : StringTable.LoadString124();
            if (said.Length == 0 || said.Contains(StringTable.GetString3231(), StringComparison.Ordinal))
                return null;

            double? min = null;
            // The smallest word value is kept, so one weak word rejects the whole answer. Words
            // without a numeric value are ignored, and if none have one, min stays null and
            // passes.
            if (document.RootElement.TryGetProperty(StringTable.GetString3259(), out JsonElement words) &&
                words.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement word in words.EnumerateArray())
                    if (word.TryGetProperty(StringTable.GetString3260(), out JsonElement value) &&
                        value.TryGetDouble(out double c))
                        min = Math.Min(min ?? c, c);
            }

            return IsWithinLimits(null, min, confidence) ? said : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Nullable comparisons are false when the value is null, so any null argument passes its
    /// check. For example, minWord 0.3 fails, while a null minWord with model 3.5 passes.
    /// </summary>
    public static bool IsWithinLimits(int? choice, double? minWord, double? model) =>
        (choice is null or >= 0) && !(minWord < MinRatio) && !(model > MaxSpread);

    /// <summary>
    /// Tries three matchers in order and returns the first hit: exact keyword phrase, checklist
    /// name variant, then a five-token squawk phrase.
    /// </summary>
    public static CrewCommand? FindItem(string? said)
    {
        if (string.IsNullOrWhiteSpace(said))
            return null;

        // Lowercases the text, applies three substitutions, and collapses spaces before comparing.
        string h = string.Join(' ', said.ToLowerInvariant()
            .Replace(StringTable.LoadString134(), StringTable.LoadString77())
            .Replace(StringTable.LoadString307(), StringTable.LoadString77())
            .Replace(StringTable.LoadString67(), StringTable.LoadString77())
            .Split(' ', StringSplitOptions.RemoveEmptyEntries));
        foreach ((string phrase, Func<CrewCommand> action) in OtherKeywords)
            if (h == phrase.ToLowerInvariant())
                return action();

        foreach (ChecklistDefinition checklist in ChecklistRules.AllChecklistsWithExtras)
            if (GetNameVariants(checklist).Contains(h))
                return new ChecklistCommand(checklist.Id);

        string[] tokens = h.Split(' ');
        // Needs the prefix word plus exactly four digit words. For example, tokens at DigitWords
        // indexes 1, 2, 0, 0 give "1200".
        if (tokens.Length == 5 && tokens[0] == StringTable.GetString3258())
        {
            string digits = StringTable.LoadString124();
            foreach (string token in tokens.Skip(1))
            {
                int digit = Array.IndexOf(DigitWords, token);
                // Any token that is not a digit word makes the whole phrase unrecognized.
                if (digit < 0)
                    return null;
                digits += digit.ToString(CultureInfo.InvariantCulture);
            }

            return new SquawkCommand(digits);
        }

        return null;
    }

    /// <summary>
    /// Parses hex digits without a prefix and throws on invalid text. For example, "1A" gives 26.
    /// </summary>
    public static int ParseHex(string s) =>
        int.Parse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture);

    /// <summary>
    /// The array index is the digit value. With eight entries, only digits 0 to 7 can appear in a
    /// squawk code.
    /// </summary>
    public static readonly string[] DigitWords =
    [
        StringTable.LoadString200(), StringTable.LoadString201(), StringTable.LoadString202(),
        StringTable.LoadString203(), StringTable.LoadString204(), StringTable.LoadString205(),
        StringTable.LoadString206(), StringTable.LoadString207()
    ];

    /// <summary>
    /// Each phrase maps to a factory, so every match produces a new command. Several phrases can
    /// share a command. FindItem returns on the first matching phrase, so order matters only when
    /// phrases collide.
    /// </summary>
    static readonly (string Phrase, Func<CrewCommand> Create)[] OtherKeywords =
    [
        (StringTable.GetString3261(), () => new GearCommand(false)),
        (StringTable.LoadString48(), () => new GearCommand(true)),
        (StringTable.GetString3262(), () => new SayCommand(StringTable.LoadString757())),
        (StringTable.GetString3263(), () => new SayCommand(StringTable.LoadString816())),
        (StringTable.LoadString792(), () => new SayCommand(StringTable.LoadString801())),
        (StringTable.GetString3264(), () => new SayCommand(StringTable.LoadString756())),
        (StringTable.LoadString793(), () => new SayCommand(StringTable.LoadString2139())),
        (StringTable.LoadString794(), () => new SayCommand(StringTable.LoadString2140())),
        (StringTable.LoadString795(), () => new SayCommand(StringTable.LoadString2141())),
        (StringTable.GetString3265(), () => new SwitchCommand(true)),
        (StringTable.GetString3266(), () => new SwitchCommand(false)),
        (StringTable.GetString3267(), () => new SwitchCommand(true)),
        (StringTable.GetString3268(), () => new SwitchCommand(false)),
        (StringTable.GetString3269(), () => new ApuStartCommand()),
        (StringTable.GetString3270(), () => new ApuStartCommand()),
        (StringTable.GetString3271(), () => new ApuStartCommand()),
        (StringTable.GetString3272(), () => new ConfirmCommand()),
        (StringTable.LoadString1932(), () => new HoldCommand()),
        (StringTable.GetString3273(), () => new HoldCommand()),
        (StringTable.GetString3274(), () => new HoldCommand()),
        (StringTable.GetString3275(), () => new SkipCommand()),
        (StringTable.LoadString869(), () => new ReadAloudCommand()),
        (StringTable.LoadString1931(), () => new ReadAloudCommand()),
        (StringTable.GetString3276(), () => new ReadAloudDoneCommand())
    ];

    internal static string[] CopyStrings(string[] ids) =>
        ids.Select(FindNameById).ToArray();

    /// <summary>
    /// First throws InvalidOperationException when no checklist has the id.
    /// </summary>
    static string FindNameById(string id) =>
        ChecklistRules.AllChecklistsWithExtras.First(checklist => checklist.Id == id).Name;

    /// <summary>
    /// A phrase is unresolved when FindItem gives no command and it is not the replacement text
    /// produced by ExpandResponse.
    /// </summary>
    static bool IsUnresolved(string phrase) =>
        FindItem(phrase) == null && phrase != StringTable.LoadString1929();

    static ChecklistLine BuildLine(string[] phrases) =>
        new(phrases.Select(Capitalize).ToArray(), StringTable.GetString3826());

    /// <summary>
    /// The text must be non-empty. The two replacements apply only after the first character, which
    /// is uppercased separately.
    /// </summary>
    static string Capitalize(string text) =>
        char.ToUpperInvariant(text[0]) + text[1..]
            .Replace(StringTable.GetString3827(), StringTable.GetString3828())
            .Replace(StringTable.GetString3829(), StringTable.GetString3830());

    /// <summary>
    /// One reference line: the phrases that trigger an effect, and a description of that effect.
    /// </summary>
    public sealed record ChecklistLine(string[] Triggers, string Does);

    /// <summary>
    /// A reference section: its heading, its trigger lines, and the checklist names it covers.
    /// </summary>
    public sealed record ChecklistSection(string When, ChecklistLine[] Lines, string[] Checks);
}
