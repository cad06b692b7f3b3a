using System.IO;
using System.Text.Json;
using Aircraft.CabinSound;
using App.Efb;
using App.Text;

namespace App;

/// <summary>The connection the crew sends simulator commands through.</summary>
public interface IBridge
{
    bool SendCommand(string code);
    bool Connected { get; }
    string Status { get; }
}

/// <summary>
/// The simulator, reached through the hub's simulator-side client: commands go out to it, and the
/// commands the EFB pages hand in are queued until the crew's loop sends them.
/// </summary>
public sealed class SimulatorBridge(BridgeServer server) : IBridge
{
    private readonly Queue<string> queued = new();

    public bool Connected => server.SimClients > 0;

    public string Status => Connected ? StringTable.BridgeConnected() : StringTable.BridgeWaiting();

    /// <summary>The aircraft's tail number, as the last reply named it.</summary>
    public string? Tail { get; private set; }

    public bool SendCommand(string code) =>
        server.SendToRole(StringTable.GetText229(), JsonSerializer.Serialize(new KeyValueMessage<string, string>(StringTable.GetText403(), code)));

    public void QueueCommand(string code)
    {
        lock (queued)
            queued.Enqueue(code);
    }

    /// <summary>Sends what is queued, oldest first.</summary>
    public void FlushQueue()
    {
        lock (queued)
            while (queued.Count > 0)
                SendCommand(queued.Dequeue());
    }

    public void HandleReply(string json)
    {
        using JsonDocument reply = JsonDocument.Parse(json);
        if (reply.RootElement.TryGetProperty(StringTable.TailField(), out JsonElement tail) && tail.ValueKind == JsonValueKind.String)
            Tail = tail.GetString();
    }
}

/// <summary>
/// A recorded flight played back as the simulator: the samples LogWriter wrote, read back by
/// LogReader and handed out as their time comes, from the start or from where playback was moved.
/// </summary>
public sealed class ReplayBridge : IBridge
{
    private readonly string folder;
    private readonly List<AircraftState> samples;
    private int next;
    private TimeSpan offset;

    public ReplayBridge(string folder)
    {
        this.folder = folder;
        samples = LogReader.ReadSamples(folder).ToList();
    }

    public bool Connected => true;

    public string Status => StringTable.ReplayStatus() + Path.GetFileName(folder) + StringTable.GetText18() + next + StringTable.GetText384() + samples.Count;

    /// <summary>A recording takes no commands; they are accepted and dropped.</summary>
    public bool SendCommand(string code) => true;

    public bool Finished => next >= samples.Count;

    /// <summary>The samples due once <paramref name="elapsed"/> of playback has passed.</summary>
    public List<AircraftState> Due(TimeSpan elapsed)
    {
        List<AircraftState> due = [];
        while (next < samples.Count && samples[next].TimeUtc - samples[0].TimeUtc <= elapsed + offset)
            due.Add(samples[next++]);
        return due;
    }

    /// <summary>Moves playback to <paramref name="time"/> into the recording; <paramref name="elapsed"/> is the playback time now.</summary>
    public void Seek(TimeSpan time, TimeSpan elapsed)
    {
        offset = time - elapsed;
        next = samples.FindIndex(sample => sample.TimeUtc - samples[0].TimeUtc >= time);
        if (next < 0)
            next = samples.Count;
    }
}
