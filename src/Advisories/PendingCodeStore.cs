/*
 * Keeps payloads waiting under a key and hands them back for resending from TakeReady once each
 * has waited MinInterval. An entry leaves when Remove clears the key, when it reaches the attempt
 * cap, or when it ages past ExpiryWindow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Text;

namespace Advisories;

public sealed class PendingCodeStore
{
    public const int MaxAttempts = 4;

    private readonly Dictionary<string, (string Payload, string Label, DateTime At, int Attempts)> pending = new();

    public int Waiting => pending.Count;

    public void Clear() => pending.Clear();

    /// <summary>
    /// Adding counts as the first attempt, so a payload is returned at most three more times before
    /// it is dropped.
    /// </summary>
    public void Add(string key, string payload, string label, DateTime at) =>
        pending[key] = (payload, label, at, 1);

    public void Remove(string key)
    {
        removedAny = true;
        pending.Remove(key);
    }

    public List<string> TakeReady(DateTime now, bool paused, Action<string> log = null)
    {
        List<string> ready = [];
        foreach (var (key, entry) in pending.ToList())
        {
            if (now - entry.At < MinInterval)
            {
                continue;
            }
            // Until Remove has been called once, or while paused, due entries are not returned;
            // they stay until they are older than ExpiryWindow.
            if (!removedAny | paused)
            {
                if (now - entry.At > ExpiryWindow)
                {
                    pending.Remove(key);
                }
            }
            else if (entry.Attempts >= 4)
            {
                pending.Remove(key);
                log?.Invoke(StringTable.abU() + entry.Label + StringTable.abu() + entry.Attempts + StringTable.abV());
            }
            else
            {
                ready.Add(entry.Payload);
                // Restamping At with now restarts the two-second wait. With resending allowed, an
                // entry added at 0 s is returned at 2, 4 and 6 s and is dropped and logged at 8 s.
                pending[key] = (entry.Payload, entry.Label, now, entry.Attempts + 1);
            }
        }
        return ready;
    }

    bool removedAny = false;

    public static readonly TimeSpan MinInterval = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan ExpiryWindow = TimeSpan.FromSeconds(10);
}
