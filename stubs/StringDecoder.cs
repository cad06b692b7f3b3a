// Stand-in for the decoder of the developer key hidden in the program. It decodes nothing:
// there is no embedded key here, so the routing client runs without one.
namespace App.Text;

public static class StringDecoder
{
    public static string? DecodeString() => null;
}
