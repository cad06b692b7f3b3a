namespace Aircraft.CabinSound;

/// <summary>
/// Every value is optional and defaults to null when not given.
/// </summary>
public sealed record PerformanceSettings(
    double? DecisionSpeed = null,
    double? RotateSpeed = null,
    double? TakeoffSafetySpeed = null,
    double? FlapsTakeoffSpeed = null,
    double? TakeoffEpr = null,
    double? Vref = null,
    double? ArrVfto = null);
