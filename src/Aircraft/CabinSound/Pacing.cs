using System;

namespace Aircraft.CabinSound;

/// <summary>The checklist pace in tutorial mode: slower than the slowest speed setting (3 s).</summary>
public static class Pacing
{
    public static readonly TimeSpan TutorialPace = TimeSpan.FromSeconds(4);
}
