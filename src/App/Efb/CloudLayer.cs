namespace App.Efb;

/// <summary>A cloud layer.</summary>
/// <param name="Cover">Free-text cover of the layer.</param>
/// <param name="HeightFt">Base height in feet.</param>
/// <param name="Ceiling">Whether the layer is a ceiling.</param>
/// <param name="Type">Colour classification.</param>
public sealed record CloudLayer(string Cover, int HeightFt, bool Ceiling, string Type);
