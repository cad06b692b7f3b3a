/*
 * Caches the string from a lookup delegate. It calls the lookup again only after RefreshInterval
 * while a value is held, or after RetryInterval while the value is null. When the lookup gives
 * null, it falls back to the last non-null result if the usable check accepts it. Reads and resets
 * share one lock.
 */
using System;

namespace Advisories;

public sealed class RefreshingCache
{
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(2);
    private readonly Func<string> lookup;
    private readonly Func<string, bool> usable;
    private string current = null;
    private string remembered = null;
    private bool fromMemory;
    private readonly object gate = new object();
    private DateTime lastLookup = DateTime.MinValue;

    public RefreshingCache(Func<string> find, Func<string, bool> isUsable)
    {
        lookup = find;
        usable = isUsable;
    }

    public string Remembered
    {
        get { return remembered; }
        set { remembered = value; }
    }

    public bool FromMemory
    {
        get { return fromMemory; }
        private set { fromMemory = value; }
    }

    public string GetValue(DateTime now)
    {
        lock (gate)
        {
            // A clock that has moved backwards also forces a lookup, so the cache cannot stall
            // until the old time comes round again.
            if (now - lastLookup >= (current != null ? RefreshInterval : RetryInterval) || now < lastLookup)
            {
                lastLookup = now;
                current = lookup.Invoke();
                if (current != null)
                {
                    Remembered = current;
                }
            }
            // FromMemory is true only when the returned value is the remembered fallback, not a
            // fresh lookup result.
            FromMemory = current == null && Remembered is { Length: > 0 } held && usable.Invoke(held);
            return current ?? (Remembered is { Length: > 0 } fallback && usable.Invoke(fallback) ? fallback : null);
        }
    }

    public void Invalidate()
    {
        lock (gate)
        {
            // Resetting to MinValue makes the next GetValue call look up at once.
            lastLookup = DateTime.MinValue;
            current = null;
        }
    }
}
