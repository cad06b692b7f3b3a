namespace Aircraft.CabinSound;

/// <summary>The lists the host drains, under the names the crew controller reads them by.</summary>
public sealed partial class CabinSimulator
{
    /// <summary>Simulator codes that set the cabin's values.</summary>
    public List<string> Commands => valueLog;

    /// <summary>Lines for the log.</summary>
    public List<string> Lines => eventLog;

    /// <summary>Cues the cabin crew announce: the seat belt announcements.</summary>
    public List<string> Announcements => beltCueLog;
}
