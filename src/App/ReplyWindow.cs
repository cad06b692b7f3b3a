namespace App;

/// <summary>The time after push-to-talk in which a spoken answer is taken: 30 seconds.</summary>
public sealed class ReplyWindow
{
    public static readonly TimeSpan Length = TimeSpan.FromSeconds(30);
    private DateTime? openedAt;

    public void Begin() => openedAt = DateTime.UtcNow;

    public void Close() => openedAt = null;

    /// <summary>A recognized answer within the window is taken; <paramref name="close"/> ends the window with it.</summary>
    public bool TryAccept(bool recognized, DateTime now, bool close)
    {
        bool accepted = recognized && openedAt is { } opened && now - opened <= Length;
        if (accepted && close)
            Close();
        return accepted;
    }

    /// <summary>The window was opened and its time has run out.</summary>
    public bool Expired(DateTime now) => openedAt is { } opened && now - opened > Length;
}
