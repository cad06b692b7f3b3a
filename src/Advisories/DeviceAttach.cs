using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using App.Text;

namespace Advisories;

public static class DeviceAttach
{
    public const string CodeKey = "gc_code";
    public const string DeviceLabel = "Global Crew tablets";

    /// <summary>
    /// A code of up to six digits.  It has to come from a cryptographic random
    /// source, and the comparison below has to be constant-time.
    /// </summary>
    public static string GenerateCode() =>
        System.Security.Cryptography.RandomNumberGenerator.GetInt32(0, 1_000_000).ToString(StringTable.abv());

    public static bool SecureEquals(string expected, string presented)
    {
        // "No code" must never match a presented one.
        if (string.IsNullOrEmpty(expected) || string.IsNullOrEmpty(presented))
        {
            return false;
        }

        // Only the expected code is trimmed; surrounding spaces on the presented one make it fail.
        byte[] expectedBytes = Encoding.UTF8.GetBytes(expected.Trim());
        byte[] presentedBytes = Encoding.UTF8.GetBytes(presented);
        // FixedTimeEquals needs equal lengths, so the length check comes first; it is the only
        // part that can return early.
        return expectedBytes.Length == presentedBytes.Length &&
               System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(expectedBytes, presentedBytes);
    }

    /// <summary>Pulls the code off a semicolon-separated cookie pair, or <c>null</c> when it is not there.</summary>
    public static string ExtractCode(string header)
    {
        if (string.IsNullOrEmpty(header))
        {
            return null;
        }
        foreach (string part in header.Split(';'))
        {
            string pair = part.Trim();
            if (pair.StartsWith(StringTable.abW(), StringComparison.Ordinal))
            {
                string value = pair;
                // The value starts one character past the length of the key string, which assumes
                // that key plus a separator forms the prefix matched above.
                int start = StringTable.abw().Length + 1;
                return value[start..];
            }
        }
        return null;
    }

    public static string WrapCode(string code) =>
        StringTable.abW() + code + StringTable.abX();

    /// <summary>Whether a write should carry the code at all: a client that did not
    /// say where it is from is accepted, and one that did must be the one we attached to.</summary>
    public static bool IsAllowedOrigin(string origin, string host) =>
        string.IsNullOrEmpty(origin) ||
        origin.Equals(StringTable.abx() + host, StringComparison.OrdinalIgnoreCase);

    /// <summary>The local hub's gate: a client that sends no origin (the simulator-side bridge),
    /// or a page served by this machine on the hub's own port.</summary>
    public static bool IsAllowedOrigin(string? origin, int port) =>
        string.IsNullOrEmpty(origin) ||
        origin.Equals(StringTable.LocalOrigin() + port, StringComparison.OrdinalIgnoreCase) ||
        origin.Equals(StringTable.LoopbackOrigin() + port, StringComparison.OrdinalIgnoreCase);

    /// <summary>The tablet's login page: a form that sends the pairing code as the token query
    /// value, saying when a code was wrong or the address is locked out for now.</summary>
    public static string LoginPage(bool codeGiven, bool locked) =>
        StringTable.LoginPageHead() +
        (locked ? StringTable.LoginLockedNote() : codeGiven ? StringTable.LoginWrongCodeNote() : StringTable.LoginPrompt()) +
        StringTable.LoginFormStart() + StringTable.TokenQueryKey() + StringTable.LoginFormEnd();

    public static string FormatMessage(string host, IEnumerable<int> ports) =>
        string.Concat(ports.Select(port => StringTable.GetString3792() + port + StringTable.GetString3793())) +
        StringTable.abY() +
        StringTable.aby() +
        StringTable.abZ() +
        StringTable.abz() +
        host +
        StringTable.aCA();

    /// <summary>
    /// Yields the five numbers after start, e.g. start 8080 gives 8081 to 8085.
    /// </summary>
    public static IEnumerable<int> NextSequence(int start) => Enumerable.Range(start + 1, 5);

