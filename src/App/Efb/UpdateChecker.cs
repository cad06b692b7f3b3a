/*
 * Reads a version string from a JSON response and decides whether to update now, notify and wait,
 * or do nothing. The decision combines the extracted version, the app version and two flags. It
 * also formats the message text and its surrounding decoration.
 */
using System;
using System.Text.Json;
using Advisories;
using App.Text;

namespace App.Efb;

public static class UpdateChecker {
  public enum Step {
    Nothing,
    UpdateNow,
    TellAndWait
  }

  public static string? ExtractVersion(string response) {
    if (string.IsNullOrWhiteSpace(response))
      return null;

    try {
      using var document = JsonDocument.Parse(response);
      if (document.RootElement.ValueKind != JsonValueKind.Object)
        return null;

      // The fallback property is read only when the primary is missing, not a string, or fails
      // Version.TryParse. The original string is returned rather than the parsed Version: "1.2"
      // passes, while "1" fails because Version needs at least two parts.
      return
          document.RootElement.TryGetProperty(StringTable.LoadString1988(), out var primary) &&
                  primary.ValueKind == JsonValueKind.String &&
                  Version.TryParse(primary.GetString(), out var parsed)
              ? primary.GetString()
          : document.RootElement.TryGetProperty(StringTable.LoadString1989(), out var fallback) &&
                  fallback.ValueKind == JsonValueKind.String &&
                  Version.TryParse(fallback.GetString(), out parsed)
              ? fallback.GetString()
              : null;
    } catch (JsonException) {
      return null;
    }
  }

  /// <summary>
  /// A null panel version never counts as an update.
  /// </summary>
  public static bool IsUpdateAvailable(string? panelVersion, string appVersion) =>
      panelVersion != null && InstallLocator.IsNewerVersion(appVersion, panelVersion);
  /// <summary>
  /// Suppression is checked first. mustWait only chooses between the two update steps.
  /// </summary>
  public static Step
  DecideUpdateStep(string? panelVersion, string appVersion, bool mustWait, bool suppressed) =>
      !suppressed && IsUpdateAvailable(panelVersion, appVersion)
          ? (mustWait ? Step.TellAndWait : Step.UpdateNow)
          : Step.Nothing;

  /// <summary>
  /// Plain concatenation of fixed text around both versions, with no validation of either.
  /// </summary>
  public static string
  FormatMessage(string currentVersion, string latestVersion) =>
      StringTable.LoadString1990() + currentVersion + StringTable.LoadString1991()
      + latestVersion + StringTable.LoadString1992();
  /// <summary>
  /// Wraps the text between a fixed prefix and suffix.
  /// </summary>
  public static string Decorate(string text) =>
      StringTable.LoadString1993() + text + StringTable.LoadString67();
}
