/*
 * Holds fixed dialogue lines as constants and per-speaker string arrays grouped by stage of a
 * call. Each role property joins its stage arrays in a fixed order. FlightAttendant, for example,
 * goes through opening, alert, check, request, confirm and closing. FormatCallSign and FormatReply
 * place the tail number, as normalized by LevelPhrases.NormalizeText, between fixed parts, and
 * return a fixed line instead when normalization yields null or empty.
 */
using Advisories;
using App.Text;

namespace Aircraft.CabinSound;

public static class ScriptLines
{
  public const string GreetingPrefix = "Hello MedLink, this is";

  public const string Greeting = "Hello MedLink";

  public const string EmergencyRequest = "we've got a medical situation we'd like to discuss with you";

  public const string ClosingReply = "Okay MedLink, thank you for your advice, we will terminate the call now";

  public const string ReadLoudClear = "I hear you five by five";

  public const string GoAheadPhrase = "go ahead with the details";

  public const string WelcomeReply = "You're welcome, any further issues please call back immediately";

  /// <summary>
  /// Concat is lazy, so the arrays are read only when the sequence is enumerated, and their
  /// contents at that moment are used.
  /// </summary>
  public static IEnumerable<string> FirstOfficer => FirstOfficerOpening.Concat(FirstOfficerReply)
                                                                       .Concat(FirstOfficerClosing);

  public static readonly string[] FirstOfficerOpening = [StringTable.LoadString407(), StringTable.LoadString408()];

  public static readonly string[] FirstOfficerReply = [StringTable.LoadString409(), StringTable.LoadString410()];

  public static readonly string[] FirstOfficerClosing = [StringTable.LoadString411(), StringTable.LoadString412()];

  public static IEnumerable<string> FlightAttendant => FlightAttendantOpening.Concat(FlightAttendantAlert)
                                                                             .Concat(FlightAttendantCheck)
                                                                             .Concat(FlightAttendantRequest)
                                                                             .Concat(FlightAttendantConfirm)
                                                                             .Concat(FlightAttendantClosing);

  public static readonly string[] FlightAttendantOpening = [StringTable.LoadString413(), StringTable.LoadString414()];

  public static readonly string[] FlightAttendantAlert = [StringTable.LoadString415(), StringTable.LoadString416()];

  public static readonly string[] FlightAttendantCheck = [StringTable.LoadString417(), StringTable.LoadString418()];

  public static readonly string[] FlightAttendantRequest = [StringTable.LoadString419(), StringTable.LoadString420()];

  public static readonly string[] FlightAttendantConfirm = [StringTable.LoadString421(), StringTable.LoadString422()];

  public static readonly string[] FlightAttendantClosing = [StringTable.LoadString423(), StringTable.LoadString424()];

  /// <summary>
  /// The first and third entries are the same strings FormatCallSign puts around the tail words.
  /// </summary>
  public static IEnumerable<string> Captain => new[] { StringTable.LoadString398(), StringTable.LoadString399(), StringTable.LoadString400(), StringTable.LoadString401() };

  /// <summary>
  /// The first two entries are the strings FormatReply wraps around the tail words, and
  /// LevelPhrases.TailWords is appended after them.
  /// </summary>
  public static IEnumerable<string> MedLink => new[] { StringTable.LoadString402(), StringTable.LoadString403(), StringTable.LoadString404() }
    .Concat(LevelPhrases.TailWords);

  public static string FormatCallSign(string tailNumber)
  {
    var tailWords = LevelPhrases.NormalizeText(tailNumber);
    // The result is the first Captain string, a separator, the tail words, a second separator and
    // the third Captain string.
    return !string.IsNullOrEmpty(tailWords)
      ? $"{StringTable.LoadString398()}{StringTable.LoadString77()}{tailWords}{StringTable.LoadString62()}{StringTable.LoadString400()}"
      : StringTable.LoadString405();
  }

  public static string FormatReply(string tailNumber)
  {
    var tailWords = LevelPhrases.NormalizeText(tailNumber);
    // Both separators are the same string, and the tail words sit between the first two MedLink
    // strings.
    return !string.IsNullOrEmpty(tailWords)
      ? $"{StringTable.LoadString402()}{StringTable.LoadString62()}{tailWords}{StringTable.LoadString62()}{StringTable.LoadString403()}"
      : StringTable.LoadString406();
  }
}
