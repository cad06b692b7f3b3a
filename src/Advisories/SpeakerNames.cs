using ZalmeVex.Core;

namespace Advisories;

/// <summary>The name shown for who said a line.</summary>
public static class SpeakerNames
{
    public static string Name(Speaker speaker) => speaker.ToString();
}
