using App.Text;

namespace App;

/// <summary>
/// The keys the settings bind to crew actions, seen as the key messages of the program's own
/// windows (a message filter on the Windows Forms loop; no system-wide keyboard hook is taken). The
/// push-to-talk binding reports press and release; any other bound key reports its action. A
/// binding being captured takes the next key pressed instead.
/// </summary>
public sealed class HotkeyMonitor : IMessageFilter, IDisposable
{
    private const int KeyDown = 0x100, KeyUp = 0x101, SystemKeyDown = 0x104, SystemKeyUp = 0x105;
    private readonly Func<Dictionary<string, string>> bindings;
    private readonly Action<string?> onKey;
    private readonly Action<bool> onPtt;
    private TaskCompletionSource<string?>? capture;

    public HotkeyMonitor(Func<Dictionary<string, string>> bindings, Action<string?> onKey, Action<bool> onPtt)
    {
        this.bindings = bindings;
        this.onKey = onKey;
        this.onPtt = onPtt;
        Application.AddMessageFilter(this);
    }

    public bool PreFilterMessage(ref Message m)
    {
        bool down = m.Msg is KeyDown or SystemKeyDown;
        if (!down && m.Msg is not (KeyUp or SystemKeyUp))
            return false;
        return Handle(((Keys)(int)(long)m.WParam | Control.ModifierKeys).ToString(), down);
    }

    /// <summary>One key pressed or released; true when it was taken.</summary>
    public bool Handle(string key, bool down)
    {
        if (down && Interlocked.Exchange(ref capture, null) is { } waiting)
        {
            waiting.TrySetResult(key);
            return true;
        }
        foreach (var (action, bound) in bindings())
        {
            if (!string.Equals(bound, key, StringComparison.OrdinalIgnoreCase))
                continue;
            if (action == StringTable.GetText260())
                onPtt(down);
            else if (down)
                onKey(action);
            return true;
        }
        return false;
    }

    /// <summary>The next key pressed, for a new binding; null when none is pressed in time.</summary>
    public async Task<string?> WaitForChangeAsync(TimeSpan timeout)
    {
        var waiting = new TaskCompletionSource<string?>();
        capture = waiting;
        Task done = await Task.WhenAny(waiting.Task, Task.Delay(timeout));
        Interlocked.CompareExchange(ref capture, null, waiting);
        return done == waiting.Task ? waiting.Task.Result : null;
    }

    public void Dispose() => Application.RemoveMessageFilter(this);
}
