using System;
using System.Collections.Generic;
using App.Text;

namespace Aircraft.CabinSound;

/// <summary>
/// Runs an action and logs each distinct failure once, up to <see cref="MaxReportedErrors"/> of them.
/// </summary>
public sealed class SafeInvoker
{
    public const int MaxReportedErrors = 200;
    private readonly Action<string> _toLog;
    /// <summary>
    /// Keys combine query, exception type and message, so the same failure from a different query
    /// is logged separately.
    /// </summary>
    private readonly HashSet<string> _seen = [];

    public SafeInvoker(Action<string> toLog) => _toLog = toLog;

    /// <returns>True when the query completed without throwing</returns>
    public bool TryInvoke(string query, Action action)
    {
        try
        {
            action();
            return true;
        }
        catch (Exception e)
        {
            // After MaxReportedErrors distinct failures, new ones are no longer logged but still
            // return false.
            if (_seen.Count < MaxReportedErrors && _seen.Add($"{query}{StringTable.LoadString96()}{e.GetType().Name}{StringTable.LoadString96()}{e.Message}"))
                _toLog($"{StringTable.LoadString97()}{query}{StringTable.LoadString98()}{e.GetType().Name}{StringTable.LoadString98()}{e.Message}");
            return false;
        }
    }
}
