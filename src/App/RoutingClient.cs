using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Advisories;
using Aircraft.CabinSound;
using App.Efb;
using App.Text;

namespace App;

/// <summary>
/// Client for the route, place and lookup services. Requests to the CDN carry the developer key
/// when one is configured.
/// </summary>
public sealed class RoutingClient : IDisposable
{
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(8) };
    private readonly Action<string> log;
    private readonly string? devKey;          // sent as a header on CDN requests
    public const string KeyFileName = "si_developer_key.local.txt";
    private Dictionary<string, (string? Route, string? Sid)>? indexCache;
    private DateTime indexCachedAt = DateTime.MinValue;
    private DateTime lastFailureLoggedAt = DateTime.MinValue;

    public RoutingClient(Action<string> log)
    {
        this.log = log;
        http.DefaultRequestHeaders.UserAgent.ParseAdd(StringTable.GetText828());
        var (key, src) = ResolveDevKey();
        devKey = key;
        this.log($"{StringTable.GetText829()}{src}");
    }

    /// <summary>
    /// Dev-key discovery: environment variable → key file beside the exe (then any parent dir, for
    /// `dotnet run` layouts) → embedded key. Returns the key (or null) and a descriptor so the
    /// startup log can confirm which one won.
    /// </summary>
    private static (string? Key, string Source) ResolveDevKey()
    {
        try
        {
            var env = Environment.GetEnvironmentVariable(StringTable.GetText830())?.Trim();
            if (!string.IsNullOrEmpty(env)) return (env, StringTable.GetText831());
            // Walks from the exe folder up to the filesystem root; the first non-empty key file
            // wins, and an empty or whitespace-only file is skipped rather than ending the search.
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                var file = Path.Combine(dir.FullName, StringTable.GetText832());
                if (File.Exists(file))
                {
                    var value = File.ReadAllText(file).Trim();
                    if (value.Length > 0) return (value, StringTable.GetText831());
                }
            }
        }
        catch { /* malformed path / permission issue — fall through */ }
        var embedded = StringDecoder.DecodeString();
        return embedded is null ? (null, StringTable.GetText833()) : (embedded, StringTable.GetText834());
    }

    // Single place that attaches the dev-key header to CDN requests.
    private Task<HttpResponseMessage> Send(string url)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        // The prefix test is case-insensitive, so only URLs under the configured prefix get the
        // key header; requests to any other host never carry it.
        if (devKey != null && url.StartsWith(StringTable.GetText835(), StringComparison.OrdinalIgnoreCase))
            request.Headers.TryAddWithoutValidation(StringTable.GetText836(), devKey);
        return http.SendAsync(request);
    }

    // Batched lookup: the codes are deduped and uppercased, then two bulk GETs are merged per code.
    public async Task<List<(string Code, string Theater, string ResponseBody)>> FetchBatch(IEnumerable<string> codes)
    {
        var unique = codes.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim().ToUpperInvariant()).Distinct().ToList();
        if (unique.Count == 0) return new List<(string, string, string)>();
        // Codes shorter than three characters stay in the result but are never sent; they come
        // back with the default text in both fields.
        var queried = unique.Where(c => c.Length >= 3).ToList();
        if (queried.Count == 0) return unique.Select(c => (c, StringTable.GetText33(), StringTable.GetText33())).ToList();
        Dictionary<string, string> primary;
        var secondary = new Dictionary<string, string>();
        try
        {
            var body = await http.GetStringAsync(StringTable.GetText1364() + string.Join(StringTable.GetText384(), queried));
            // Duplicate codes in the parsed response keep their first entry, so ToDictionary
            // cannot throw on a repeated key.
            primary = MetarReader.GroupByStation(body, queried).GroupBy(x => x.Item1).ToDictionary(g => g.Key, g => g.First().Item2);
        }
        catch (Exception ex) { log(StringTable.GetText1365() + ex.GetType().Name + StringTable.GetText54()); return new List<(string, string, string)>(); }
        try
        {
            var body = await http.GetStringAsync(StringTable.GetText1366() + string.Join(StringTable.GetText384(), queried));
            secondary = MetarReader.GroupByStation(body, queried).GroupBy(x => x.Item1).ToDictionary(g => g.Key, g => g.First().Item2);
        }
        catch (Exception ex) { log(StringTable.GetText1367() + ex.GetType().Name + StringTable.GetText54()); }
        // Results follow the order of the deduplicated input, so a code listed as "kjfk" and
        // "KJFK" appears once.
        return unique.Select(c => (c, primary.GetValueOrDefault(c, StringTable.GetText33()), secondary.GetValueOrDefault(c, StringTable.GetText33()))).ToList();
    }

    // Single route fetch; the timing block of the response is saved for the flight-plan view.
    public async Task<(FlightPlan?, string)> FetchRoute(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return (null, StringTable.GetText1356());
        try
        {
            var response = await http.GetAsync(FlightPlanParser.BuildSearchUrl(name));
            var body = await response.Content.ReadAsStringAsync();
            var plan = FlightPlanParser.ParseFlightPlan(body, out var error);
            // The timing block is saved whether or not the plan parses, and a body that is not
            // JSON is ignored here so the parse error below is still reported.
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty(StringTable.GetText1357(), out var times))
                    File.WriteAllText(AppHost.Folders.OfpTimes, times.GetRawText());
            }
            catch { }
            if (plan is null) { log(StringTable.GetText1358() + error); return (null, FeedParser.ClassifyStatus(error)); }
            return (plan, $"{StringTable.GetText1359()}{plan.Origin}{StringTable.GetText1360()}{plan.Destination}{StringTable.GetText49()}{plan.Steps.Count}{StringTable.GetText1361()}");
        }
        catch (Exception ex) { log(StringTable.GetText1358() + ex.GetType().Name); return (null, StringTable.GetText1362()); }
    }

    public async Task<(double, double, double?)?> Geocode(string query)
    {
        try
        {
            var body = await http.GetStringAsync(StringTable.GetText1349() + Uri.EscapeDataString(query.Trim().ToUpperInvariant()));
            return FeedParser.ParseCoordinates(body);
        }
        catch (Exception ex) { log($"{StringTable.GetText1350()}{query}{StringTable.GetText1351()}{ex.GetType().Name}{StringTable.GetText54()}"); return null; }
    }

    public async Task<List<string>> SearchNames(string prefix)
    {
        try
        {
            var body = await http.GetStringAsync(StringTable.GetText1349() + Uri.EscapeDataString(prefix.Trim().ToUpperInvariant()));
            return FeedParser.ParseAirportCodes(body);
        }
        catch { return new List<string>(); }
    }

    // Route index, cached for 60 s.
    public async Task<Dictionary<string, (string? Route, string? Sid)>?> LoadIndex()
    {
        try
        {
            // A null cache is refetched on every call, and a failed fetch returns null without
            // clearing the previous cache or its timestamp.
            if (indexCache != null && DateTime.UtcNow - indexCachedAt < TimeSpan.FromSeconds(60)) return indexCache;
            var body = await http.GetStringAsync(StringTable.GetText1363());
            indexCache = FeedParser.ParseAtisDirectory(body);
            indexCachedAt = DateTime.UtcNow;
            return indexCache;
        }
        catch { return null; }
    }

    public async Task<(string? Route, string? Sid)?> FetchPlace(string query, bool exact)
    {
        // Queries not starting with one of these three prefixes return null without any request;
        // the test is case-sensitive.
        if (!query.StartsWith('K') && !query.StartsWith(StringTable.GetText1353()) && !query.StartsWith(StringTable.GetText1354())) return null;
        try
        {
            var body = await http.GetStringAsync(StringTable.GetText1355() + Uri.EscapeDataString(query));
            return FeedParser.ParseAtisInfo(body, exact);
        }
        catch { return null; }
    }

    public async Task<string?> FetchRouteText(string origin, IEnumerable<string> waypoints)
    {
        try
        {
            var response = await Send(FlightApi.BuildListUrl(origin, waypoints));
            return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync() : null;
        }
        catch { return null; }
    }

    public async Task<bool> CheckReachable(string origin, string destination)
    {
        try
        {
            var response = await Send(FlightApi.BuildPairUrl(origin, destination));
            // Status 0 in the catch path marks a request that never got a response.
            if (!response.IsSuccessStatusCode) log(StringTable.GetText1352() + FlightApi.BuildStatusMessage(StringTable.GetText33(), (int)response.StatusCode, origin));
            return response.IsSuccessStatusCode;
        }
        catch { log(StringTable.GetText1352() + FlightApi.BuildStatusMessage(StringTable.GetText33(), 0, origin)); return false; }
    }

    public async Task<List<FlightApi.PilotMessage>?> FetchRoutes(string origin, long limit)
    {
        try
        {
            var response = await Send(FlightApi.BuildSinceUrl(origin, limit));
            // The body is read before the status check so the failure log can include the server's
            // message.
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                // Failures are logged at most once per 5 min.
                if (DateTime.UtcNow - lastFailureLoggedAt > TimeSpan.FromMinutes(5))
                {
                    lastFailureLoggedAt = DateTime.UtcNow;
                    log(StringTable.GetText1352() + FlightApi.BuildStatusMessage(body, (int)response.StatusCode, origin));
                }
                return null;
            }
            return FlightApi.ParseMessages(body);
        }
        catch { return null; }
    }

    public void Dispose() => http.Dispose();
}
