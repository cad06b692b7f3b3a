/*
 * Holds seven optional numeric settings, each seeded from its matching constructor parameter and
 * settable afterwards, with Clone giving a separate copy.
 */
namespace Aircraft.CabinSound;

/// <summary>
/// Every value is optional and defaults to null when not given.
/// </summary>
public sealed class PerformanceSettings(
    double? DecisionSpeed = null,
    double? RotateSpeed = null,
    double? TakeoffSafetySpeed = null,
    double? FlapsTakeoffSpeed = null,
    double? TakeoffEpr = null,
    double? Vref = null,
    double? ArrVfto = null)
{
    public double? V1 { get; set; } = DecisionSpeed;
    public double? Vr { get; set; } = RotateSpeed;
    public double? V2 { get; set; } = TakeoffSafetySpeed;
    public double? Vfto { get; set; } = FlapsTakeoffSpeed;
    public double? TakeoffEpr { get; set; } = TakeoffEpr;
    public double? Vref { get; set; } = Vref;
    public double? ArrVfto { get; set; } = ArrVfto;

    /// <summary>
    /// MemberwiseClone copies every backing field, and each is a nullable double value, so setting
    /// a property on the clone leaves the original unchanged.
    /// </summary>
    public PerformanceSettings Clone() => (PerformanceSettings)MemberwiseClone();
}