    /// <summary>Parses one HTTP request head, or returns <c>null</c> when it is not one.</summary>
    public static HttpRequestInfo ParseRequest(string head)
    {
        // Line endings are normalised before splitting so each header sits on its own line.
        string[] lines = head.Replace(StringTable.LoadString282(), StringTable.LoadString218()).Split('\n');
        string[] requestLine = lines[0].Split(' ');
        // A request line needs at least method, target and version, and the version must carry the
        // expected prefix.
        if (requestLine.Length < 3 || !requestLine[2].StartsWith(StringTable.aCa(), StringComparison.Ordinal))
        {
            return null;
        }

        string target = requestLine[1];
        // Only origin-form targets starting with a slash are accepted.
        if (!target.StartsWith('/'))
        {
            return null;
        }
        int q = target.IndexOf('?');
        string rawPath = q < 0 ? target : target[..q];
        string query = q < 0 ? StringTable.LoadString124() : target[(q + 1)..];
        Dictionary<string, string> parameters = new(StringComparer.Ordinal);
        foreach (string pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = pair.IndexOf('=');
            // Plus is turned into a space before unescaping, so a literal plus must arrive
            // encoded.
            string key = Uri.UnescapeDataString((eq < 0 ? pair : pair[..eq]).Replace('+', ' '));
            string value = eq < 0 ? StringTable.LoadString124() : Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
            // TryAdd keeps the first occurrence of a repeated query key.
            _ = parameters.TryAdd(key, value);
        }
        Dictionary<string, string> headers = new(StringComparer.OrdinalIgnoreCase);
        foreach (string line in lines.Skip(1))
        {
            int colon = line.IndexOf(':');
            // A colon at position zero or no colon means the line is not treated as a header.
            if (colon > 0)
            {
                // Later duplicates of a header overwrite earlier ones; names match
                // case-insensitively.
                headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
            }
        }
        string path;
        try
        {
            // The path is unescaped only after the query is split off, so an encoded question mark
            // stays in the path.
            path = Uri.UnescapeDataString(rawPath);
        }
        catch (UriFormatException)
        {
            return null;
        }
        return new HttpRequestInfo(requestLine[0], path, parameters, headers);
    }

    public sealed record HttpRequestInfo(
        string Method,
        string Path,
        IReadOnlyDictionary<string, string> Query,
        IReadOnlyDictionary<string, string> Headers)
    {
        public string GetHeader(string name) => Headers.TryGetValue(name, out string value) ? value : null;

        public bool IsWebSocket =>
            (GetHeader(StringTable.GetString3784()) ?? StringTable.LoadString124()).Equals(StringTable.GetString3785(), StringComparison.OrdinalIgnoreCase);
    }

    public static string HashValue(string key) =>
        Convert.ToBase64String(System.Security.Cryptography.SHA1.HashData(Encoding.ASCII.GetBytes(key.Trim() + StringTable.aCB())));

    public static string BuildStatusLabel(bool ready, bool failed)
    {
        string state = failed ? StringTable.aCc() : ready ? StringTable.aCC() : StringTable.LoadString124();
        return StringTable.aCb() +
               state +
               StringTable.aCD() +
               (failed ? StringTable.LoadString124() : StringTable.aCd()) +
               StringTable.aCE();
    }

    /// <summary>Per-source attempt count within a one-minute window.</summary>
    public sealed class AttemptLimiter
    {
        public const int MaxAttempts = 10;

        public bool IsLimited(string source, DateTime now)
        {
            lock (attempts)
            {
                // Limited only inside the first minute of a window and once ten attempts are
                // recorded in it.
                return attempts.TryGetValue(source, out var entry) &&
                       now - entry.Item2 < TimeSpan.FromMinutes(1) &&
                       entry.Item1 >= 10;
            }
        }

        public void RecordAttempt(string source, DateTime now)
        {
            lock (attempts)
            {
                (int count, DateTime since) = attempts.TryGetValue(source, out (int, DateTime) entry) &&
                       now - entry.Item2 < TimeSpan.FromMinutes(1)
                    ? (entry.Item1 + 1, entry.Item2)
                    : (1, now);
                attempts[source] = (count, since);
            }
        }

        /// <summary>
        /// Entries are never removed, so one stays per source ever seen; the dictionary also serves
        /// as the lock.
        /// </summary>
        readonly Dictionary<string, (int, DateTime)> attempts = [];
    }
}
