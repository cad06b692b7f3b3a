/*
 * Static helpers for a web API: they locate the local flight file, turn its JSON into a
 * SituationContext, build escaped request URLs, parse message lists and summarize HTTP replies.
 * Radio transcripts go through NormalizeTranscript before ClassifyReply compares the levels they
 * mention with a requested and a current level. MessageTracker holds state across polls: it
 * remembers which message ids were delivered or are still pending and derives SinceId, which a
 * caller can pass to BuildSinceUrl for the next fetch. Malformed JSON yields null or an empty list
 * rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Advisories;
using App.Text;
using ZalmeVex.Core;

namespace App.Efb
{
    public static class FlightApi
    {
        public const string BaseUrl = "https://apipri.sayintentions.ai/sapi/";

        /// <summary>
        /// Recomputed on each access as a path under the local application data folder with two
        /// fixed segments.
        /// </summary>
        public static string FlightFile => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.LoadString2255(), StringTable.LoadString2256());

        /// <summary>
        /// Returns null for malformed JSON or when the top-level section is missing or not an
        /// object; string fields come from GetStringProperty, so they are trimmed and null when
        /// absent or not strings.
        /// </summary>
        public static SituationContext ParseFlightInfo(string json)
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(json);
                JsonElement root = document.RootElement;
                if (!root.TryGetProperty(StringTable.LoadString2257(), out JsonElement sl) || sl.ValueKind != JsonValueKind.Object)
                    return null;

                string plnValidity = sl.TryGetProperty(StringTable.LoadString2258(), out JsonElement validity)
                    && validity.ValueKind == JsonValueKind.Object
                    ? GetStringProperty(validity, StringTable.LoadString2259())?.ToUpperInvariant()
                    : null;
                double? transitionAltitudeFt = null;
                if (sl.TryGetProperty(StringTable.LoadString1535(), out JsonElement plan)
                    && plan.ValueKind == JsonValueKind.Object
                    && plan.TryGetProperty(StringTable.LoadString738(), out JsonElement procedure)
                    && procedure.ValueKind == JsonValueKind.Object
                    && procedure.TryGetProperty(StringTable.LoadString2260(), out JsonElement transition)
                    && transition.ValueKind == JsonValueKind.Number)
                {
                    double altitude = transition.GetDouble();
                    // Only values from 3000 to 18000 inclusive are kept: 2500 leaves
                    // TransitionAltitudeFt null, while 18000 is stored.
                    if (altitude >= 3000.0 && altitude <= 18000.0)
                        transitionAltitudeFt = altitude;
                }

                return new SituationContext(
                    GetStringProperty(sl, StringTable.LoadString2261()),
                    GetStringProperty(sl, StringTable.LoadString2262()),
                    GetStringProperty(sl, StringTable.LoadString1539()),
                    plnValidity)
                {
                    TransitionAltitudeFt = transitionAltitudeFt,
                };
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// A blank or whitespace callsign yields only the prefixed spoken level; otherwise the
        /// trimmed callsign is joined to it by a separator.
        /// </summary>
        public static string FormatCallsign(string callsign, int level)
        {
            string spoken = StringTable.LoadString2263() + LevelPhrases.ToSpoken(level);
            if (!string.IsNullOrWhiteSpace(callsign))
                return callsign.Trim() + StringTable.LoadString62() + spoken;
            return spoken;
        }

        public static string BuildPairUrl(string first, string second)
        {
            return $"{StringTable.LoadString2264()}{StringTable.LoadString2265()}{Uri.EscapeDataString(first)}{StringTable.LoadString2266()}{Uri.EscapeDataString(second)}";
        }

        public static string BuildListUrl(string name, IEnumerable<string> items)
        {
            // The items are joined first and then escaped as a whole, so the separator is escaped
            // along with them.
            return $"{StringTable.LoadString2264()}{StringTable.LoadString2267()}{Uri.EscapeDataString(name)}{StringTable.LoadString2268()}{Uri.EscapeDataString(string.Join(StringTable.LoadString307(), items))}";
        }

        public static string BuildSinceUrl(string name, long sinceId)
        {
            string prefix = StringTable.LoadString2269();
            string escaped = Uri.EscapeDataString(name);
            // A sinceId of zero or less selects a suffix without any id; 42 appends the id after
            // its own suffix.
            string suffix = sinceId <= 0
                ? StringTable.LoadString124()
                : $"{StringTable.LoadString2270()}{sinceId}";
            return prefix + escaped + suffix;
        }

        public static string NormalizeTranscript(string text)
        {
            // The text is lowercased before lookup, and the dictionary uses its default ordinal
            // comparer, so only lowercase keys can ever match; unmatched text is kept as is.
            string replaced = Regex.Replace(
                text.ToLowerInvariant(),
                StringTable.LoadString2271(),
                match => WordReplacements.TryGetValue(match.Value, out string word) ? word : match.Value);
            string cleaned = Regex.Replace(replaced, StringTable.LoadString2272(), StringTable.LoadString124());
            return Regex.Replace(cleaned, StringTable.LoadString2273(), StringTable.LoadString2274());
        }

        public static (RadioVerdict, int) ClassifyReply(string reply, int requested, int current)
        {
            // A reply only counts when the requested level is above a positive current level:
            // requested 350 with current 350 returns None at once.
            if (requested <= 0 || current <= 0 || requested <= current)
                return (RadioVerdict.None, 0);

            string text = StringTable.LoadString77() + NormalizeTranscript(reply) + StringTable.LoadString77();
            bool Has(string phrase) => text.Contains(phrase, StringComparison.Ordinal);

            // The say-again check runs before everything else, so it wins even when refusal or
            // clearance phrases also appear.
            if (Has(StringTable.LoadString2275()))
                return (RadioVerdict.SayAgain, 0);

            bool refused = Has(StringTable.LoadString2276())
                || Has(StringTable.LoadString2277())
                || Has(StringTable.LoadString2278())
                || Has(StringTable.LoadString2279())
                || Has(StringTable.LoadString2280());
            // Capture group 1 of every match is parsed as an int and duplicates collapse, so a
            // level repeated twice still counts as one.
            HashSet<int> levels = Regex.Matches(text, StringTable.LoadString2281()).Cast<Match>()
                .Select(match => int.Parse(match.Groups[1].Value))
                .ToHashSet();
            if (refused)
                return (RadioVerdict.Unable, 0);

            bool cleared = Has(StringTable.LoadString375())
                || Has(StringTable.LoadString71())
                || Has(StringTable.LoadString2282());
            // Without clearance wording, a reply that mentions only the current level together
            // with this phrase counts as a refusal.
            if (!cleared && Has(StringTable.LoadString2283()) && levels.Count == 1 && levels.First() == current)
                return (RadioVerdict.Unable, 0);
            if (!cleared || levels.Count != 1)
                return (RadioVerdict.None, 0);

            int level = levels.First();
            // With current 100 and requested 200, a single level of 150 gives (Cleared, 150); 250
            // or 100 gives None, as do two distinct levels such as 150 and 170.
            if (level <= current || level > requested)
                return (RadioVerdict.None, 0);
            return (RadioVerdict.Cleared, level);
        }

        public static bool IsCallsignAddressed(string channel, string said)
        {
            // An empty utterance, or one equal to this marker, is never addressed; an empty
            // channel means every other utterance is.
            if (string.IsNullOrEmpty(said) || said == StringTable.LoadString2284())
                return false;
            if (string.IsNullOrEmpty(channel))
                return true;
            return channel.StartsWith(StringTable.LoadString2285(), StringComparison.OrdinalIgnoreCase);
        }

        public static List<PilotMessage> ParseMessages(string json)
        {
            List<PilotMessage> messages = new List<PilotMessage>();
            try
            {
                using JsonDocument document = JsonDocument.Parse(json);
                JsonElement root = document.RootElement;
                // The list may be the root array or an array under one property of a root object;
                // anything else gives an empty list.
                JsonElement list = root.ValueKind == JsonValueKind.Array
                    ? root
                    : root.TryGetProperty(StringTable.LoadString2286(), out JsonElement inner) && inner.ValueKind == JsonValueKind.Array
                        ? inner
                        : default;
                if (list.ValueKind != JsonValueKind.Array)
                    return messages;

                foreach (JsonElement item in list.EnumerateArray())
                {
                    string Read(string name) =>
                        item.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
                            ? value.GetString()
                            : null;

                    // A missing or non-integer id becomes 0.
                    long id = item.TryGetProperty(StringTable.LoadString1411(), out JsonElement idElement) && idElement.TryGetInt64(out long parsed)
                        ? parsed
                        : 0L;
                    string pilot = Read(StringTable.LoadString2287());
                    // Unlike GetStringProperty, Read does not trim; PilotSpoke is false when the
                    // pilot field is empty or equals the marker that IsCallsignAddressed rejects.
                    messages.Add(new PilotMessage(
                        id,
                        Read(StringTable.LoadString2288()),
                        Read(StringTable.LoadString2289()),
                        !string.IsNullOrEmpty(pilot) && pilot != StringTable.LoadString2284()));
                }
            }
            catch (JsonException)
            {
            }
            return messages;
        }

        public static string BuildStatusMessage(string body, int statusCode, string apiKey)
        {
            // Authorization failures return a fixed message whatever the body holds.
            if (statusCode == 401 || statusCode == 403)
                return StringTable.LoadString2290();

            StringBuilder builder = new StringBuilder();
            bool pendingSpace = false;
            foreach (char c in body)
            {
                // Runs of control characters, DEL and spaces become one space between visible
                // characters, and leading and trailing runs vanish: "  a\r\n b " becomes "a b".
                if (c < ' ' || c == 127 || c == ' ')
                {
                    pendingSpace = builder.Length > 0;
                }
                else
                {
                    if (pendingSpace)
                        builder.Append(' ');
                    pendingSpace = false;
                    builder.Append(c);
                }
            }

            string summary = builder.ToString();
            // A 61-character summary keeps its first 57 characters plus the suffix; one of exactly
            // 60 is kept whole.
            if (summary.Length > 60)
                summary = summary.Substring(0, 57) + StringTable.LoadString2291();

            // The key is searched in the raw body, not the summary, so a success reply that
            // contains the key falls back to the generic success text.
            bool echoesKey = apiKey.Length > 0 && body.Contains(apiKey, StringComparison.Ordinal);
            if (statusCode >= 200 && statusCode < 300)
            {
                if (summary.Length != 0 && !echoesKey)
                    return StringTable.LoadString2292() + summary;
                return StringTable.LoadString2293();
            }
            // Server errors get one message; every other code outside 200–299, including other 4xx
            // codes, gets the last one.
            if (statusCode >= 500)
                return StringTable.LoadString2294();
            return StringTable.LoadString2295();
        }

        /// <summary>
        /// Several spellings map to the same replacement, and lookup needs the whole matched text
        /// to equal a key.
        /// </summary>
        private static readonly Dictionary<string, string> WordReplacements =
            new Dictionary<string, string>()
            {
                [StringTable.LoadString200()] = StringTable.LoadString50(),
                [StringTable.LoadString2296()] = StringTable.LoadString50(),
                [StringTable.LoadString201()] = StringTable.LoadString1049(),
                [StringTable.LoadString202()] = StringTable.LoadString1051(),
                [StringTable.LoadString203()] = StringTable.LoadString1053(),
                [StringTable.LoadString2297()] = StringTable.LoadString1053(),
                [StringTable.LoadString204()] = StringTable.LoadString1055(),
                [StringTable.LoadString2298()] = StringTable.LoadString1055(),
                [StringTable.LoadString205()] = StringTable.LoadString2299(),
                [StringTable.LoadString2300()] = StringTable.LoadString2299(),
                [StringTable.LoadString206()] = StringTable.LoadString2301(),
                [StringTable.LoadString207()] = StringTable.LoadString2302(),
                [StringTable.LoadString208()] = StringTable.LoadString2303(),
                [StringTable.LoadString209()] = StringTable.LoadString2304(),
                [StringTable.LoadString2305()] = StringTable.LoadString2304(),
            };

        /// <summary>
        /// Returns the trimmed string, or null when the property is missing or is not a JSON
        /// string.
        /// </summary>
        internal static string GetStringProperty(JsonElement element, string name)
        {
            if (!element.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.String)
                return null;
            return value.GetString().Trim();
        }

        public sealed record PilotMessage(long Id, string Channel, string Said, bool PilotSpoke);

        /// <summary>
        /// m_delivered holds ids already returned, and m_pending maps ids held back to the poll
        /// time when each was first seen.
        /// </summary>
        public sealed class MessageTracker
        {
            public const double PendingTimeoutMinutesSeconds = 60.0;

            private readonly HashSet<long> m_delivered = new HashSet<long>();
            private readonly Dictionary<long, double> m_pending = new Dictionary<long, double>();

            public long SinceId { get; private set; }

            public bool Primed { get; private set; }

            /// <summary>
            /// Advances SinceId to the highest id given and sets Primed without returning or
            /// recording any message as delivered.
            /// </summary>
            public void MarkSeen(IEnumerable<PilotMessage> messages)
            {
                foreach (PilotMessage message in messages)
                    SinceId = Math.Max(SinceId, message.Id);
                Primed = true;
            }

            public List<string> CollectNewMessages(IEnumerable<PilotMessage> messages, double nowSeconds)
            {
                List<string> result = new List<string>();
                long highest = SinceId;
                // Messages are walked in id order and each addressed one is returned once; some
                // unaddressed ones are held as pending, and their first-seen time is never
                // overwritten.
                foreach (PilotMessage message in messages.OrderBy(m => m.Id))
                {
                    highest = Math.Max(highest, message.Id);
                    if (!m_delivered.Contains(message.Id))
                    {
                        if (IsCallsignAddressed(message.Channel, message.Said))
                        {
                            result.Add(message.Said);
                            m_delivered.Add(message.Id);
                            m_pending.Remove(message.Id);
                        }
                        else if ((string.IsNullOrEmpty(message.Channel) || IsCallsignAddressed(message.Channel, StringTable.GetString3762()))
                            && message.PilotSpoke
                            && !m_pending.ContainsKey(message.Id))
                        {
                            m_pending[message.Id] = nowSeconds;
                        }
                    }
                }

                // Entries pending 60 seconds or longer are dropped; the ToList snapshot is needed
                // because removing from the dictionary while enumerating it would throw.
                foreach (long id in m_pending
                    .Where(entry => nowSeconds - entry.Value >= PendingTimeoutMinutesSeconds)
                    .Select(entry => entry.Key)
                    .ToList())
                {
                    m_pending.Remove(id);
                }

                // SinceId is pulled to one below the smallest pending id so those messages come
                // back on the next fetch: with SinceId 10, addressed 11 and 13 and pending 12,
                // SinceId becomes 11.
                SinceId = highest;
                foreach (long id in m_pending.Keys)
                    SinceId = Math.Min(SinceId, id - 1);

                // Delivered ids above SinceId stay recorded, so 13 in the example above is not
                // returned again when it is fetched again.
                m_delivered.RemoveWhere(id => id <= SinceId);
                return result;
            }
        }
    }
}

/// <summary>What FlightApi reads from the SayIntentions flight file.</summary>
public sealed record SituationContext(string? ApiKey, string? Callsign, string? Runway, string? PlanValidity)
{
    /// <summary>
    /// Set by ParseFlightInfo only when the value lies in its accepted range; otherwise null.
    /// </summary>
    public double? TransitionAltitudeFt { get; init; }

    /// <summary>Which transition a value applies to: the altitude until the climb is over, the level after.</summary>
    public static string TransitionKind(FlightPhase phase) =>
        phase is FlightPhase.AtGate or FlightPhase.TaxiOut or FlightPhase.TakeoffRoll or FlightPhase.Climb ? StringTable.GetText224() : StringTable.GetText220();

    /// <summary>
    /// False for both a null and an empty key.
    /// </summary>
    public bool HasKey => !string.IsNullOrEmpty(ApiKey);
}
