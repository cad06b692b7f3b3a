using System;
using System.Collections.Generic;
using System.Linq;
using Aircraft.CabinSound;
using App.Text;

namespace App.Efb;
/// <summary>
/// Queues messages and releases them as <see cref="ReplayGate"/> allows.
/// Messages are released anyway once they have been held for <see cref="FlushInterval"/>.
/// </summary>
public sealed class MessageBuffer
{
    public List<CalloutMessage> Dropped => droppedL;
    public int Count => queuePA.Count;
    /// <summary>
    /// Creates a buffer that asks the given gate whether to hold.
    /// </summary>
    public MessageBuffer(ReplayGate q) => queJ = q;
    
    private readonly ReplayGate queJ;
    private readonly List<CalloutMessage> queuePA = [];
    private readonly List<CalloutMessage> droppedL = [];
    private TimeSpan? holdStart;
    
    /// <summary>
    /// Add messages to the queue; a repeated message of one id is queued only once.
    /// </summary>
    public void AddMessages(IEnumerable<CalloutMessage> other) {
        // Only the id from StringTable.Op is deduplicated; any other id may be queued many times.
        foreach (var message in other) {
            if (message.Id == StringTable.Op()) {
                if (queuePA.Any(h => h.Id == StringTable.Op())) {
                    continue;
                }
            }
            queuePA.Add(message);
        }
    }
    public static readonly TimeSpan FlushInterval =         TimeSpan.FromSeconds(30);
    public static readonly TimeSpan MinDropAge =         TimeSpan.FromSeconds(15);

    /// <summary>
    /// Take the messages that may be spoken now, dropping stale ones.
    /// </summary>
    public List<CalloutMessage>
    Drain(AircraftState r) {
        var result = new List<CalloutMessage>();

        // Primary messages leave the queue first so that neither the drop step nor a hold can
        // delay them.
        queuePA.RemoveAll(c => {
            if (!MessageKinds.PrimaryKinds.Contains(c.Id)) {
                return false;
            }
            result.Add(c);
            return true; 
        });
        queuePA.RemoveAll(c => {
            // A droppable message is kept while its age is 15 seconds or less, e.g. queued at
            // 10:00:00 it is dropped from 10:00:16 on. Dropped messages pile up in Dropped and are
            // never cleared here.
            if (!MessageKinds.DroppableKinds.Contains(c.Id) || r.TimeUtc - c.TimeUtc <= MinDropAge) {
                return false;
            }
            Dropped.Add(c);
            return true;
        });

        var hold = queJ.ShouldHold(r);
        if (hold) {
            // Only the first held call sets the start; any call that does not hold resets it, so
            // the 30 seconds count an unbroken hold.
            holdStart ??= r.TimeUtc;
        }
        else {
            holdStart = null;
        }

        // After 30 seconds of unbroken hold everything still queued is released, even though the
        // gate still holds.
        if (!hold || r.TimeUtc - holdStart >= FlushInterval) {
            result.AddRange(queuePA);
            queuePA.Clear();
        }
        return result;
    }
}
