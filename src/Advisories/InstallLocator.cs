using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using App.Text;
using ZalmeVex.Core;

namespace Advisories
{
    /// <summary>
    /// Locates a flight-sim install through the configuration files the simulator writes,
    /// and maps a running executable back to the edition it belongs to.
    /// </summary>
    public static class InstallLocator
    {
        public const string SimulatorTitle = "FlightSimulator2024";

        /// <summary>
        /// The configuration file and fallback root of each edition, Store first.
        /// </summary>
        public static IEnumerable<(SimEdition Edition, string UserCfgPath, string TrackingIdPath)> EnumerateInstallCandidates()
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            // Store is yielded before Steam, so FindInstalls lists installs in that order, and
            // ChooseInstall's first-match fallbacks favour Store.
            var store = Path.Combine(localAppData, StringTable.GetString3767(), StringTable.GetString3768(), StringTable.GetString3769());
            yield return (
                SimEdition.Store,
                Path.Combine(store, StringTable.GetString3770()),
                Path.Combine(store, StringTable.GetString3767())
            );

            var steam = Path.Combine(roamingAppData, StringTable.GetString3771());
            yield return (
                SimEdition.Steam,
                Path.Combine(steam, StringTable.GetString3770()),
                Path.Combine(steam, StringTable.GetString3767())
            );
        }

        /// <summary>
        /// Reads a whole text file while the simulator may still hold it open.
        /// </summary>
        /// <returns>The contents, or null when the file is missing or cannot be read.</returns>
        public static string? ReadFileText(string path)
        {
            // Both catches turn a locked, vanished or forbidden file into null, so callers skip
            // that edition instead of failing discovery.
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }

                // Sharing ReadWrite and Delete lets the file open while the simulator holds it for
                // writing; without these flags the open can fail with a sharing IOException and
                // the method returns null.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream);
                return reader.ReadToEnd();
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// Extracts the install root from the configured path line of <paramref name="text"/>.
        /// </summary>
        /// <param name="text">The contents of a configuration file.</param>
        /// <returns>The path, or null when the text carries no usable line.</returns>
        public static string? ParseConfigValue(string text)
        {
            // Splitting on '\n' and then trimming also strips a trailing '\r', so CRLF files parse
            // the same. Only the first line with the prefix counts; later ones are ignored.
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                if (!line.StartsWith(StringTable.GetString2716(), StringComparison.Ordinal))
                {
                    continue;
                }

                var path = line.Substring(StringTable.GetString2716().Length).Trim();
                // Removes exactly one surrounding pair of quotes: "D:\Sim" becomes D:\Sim. A lone
                // or unbalanced quote is kept.
                if (path.Length >= 2 && path[0] == '"' && path[^1] == '"')
                {
                    path = path.Substring(1, path.Length - 2);
                }

                // A prefixed line with an empty value ends the search with null rather than trying
                // later lines.
                return path.Length > 0 ? path : null;
            }

