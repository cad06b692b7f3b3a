using Aircraft.CabinSound;

namespace App;

/// <summary>
/// The aircraft's electronic checklist as its last state message showed it: an item the crew would
/// act on is left alone while the checklist shows it already at its target step.
/// </summary>
public sealed class EclTracker
{
    private string? latest;

    public void Observe(string json) => latest = json;

    public bool Allows(string key) => latest == null || StateJson.ReadStateValue(latest, key, StateJson.TestItem) is not StateJson.TargetStep;
}

/// <summary>Values from the hub as the crew compares them.</summary>
public static class ValueText
{
    public static string Normalize(string value) => value.Trim();
}
