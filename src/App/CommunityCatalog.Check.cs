using System.Net.Http;
using System.Text.Json;
using App.Text;

namespace App;

public static partial class CommunityCatalog
{
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>
    /// The community service's check of a code: the service answers with the code's status as JSON,
    /// whose three fields make the record.
    /// </summary>
    public static async Task<CommunityStatus> CheckAsync(string code, Action<string> log)
    {
        log(StringTable.CommunityCheckLine() + code);
        using JsonDocument answer = JsonDocument.Parse(await http.GetStringAsync(StringTable.CommunityCheckUrl() + Uri.EscapeDataString(code)));
        string Field(string name) => answer.RootElement.TryGetProperty(name, out JsonElement value) ? value.ToString() : StringTable.GetText33();
        return new CommunityStatus(Field(StringTable.CommunityCodeField()), Field(StringTable.CommunitySavedAtField()), Field(StringTable.CommunityMessageField()));
    }
}
