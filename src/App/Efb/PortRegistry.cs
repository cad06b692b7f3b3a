using System.Linq;

namespace App.Efb;
/// <summary>
/// Ports to try, in order.
/// </summary>
public static class PortRegistry {
    public const int DefaultPort = 18787;
    public const int ReservedPort = 8787;

    /// <summary>
    /// The given port first, followed by the default ports
    /// (unless it is out of range, reserved or already one of them).
    /// </summary>
    public static int[] AddPort(int udp) {
        // Zero, negatives and values from 65536 up are outside the port range, and a port already
        // in the list is not added twice.
        if (udp <= 0 || udp >= 65536 || udp == ReservedPort || ports.Contains(udp)) {
            // A fresh copy is returned each time, so callers cannot change the shared list.
            return [.. ports];
        }
        return [udp, .. ports];
    }

    public static readonly int[] ports = [DefaultPort, 28787, 38787, 48787];
}
