using Aircraft.CabinSound;

namespace App;

/// <summary>
/// The test build's probes of the cabin's simulator values: one per value the cabin reads, started
/// from the tray's tools menu and run by the crew's cabin check.
/// </summary>
public sealed class ProbeRunner(Action<string> start, Func<bool> running)
{
    /// <summary>The values probed, each under its own name.</summary>
    public static IEnumerable<string> GenerateLabels() => CabinSimulator.LookupKeys();

    public static IEnumerable<(string Name, string Label)> LabelPairs => GenerateLabels().Select(key => (key, key));

    public bool Running => running();

    public void Start(string name)
    {
        if (!Running)
            start(name);
    }
}
