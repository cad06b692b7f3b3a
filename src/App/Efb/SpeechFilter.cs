/*
 * Matches a spoken answer against a checklist item's expected responses and builds the set of
 * words and phrases relevant to that item. The word sets and the Aliases map are loaded once. Both
 * Match and CollectWords tokenize through SplitWords and take responses from
 * ChecklistText.ExpandResponse, so a change to normalization or aliases affects matching and
 * vocabulary together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Advisories;
using Aircraft.CabinSound;
using App.Text;

namespace App.Efb;

public static class SpeechFilter {
  public enum Result {
    Answer,
    NotYet,
    No
  }

  /// <summary>
  /// Built with Split(' '), which keeps empty entries, so a doubled space in a source string adds
  /// an empty word.
  /// </summary>
  private static readonly HashSet<string> CoreWords =
      new(StringTable.LoadString1940().Split(' '));

  private static readonly HashSet<string> ResponseWords =
      new(StringTable.LoadString1941().Split(' '));
  private static readonly HashSet<string> BlockedWords =
      new(StringTable.LoadString1942().Split(' '));
  private static readonly HashSet<string> ExtraWords =
      new(StringTable.LoadString1943().Split(' '));

  private static readonly HashSet<string> KeyWords =
      new(StringTable.LoadString1944().Split(' '));
  private static readonly HashSet<string> CommonWords =
      new(StringTable.LoadString1945().Split(' '));

  /// <summary>
  /// Maps variant words to canonical ones, and several variants share a target. Indexer
  /// initialization means a repeated key overwrites the earlier entry instead of throwing.
  /// </summary>
  private static readonly Dictionary<string, string>
      Aliases = new Dictionary<string, string> {
        [StringTable.LoadString1946()] = StringTable.LoadString1937(),
        [StringTable.LoadString1947()] = StringTable.LoadString1937(),
        [StringTable.LoadString1948()] = StringTable.LoadString1678(),
        [StringTable.LoadString1949()] = StringTable.LoadString549(),
        [StringTable.LoadString1950()] = StringTable.LoadString637(),
        [StringTable.LoadString1686()] = StringTable.LoadString1684(),
        [StringTable.LoadString1765()] = StringTable.LoadString1951(),
        [StringTable.LoadString1952()] = StringTable.LoadString1953(),
        [StringTable.LoadString1954()] = StringTable.LoadString1955(),
        [StringTable.LoadString1956()] = StringTable.LoadString1957(),
        [StringTable.LoadString1958()] = StringTable.LoadString1938(),
        [StringTable.LoadString1959()] = StringTable.LoadString1939(),
        [StringTable.LoadString81()] = StringTable.LoadString1960(),
        [StringTable.LoadString1961()] = StringTable.LoadString1930(),
        [StringTable.LoadString1962()] = StringTable.LoadString1963(),
        [StringTable.LoadString1964()] = StringTable.LoadString1963(),
        [StringTable.LoadString1965()] = StringTable.LoadString1003(),
        [StringTable.LoadString1966()] = StringTable.LoadString1003(),
        [StringTable.LoadString1967()] = StringTable.LoadString1968(),
        [StringTable.LoadString1969()] = StringTable.LoadString1970(),
        [StringTable.LoadString1971()] = StringTable.LoadString1970(),
        [StringTable.LoadString1972()] = StringTable.LoadString1970(),
        [StringTable.LoadString1973()] = StringTable.LoadString1974(),
        [StringTable.LoadString1975()] = StringTable.LoadString1976(),
        [StringTable.LoadString1977()] = StringTable.LoadString1951(),
        [StringTable.LoadString1978()] = StringTable.LoadString1684()
      };

  private static readonly HashSet<string> IgnoredWords =
      new(StringTable.LoadString1979().Split(' '));

  /// <summary>
  /// Words without an alias are returned unchanged.
  /// </summary>
  private static string ResolveAlias(string word) =>
      Aliases.TryGetValue(word, out string? target) ? target : word;

  /// <summary>
  /// The two replacements run on the whole normalized string before it is split, and empty tokens
  /// are dropped.
  /// </summary>
  private static string[]
  SplitWords(string text) =>
      ChecklistText
      .NormalizeText(text)
      .Replace(StringTable.LoadString1929(), StringTable.LoadString1930())
      .Replace(StringTable.LoadString1931(), StringTable.LoadString869())
      .Split(
          ' ',
          StringSplitOptions.
          RemoveEmptyEntries);

  private static string[]
  MeaningfulWords(string text) {
    // Aliases are resolved before filtering, so a variant whose canonical form is an ignored word
    // is dropped too.
    var resolved = SplitWords(text).Select(ResolveAlias).ToArray();
    var kept = resolved.Where(word => IgnoredWords.Contains(word) == false).ToArray();
    // If every word is ignored, the full resolved list is used, so an answer made only of ignored
    // words still has words to compare. Empty text gives an empty array.
    return kept.Length > 0 ? kept : resolved;
  }

  /// <summary>
  /// Repeated key words count once per occurrence, so one key word said three times meets the
  /// threshold.
  /// </summary>
  private static bool HasManyKeyWords(string text) =>
      SplitWords(text).Count(KeyWords.Contains) >= 3;

  /// <summary>
  /// Adds simple singular and plural forms. Words of up to three characters stay as they are; a
  /// longer word ending in lowercase 's' also adds the word without it, as "lights" adds "light";
  /// any other longer word also adds the word with a fixed suffix.
  /// </summary>
  private static HashSet<string>
  ChallengeWords(ChecklistChallenge challenge) =>
      SplitWords(challenge.Challenge)
      .SelectMany(word => word.Length <= 3
                              ? new[] { word }
                          : word.EndsWith('s')
                              ? new[] { word, word[..^1] }
                              : new[] { word, word + StringTable.LoadString340() })
      .ToHashSet();

  public static IReadOnlyList<string>
  CollectWords(ChecklistChallenge challenge, AircraftState state) {
    // Ordinal comparison, so entries differing only in case stay distinct.
    var words = new HashSet<string>(StringComparer.Ordinal);
    // All core words except one excluded entry.
    words.UnionWith(CoreWords.Where(word => word != StringTable.GetString3748()));
    words.UnionWith(ResponseWords);
    words.UnionWith(BlockedWords);
    words.UnionWith(CommonWords);
    words.UnionWith(ChallengeWords(challenge));

    // Items with an acknowledgement also get the sorted phrase list ahead of their expanded
    // responses.
    IEnumerable<string> phrases =
        ChecklistText.HasAcknowledgement(challenge)
            ? ChecklistText.SortedPhraseList().Concat(ChecklistText.ExpandResponse(challenge, state))
            : ChecklistText.ExpandResponse(challenge, state);

    var spoken = new HashSet<string>(StringComparer.Ordinal);
    // Each phrase is added whole and word by word. Only words from these phrases go into spoken,
    // which drives the extra-word and alias steps below.
    foreach (var phrase in phrases) {
      words.Add(phrase);
      foreach (var word in ChecklistText.NormalizeText(phrase).Split(' ')) {
        words.Add(word);
        spoken.Add(word);
      }

      // A phrase with at least three key words pulls in the whole key word set.
      if (HasManyKeyWords(phrase))
        words.UnionWith(KeyWords);
    }

    if (spoken.Contains(StringTable.LoadString1932()) || ChecklistText.HasAcknowledgement(challenge))
      words.UnionWith(ExtraWords);

    if (challenge.Brief != null)
      words.Add(StringTable.LoadString80());

    // Reverse alias lookup adds each variant whose canonical word is spoken, so Match can later
    // resolve it back.
    foreach (var (alias, target) in Aliases)
      if (spoken.Contains(target))
        words.Add(alias);

    // Removed after every union, so this entry is absent even if a phrase or alias added it. It is
    // the same string SplitWords substitutes in and one alias maps to.
    words.Remove(StringTable.LoadString1930());
    return words.ToList();
  }

  /// <summary>
  /// Answer when the meaningful words of one of the item's expected responses are all heard, No
  /// when a blocked word is heard, otherwise NotYet.
  /// </summary>
  public static Result Match(string answer, ChecklistChallenge challenge, AircraftState state) {
    // Each expected response is reduced the same way as the answer, and responses with no words
    // are skipped. The test is a subset check, so word order and extra heard words do not matter:
    // heard "set on" satisfies an expected "on".
    var heard = MeaningfulWords(answer);
    if (ChecklistText.ExpandResponse(challenge, state).Any(r => MeaningfulWords(r) is { Length: > 0 } want && want.All(heard.Contains)))
      return Result.Answer;
    // Blocked words are checked only after no response matched, so a blocked word alongside a
    // complete response still gives Answer.
    return heard.Any(BlockedWords.Contains) ? Result.No : Result.NotYet;
  }
}
