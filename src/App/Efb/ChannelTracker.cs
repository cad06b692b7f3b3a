/*
 * Keeps a map from integer index to an upper-cased name and an integer value. ApplyUpdate fills
 * the map from JSON objects, MoveChannel copies entries between indices, and Active reads index 0
 * back. Malformed JSON, and fields that are missing or of the wrong type, leave the map unchanged.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using App.Text;

namespace App.Efb;
/// <summary>
/// Named channels by index, kept from JSON updates.
/// </summary>
public sealed class ChannelTracker {
    /// <summary>
    /// Each entry is replaced whole on every write, and a value of -1 marks an update that carried
    /// no readable integer value.
    /// </summary>
    private readonly Dictionary<int, (string name, int value)> channels = [];

    /// <summary>
    /// The channel at index 0, if it has a name and a value of zero or more.
    /// </summary>
    public (string name, int value)? Active
    {
        get
        {
            // Active is null when index 0 is missing, its value is negative (for example the -1
            // default from ApplyUpdate), or its name is empty; a name of only spaces trims to
            // empty.
            if (!channels.TryGetValue(0, out var entry) || entry.value < 0 || entry.name.Length <= 0) {
                return null;
            }
            return entry;
        }
    }
    /// <summary>
    /// Reads one channel update.
    /// </summary>
    public void ApplyUpdate(string json) {
        try {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(StringTable.uT(), out var indexElement) || !indexElement.TryGetInt32(out int index)) {
                return;
            }
            if (!root.TryGetProperty(StringTable.ut(), out var body) || body.ValueKind != JsonValueKind.Object) {
                return;
            }
            int value;
            // A value that is missing or not an Int32, such as 2.5 or a string, becomes -1, which
            // Active then rejects.
            value = body.TryGetProperty(StringTable.uU(), out var valueElement) && valueElement.TryGetInt32(out int parsed)
            ? parsed : -1;

            // This fallback name is kept when neither source below supplies one, and it is still
            // upper-cased.
            string name = StringTable.LoadString124();
            // The nested object's string takes precedence; the path string is only consulted when
            // that lookup fails.
            if (body.TryGetProperty(StringTable.uu(), out var nameObject)
            && nameObject.ValueKind == JsonValueKind.Object && nameObject.TryGetProperty(StringTable.uV(), out var nameElement)
            && nameElement.ValueKind == JsonValueKind.String) {
                name = nameElement.GetString()!.Trim();
            } else if (body.TryGetProperty(StringTable.uv(), out var pathElement) && pathElement.ValueKind == JsonValueKind.String) {
                string path = pathElement.GetString()!;
                // A path shorter than 8 characters keeps the fallback name; otherwise its first
                // seven characters are dropped, so a 10-character path leaves its last 3, trimmed.
                if (path != null && path.Length >= 8) {
                    name = path[7..].Trim();
                }
            }

            // Overwrites any existing entry at this index unconditionally.
            channels[index] = (name.ToUpperInvariant(), value);
        }
        catch (JsonException) { } // malformed
    }
    /// <summary>
    /// Copies a known channel to another index.
    /// </summary>
    public void MoveChannel(string json) {
        try {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(StringTable.uT(), out var fromElement) || !fromElement.TryGetInt32(out int from)) {
                return;
            }
            if (!root.TryGetProperty(StringTable.uW(), out var toElement) || !toElement.TryGetInt32(out int to)) {
                return;
            }
            // An unknown source index does nothing; a known one is copied, not removed, so the
            // entry then exists at both indices.
            if (channels.TryGetValue(from, out var entry)) {
                channels[to] = entry;
            }
        }
        catch (JsonException) { } // malformed
    }
}
