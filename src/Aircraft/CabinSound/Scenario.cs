/*
 * Immutable scenario record; the two trailing flags default to false.
 */
namespace Aircraft.CabinSound;

public sealed record Scenario(
  string Name,
  int Tier,
  double Share,
  string Passenger,
  string Vitals,
  string Instruction,
  bool DescentOnly = false,
  bool AlwaysDivert = false);