            return null;
        }

        /// <summary>
        /// Confirms an install root by the entries the simulator puts under it.
        /// </summary>
        public static bool HasRequiredFiles(string root, Func<string, bool> fileExists)
        {
            // The root needs the first entry plus at least one of the other two.
            return fileExists(Path.Combine(root, StringTable.GetString2717()))
                && (fileExists(Path.Combine(root, StringTable.GetString2718())) || fileExists(Path.Combine(root, StringTable.GetString2719())));
        }

        /// <summary>
        /// Resolves an executable path to the edition that shipped it.
        /// Anything unrecognised is <see cref="SimEdition.Unknown"/> rather than a guess.
        /// </summary>
        public static SimEdition DetectEdition(string? fullName)
        {
            if (string.IsNullOrEmpty(fullName))
            {
                return SimEdition.Unknown;
            }

            // Forward slashes are turned into backslashes so either separator style matches the
            // patterns.
            var normalised = fullName.Replace('/', '\\');

            // Steam is checked first, so a path matching both Steam and Store patterns counts as
            // Steam.
            if (normalised.Contains(StringTable.GetString2720(), StringComparison.OrdinalIgnoreCase))
            {
                return SimEdition.Steam;
            }

            if (normalised.Contains(StringTable.GetString2721(), StringComparison.OrdinalIgnoreCase)
                || normalised.Contains(StringTable.GetString2722(), StringComparison.OrdinalIgnoreCase))
            {
                return SimEdition.Store;
            }

            return SimEdition.Unknown;
        }

        /// <summary>
        /// Enumerates every install that resolves to a real directory.
        /// The file system is injected so the discovery logic is testable.
        /// </summary>
        public static List<SimInstallation> FindInstalls(Func<string, string?> readFile, Func<string, bool> directoryExists)
        {
            var installs = new List<SimInstallation>();

            foreach (var (edition, userCfgPath, trackingIdPath) in EnumerateInstallCandidates())
            {
                // With no readable configuration file the edition is skipped, even if its fallback
                // root exists.
                var text = readFile(userCfgPath);
                if (text == null)
                {
                    continue;
                }

                var reported = ParseConfigValue(text);
                // The root reported by the configuration wins over the fallback. The last argument
                // marks which one was used: true for reported, false for fallback.
                if (reported != null && HasRequiredFiles(reported, directoryExists))
                {
                    installs.Add(new SimInstallation(
                        edition,
                        userCfgPath,
                        reported,
                        Path.Combine(reported, StringTable.GetString2717()),
                        true));
                    continue;
                }

                // The fallback is tried only when the reported root is missing or lacks the
                // required entries.
                if (HasRequiredFiles(trackingIdPath, directoryExists))
                {
                    installs.Add(new SimInstallation(
                        edition,
                        userCfgPath,
                        trackingIdPath,
                        Path.Combine(trackingIdPath, StringTable.GetString2717()),
                        false));
                }
            }

            return installs;
        }

        /// <summary>
        /// Resolves the single Community folder to use.
        ///
        /// <list type="number">
        ///   <item>A pilot's choice that exists wins.</item>
        ///   <item>If every install resolves to the same folder, that folder.</item>
        ///   <item>If exactly one install carries <paramref name="editionPreference"/>, its folder.</item>
        ///   <item>Otherwise <c>null</c>. A guessed folder would read or write the wrong place.</item>
        /// </list>
        /// </summary>
        public static string? ChooseCommunityPath(IReadOnlyList<SimInstallation> installs, SimEdition editionPreference, string? pilotChoice, Func<string, bool> directoryExists)
        {
            // A pilot's choice that no longer exists is ignored, not returned.
            if (!string.IsNullOrWhiteSpace(pilotChoice) && directoryExists(pilotChoice))
            {
                return pilotChoice;
            }

            // Paths are grouped ignoring case and a trailing backslash, so "C:\X\" and "c:\x"
            // count as one folder. An empty list gives zero groups and ends in null.
            var distinct = installs
                .GroupBy(x => x.Community.TrimEnd('\\'), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();

            if (distinct.Count == 1)
            {
                return distinct[0].Community;
            }

            if (editionPreference != SimEdition.Unknown)
            {
                // The preference must match exactly one distinct folder; two folders for the same
                // edition are treated as ambiguous.
                var matches = distinct.Where(x => x.Edition == editionPreference).ToList();
                if (matches.Count == 1)
                {
                    return matches[0].Community;
                }
            }

            return null;
        }

        /// <summary>
        /// Chooses which install to read from when several are configured.
        ///
        /// <para>
        /// Precedence is <paramref name="communityPath"/>, then a single edition across all
        /// installs, then the first install carrying <paramref name="editionPreference"/>.
        /// A null result means the caller must not guess.
        /// </para>
        /// </summary>
        public static SimInstallation? ChooseInstall(IReadOnlyList<SimInstallation> installs, SimEdition editionPreference, string? communityPath)
        {
            if (!string.IsNullOrWhiteSpace(communityPath))
            {
                // Path matching uses the same trailing-backslash and case rules as
                // ChooseCommunityPath.
                var byPath = installs.FirstOrDefault(x =>
                    string.Equals(x.Community.TrimEnd('\\'), communityPath.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));

                if (byPath != null)
                {
                    return byPath;
                }
            }

            // One edition across all installs returns the first install, which is the reported or
            // fallback entry in discovery order. An empty list gives a count of zero and falls
            // through to null.
            if (installs.Select(x => x.Edition).Distinct().Count() == 1)
            {
                return installs.FirstOrDefault();
            }

            if (editionPreference != SimEdition.Unknown)
            {
                var match = installs.FirstOrDefault(x => x.Edition == editionPreference);
                if (match != null)
                {
                    return match;
                }
            }

            return null;
        }

        /// <summary>
        /// Resolves the path of the user configuration file beside the chosen install's
        /// configuration, or null when it cannot be determined without guessing.
        /// </summary>
        public static string? FindUserConfigPath(string? communityPath = null)
        {
            // The running simulator's edition is the preference. With none running, the path is
            // null, DetectEdition gives Unknown, and no preference applies.
            var userCfg = ChooseInstall(FindInstalls(ReadInstallFile, Directory.Exists), DetectEdition(GetRunningSimPath()), communityPath)?.UserCfg;
            if (userCfg == null)
            {
                return null;
            }

            // userCfg was built with Path.Combine from a directory, so GetDirectoryName is
            // non-null here.
            return Path.Combine(Path.GetDirectoryName(userCfg)!, StringTable.GetString2723());
        }

        /// <summary>
        /// Full path of the running simulator executable, or null when no instance is running.
        /// </summary>
        public static string? GetRunningSimPath()
        {
            try
            {
                // The first process whose main module can be read wins; the others are not
                // examined.
                foreach (var process in System.Diagnostics.Process.GetProcessesByName(StringTable.GetString2724()))
                {
                    try
                    {
                        return process.MainModule?.FileName;
                    }
                    catch
                    {
                        // Another account's process, or one that exited mid-loop:
                        // skip it and try the next.
                    }
                }
            }
            catch
            {
                // The caller treats null as "no preference".
            }

            return null;
        }

        /// <summary>
        /// Resolves the simulator's Community folder, choosing the install actually in use
        /// rather than assuming one.
        /// </summary>
        public static string? FindCommunityPath(string? pilotChoice = null)
        {
            return ChooseCommunityPath(FindInstalls(ReadSimConfigFile, Directory.Exists), DetectEdition(GetRunningSimPath()), pilotChoice, Directory.Exists);
        }

        /// <summary>
        /// True when <paramref name="candidate"/> is a later version than <paramref name="current"/>.
        /// </summary>
        public static bool IsNewerVersion(string? candidate, string? current)
        {
            // If either string fails to parse, the result is false, never "newer".
            return TryParseVersion(candidate, out var candidateVersion)
                && TryParseVersion(current, out var currentVersion)
                && candidateVersion > currentVersion;
        }

        public static bool TryParseVersion(string? text, out Version version)
        {
            version = new Version(0, 0, 0, 0);
            if (text == null || !Regex.IsMatch(text, StringTable.GetString2725()))
            {
                return false;
            }

            var parts = text.Split('.').Select(int.Parse).ToArray();
            version = new Version(parts[0], parts[1], parts.Length > 2 ? parts[2] : 0, parts.Length > 3 ? parts[3] : 0);
            return true;
        }

        internal static string? ReadInstallFile(string path)
        {
            return ReadFileText(path);
        }

        internal static string? ReadSimConfigFile(string path)
        {
            return ReadFileText(path);
        }
    }
}
