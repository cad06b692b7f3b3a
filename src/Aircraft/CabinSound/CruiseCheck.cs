using App.Text;

namespace Aircraft.CabinSound;

/// <summary>
/// Scripted cruise check. It sets the test item to a test config, and if the
/// item does not reach it within <see cref="StageTimeout"/> it requests the
/// status and then resends the command as text. Once the test config is
/// reached or the stages run out, the original config is restored and
/// <c>Running</c> ends.
/// </summary>
public sealed class CruiseCheck
{
    public static readonly TimeSpan StageTimeout = TimeSpan.FromSeconds(4);

    /// <summary>
    /// Stage -1 is idle, 0 waits on the first command, 1 on the resend after a status request, 2 on
    /// the text resend, 3 on the restore, and 4 is finished.
    /// </summary>
    private int stage = -1;
    private int originalConfig;
    private int testConfig;
    private DateTime deadline;
    private bool statusRequested;
    private bool testReached;
    private bool reachedAsText;
    private readonly List<string> log = [];

    public bool Running => stage is >= 0 and < 4;
    public string? Result { get; private set; }
    public List<string> Log => log;

    public sealed record CheckMessage(string Json, bool AsText);

    /// <summary>Begin the test. <paramref name="latestState"/> is the last
    /// state seen, from which the test item's original config is read so it
    /// can be restored afterwards. Returns the command to send (empty if the
    /// config cannot be read).</summary>
    public List<CheckMessage> Start(string? latestState, DateTime now)
    {
        Result = null;
        statusRequested = false;
        testReached = false;
        reachedAsText = false;
        var current = latestState is null ? null
            : StateJson.ReadStateValue(latestState, StringTable.Pt(), StateJson.TestItem);
        // Without a readable config the check never starts, and Result holds the failure text.
        if (current is null)
        {
            stage = -1;
            Result = StringTable.PU();
            return [];
        }
        originalConfig = current.Value;
        // The test value always differs from the original: 0 gives 2, and 2 gives 0.
        testConfig = current.Value == 2 ? 0 : 2;
        stage = 0;
        deadline = now + StageTimeout;
        Log.Add($"{StringTable.Pu()}{originalConfig}{StringTable.PV()}{testConfig}{StringTable.Pv()}");
        return [new CheckMessage(StateJson.SerializeCommand(StringTable.Pt(), StateJson.TestItem, testConfig), false)];
    }

    /// <summary>Drive one tick. Returns commands to send, oldest first.
    /// <paramref name="latestState"/> is the raw state message; <c>null</c>
    /// means no config could be read.</summary>
    public List<CheckMessage> Advance(string? latestState, DateTime now)
    {
        var commands = new List<CheckMessage>();
        if (!Running) return commands;
        // A null or unreadable state never equals a config, so only deadlines move the stages.
        var current = latestState is null ? null : StateJson.ReadStateValue(latestState, StringTable.Pt(), StateJson.TestItem);
        if (stage == 3)
        {
            // Ends on restore or timeout, and the outcome is appended to the existing Result.
            if (current == originalConfig || now >= deadline)
            {
                Result += current == originalConfig ? StringTable.Pw() : StringTable.PW();
                Log.Add(Result);
                stage = 4;
            }
            return commands;
        }
        // Checked before the deadline, so a value that arrives late still counts as reached.
        if (current == testConfig)
        {
            testReached = true;
            // The restore goes out on the same channel that reached the test value.
            reachedAsText = stage == 2;
            var outcome = stage switch { 0 => StringTable.PX(), 1 => StringTable.Px(), _ => StringTable.PY() };
            Result = $"{StringTable.Py()}{outcome}{StringTable.nw()}";
        }
        else if (now < deadline)
        {
            return commands;
        }
        else if (stage == 0)
        {
            stage = 1;
            deadline = now + StageTimeout;
            statusRequested = true;
            Log.Add(StringTable.PZ());
            commands.Add(new CheckMessage(StateJson.SerializeStatusRequest(StringTable.Pt()), false));
            // The status request goes ahead of the resent command.
            commands.Add(new CheckMessage(StateJson.SerializeCommand(StringTable.Pt(), StateJson.TestItem, testConfig), false));
            return commands;
        }
        else if (stage == 1)
        {
            stage = 2;
            deadline = now + StageTimeout;
            Log.Add(StringTable.Pz());
            commands.Add(new CheckMessage(StateJson.SerializeCommand(StringTable.Pt(), StateJson.TestItem, testConfig), true));
            return commands;
        }
        else
        {
            // All three stages timed out without reaching the test value.
            Result = StringTable.pA();
        }
        Log.Add(Result);
        if (testReached)
        {
            // A restore is sent only when the value actually changed.
            commands.Add(new CheckMessage(StateJson.SerializeCommand(StringTable.Pt(), StateJson.TestItem, originalConfig), reachedAsText));
        }
        // Any status request made earlier is followed by an abort request.
        if (statusRequested)
        {
            commands.Add(new CheckMessage(StateJson.SerializeAbortRequest(StringTable.Pt()), false));
        }
        if (testReached)
        {
            // Bring the item back to its original config and wait for it,
            // bounded by the stage timeout.
            stage = 3;
            deadline = now + StageTimeout;
        }
        else
        {
            // With nothing changed there is nothing to restore, so the check ends at once.
            stage = 4;
        }
        return commands;
    }
}
