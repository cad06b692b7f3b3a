/*
 * Classifies a free-text or JSON reply as true, false or undecided. JSON is first flattened into
 * one string of property names and string values, and text that does not parse is used as it is.
 * The uppercased result is then tested against a positive pattern list and a negative pattern list
 * through Matches.
 */
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using App.Text;

namespace App.Efb;

public static class NavSourceChecker {
  public const string FmsStillActiveNotice = "Captain, nav source is still FMS.";
  public static bool? ParseFlag(string text) {
    string upper;
    try {
      using var document = JsonDocument.Parse(text);
      upper = Flatten(document.RootElement).ToUpperInvariant();
    } catch (JsonException) {
      upper = text.ToUpperInvariant();
    }

    var positive =
        new[] { StringTable.LoadString1155(),
                StringTable.LoadString130(),
                StringTable.LoadString1980(),
                StringTable.LoadString1981(),
                StringTable.LoadString1982() }
            .Any(pattern => Matches(upper, pattern));
    var negative =
        new[] { StringTable.LoadString1983(),
                StringTable.LoadString126(),
                StringTable.LoadString125(),
                StringTable.LoadString197(),
                StringTable.LoadString1984(),
                StringTable.LoadString1985() }
            .Any(pattern => Matches(upper, pattern));
    // Returns the positive result only when exactly one list matched, so a reply matching both
    // lists or neither gives null.
    return positive != negative ? positive : null;
  }
  /// <summary>
  /// The pattern sits between a fixed prefix and suffix and is read as a regular expression, so its
  /// special characters are active.
  /// </summary>
  private static bool Matches(string text, string pattern) =>
      Regex.IsMatch(text, StringTable.LoadString1986() + pattern + StringTable.LoadString1987());
  /// <summary>
  /// Recursive: object properties contribute name and flattened value, and array elements are
  /// flattened in order, all joined by one separator. Numbers, booleans and null give the same
  /// fixed string as a null string.
  /// </summary>
  private static string Flatten(JsonElement element) =>
      element.ValueKind
      switch { JsonValueKind.String => (string?)element.GetString() ?? StringTable.LoadString124(),

               JsonValueKind.Object
               => string.Join(StringTable.LoadString77(),
                              element.EnumerateObject().Select(
                                  property => property.Name + StringTable.LoadString77() + Flatten(property.Value))),

               JsonValueKind.Array
               => string.Join(StringTable.LoadString77(),
                              element.EnumerateArray().Select(Flatten)),

               _ => StringTable.LoadString124() };
}
