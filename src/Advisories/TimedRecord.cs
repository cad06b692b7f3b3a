/*
 * Base for timestamped actions that compare by value. Two records are equal only when their
 * runtime types, reported through EqualityContract, and their TimeUtc values match. Derived types
 * add their own fields to Equals, GetHashCode, cloning and ToString, where AppendFields writes the
 * time before their own fields.
 */
using App.Text;


namespace Advisories;


public abstract class TimedRecord : IEquatable<TimedRecord>
{
    private readonly TimeSpan timeUtc;

    public abstract TimedRecord Clone();

    protected TimedRecord(TimeSpan timeUtc)
    {
        this.timeUtc = timeUtc;
    }

    /// <summary>
    /// Each derived type returns its own type, so records of different types with the same time are
    /// never equal.
    /// </summary>
    protected virtual Type EqualityContract => typeof(TimedRecord);

    public TimeSpan TimeUtc
    {
        get => timeUtc;
        init => timeUtc = value;
    }

    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append(StringTable.GetString2798());
        builder.Append(StringTable.LoadString32());
        // A space goes before the closing brace only when AppendFields reports that it wrote
        // fields.
        if (AppendFields(builder)) builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    protected virtual bool AppendFields(System.Text.StringBuilder builder)
    {
        // Throws before formatting runs out of stack when field formatting nests deeply.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append(StringTable.LoadString41());
        builder.Append(TimeUtc.ToString());
        return true;
    }

    public static bool operator !=(TimedRecord? left, TimedRecord? right) => !(left == right);

    public static bool operator ==(TimedRecord? left, TimedRecord? right) => ReferenceEquals(left, right) || (left is not null && left.Equals(right));

    /// <summary>
    /// Mixing the type hash with the time hash usually gives different hashes to different types at
    /// the same time.
    /// </summary>
    public override int GetHashCode() => EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<TimeSpan>.Default.GetHashCode(timeUtc);

    public override bool Equals(object? obj) => Equals(obj as TimedRecord);

    public virtual bool Equals(TimedRecord? other) => ReferenceEquals(this, other) || (other is not null && EqualityContract == other.EqualityContract && EqualityComparer<TimeSpan>.Default.Equals(timeUtc, other.timeUtc));

    /// <summary>
    /// Copy constructor that derived Clone methods chain to so the time is carried over.
    /// </summary>
    protected TimedRecord(TimedRecord original)
    {
        timeUtc = original.timeUtc;
    }

    public void Deconstruct(out TimeSpan timeUtc)
    {
        timeUtc = TimeUtc;
    }
}
