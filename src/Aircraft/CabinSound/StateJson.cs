/*
 * Parses and builds the JSON messages of the checklist state protocol using System.Text.Json, with
 * no stored state. CruiseCheck reads the test item's current value through ReadStateValue and
 * sends the command, status-request and abort builders. ExtractStatesJson condenses a full state
 * message into the items that carry a config id or inhibit values. Both readers locate items
 * through the same StringTable keys: an array property on the root object, and each element's name
 * and inhibit-object properties. Malformed JSON is turned into a fallback value rather than
 * thrown.
 */
using System.Text.Json;
using App.Text;

namespace Aircraft.CabinSound;

/// <summary>
/// Checklist state protocol constants and JSON builders. Pure.
/// </summary>
public static class StateJson
{
    public const string StateUpdateType = "ecl_state_update";
    public const string CommandType = "ecl_command";
    public const int TargetStep = 2;
    public const string CruiseCheckName = "normal-cruise-check";
    /// <summary>
    /// Re-read from StringTable on every access, since it is a getter and not a stored field.
    /// </summary>
    public static string TestItem => StringTable.PO();

    /// <summary>
    /// Extract the items that carry a config id or inhibit values as
    /// <c>[{"item": string, "configId": int, "inhibits": {...}}, …]</c>.
    /// Returns a fixed fallback for any parse problem.
    /// </summary>
    public static string ExtractStatesJson(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var items = new List<object>();
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty(StringTable.Po(), out var array) &&
                array.ValueKind == JsonValueKind.Array)
            {
                foreach (var element in array.EnumerateArray())
                {
                    if (element.ValueKind != JsonValueKind.Object ||
                        !element.TryGetProperty(StringTable.PP(), out var name)) continue;
                    // A missing or non-integer config id becomes 0. That is the same value used to
                    // decide whether the item is kept.
                    var configId = element.TryGetProperty(StringTable.Pp(), out var configElement) &&
                             configElement.TryGetInt32(out var parsedConfig) ? parsedConfig : 0;
                    // Ordinal sorting makes the inhibit keys serialize in a stable order, whatever
                    // order the input used.
                    var inhibits = new SortedDictionary<string, int>(StringComparer.Ordinal);
                    if (element.TryGetProperty(StringTable.PQ(), out var inhibitElement) &&
                        inhibitElement.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var property in inhibitElement.EnumerateObject())
                        {
                            // Inhibit values that are not 32-bit integers are skipped silently.
                            if (property.Value.TryGetInt32(out var value))
                            {
                                inhibits[property.Name] = value;
                            }
                        }
                    }
                    // Items with config 0 and no integer inhibits are dropped. An input with no
                    // qualifying items still yields an empty ecl_items array.
                    if (configId != 0 || inhibits.Count > 0)
                    {
                        items.Add(new { item = name.GetString(), configId = configId,
                            inhibits = inhibits });
                    }
                }
            }
            return JsonSerializer.Serialize(new { ecl_items = items });
        }
        catch (JsonException)
        {
            // Only JsonException is caught here, and it covers input that is not valid JSON.
            return StringTable.Pq();
        }
    }

    /// <summary>
    /// Look up one value of a checklist item in a state message.
    /// Returns <c>0</c> when the item or value is not present, or <c>null</c>
    /// when the message cannot be parsed or holds no item list.
    /// </summary>
    public static int? ReadStateValue(string json, string itemName, string key)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty(StringTable.Po(), out var array) ||
                array.ValueKind != JsonValueKind.Array)
            {
                // A null here lets callers such as CruiseCheck tell an unreadable message apart
                // from a missing item.
                return null;
            }
            foreach (var element in array.EnumerateArray())
            {
                // The first element whose name matches wins. Later duplicates are ignored.
                if (element.ValueKind == JsonValueKind.Object &&
                    element.TryGetProperty(StringTable.PP(), out var name) &&
                    name.GetString() == itemName)
                {
                    // 0 is returned both for a stored 0 and for a missing inhibit object, key or
                    // integer, so callers cannot tell those cases apart.
                    return element.TryGetProperty(StringTable.PQ(), out var values) &&
                           values.ValueKind == JsonValueKind.Object &&
                           values.TryGetProperty(key, out var valueElement) &&
                           valueElement.TryGetInt32(out var value) ? value : 0;
                }
            }
            return 0;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static string SerializeCommand(string item, string normalAction, int configId)
    {
        return JsonSerializer.Serialize(
            new { messageType = StringTable.PR(), item = item,
                normalAction = normalAction, configId = configId });
    }

    /// <summary>
    /// Matches SerializeCommand except for the message type and an always-true hasEfrClosedCover
    /// field.
    /// </summary>
    public static string SerializeActiveCommand(string item, string normalAction, int configId)
    {
        return JsonSerializer.Serialize(
            new { messageType = StringTable.Pr(), item = item,
                normalAction = normalAction, configId = configId, hasEfrClosedCover = true });
    }

    public static string SerializeQuery()
    {
        return JsonSerializer.Serialize(new
        {
            messageType = StringTable.PS()
        });
    }

    /// <summary>
    /// CruiseCheck sends this together with a repeat of the command when its first stage times out.
    /// It pairs the request with SerializeAbortRequest when the check finishes.
    /// </summary>
    public static string SerializeStatusRequest(string item)
    {
        return JsonSerializer.Serialize(
            new { messageType = StringTable.Ps(), item = item });
    }

    public static string SerializeAbortRequest(string item)
    {
        return JsonSerializer.Serialize(
            new { messageType = StringTable.PT(), item = item });
    }
}
