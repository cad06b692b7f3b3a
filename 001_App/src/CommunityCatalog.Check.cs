using System.Net.Http;
using System.Text.Json;
using App.Text;

namespace App;

public static partial class CommunityCatalog
{
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>
    /// The community service's check of a code: the service answers with the code's status as JSON,
    /// read into the record's three fields.
    /// </summary>
    public static async Task<CommunityStatus> CheckAsync(string code, Action<string> log)
    {
        log(StringTable.CommunityCheckUrl() + code);
        string body = await http.GetStringAsync(StringTable.CommunityCheckUrl() + Uri.EscapeDataString(code));
        return JsonSerializer.Deserialize<CommunityStatus>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
    }
}
