/*
 * Timestamped on/off action that equals another only when type, time and flag all match, with
 * hashing and ToString following the same fields.
 */
using Advisories;
using App.Text;


namespace Messages;


public sealed class HoldAutoStepAction : TimedRecord, IEquatable<HoldAutoStepAction>
{
    private readonly bool on;

    public HoldAutoStepAction(TimeSpan timeUtc, bool on) : base(timeUtc)
    {
        this.on = on;
    }

    /// <summary>
    /// Makes a HoldAutoStepAction unequal to any other record type with the same time.
    /// </summary>
    protected override Type EqualityContract => typeof(HoldAutoStepAction);

    public bool On
    {
        get => on;
        init => on = value;
    }

    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append(StringTable.GetString3780());
        builder.Append(StringTable.LoadString32());
        if (AppendFields(builder)) builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    protected override bool AppendFields(System.Text.StringBuilder builder)
    {
        // The base always returns true after writing the time, so the separator always comes
        // before the flag.
        if (base.AppendFields(builder)) builder.Append(StringTable.LoadString62());
        builder.Append(StringTable.GetString3664());
        builder.Append(On.ToString());
        return true;
    }

    public static bool operator !=(HoldAutoStepAction? left, HoldAutoStepAction? right) => !(left == right);

    public static bool operator ==(HoldAutoStepAction? left, HoldAutoStepAction? right) => ReferenceEquals(left, right) || (left is not null && left.Equals(right));

    /// <summary>
    /// Two actions at the same time but with opposite flags usually hash differently.
    /// </summary>
    public override int GetHashCode() => base.GetHashCode() * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(on);

    public override bool Equals(object? obj) => Equals(obj as HoldAutoStepAction);

    /// <summary>
    /// Base-typed comparisons go through Equals(object), so the flag is compared as well as the
    /// time.
    /// </summary>
    public sealed override bool Equals(TimedRecord? other) => ((object)this).Equals(other);

    public bool Equals(HoldAutoStepAction? other) => ReferenceEquals(this, other) || (other is not null && base.Equals(other) && EqualityComparer<bool>.Default.Equals(on, other.on));

    /// <summary>
    /// The copy keeps both the time and the flag.
    /// </summary>
    public override TimedRecord Clone() => new HoldAutoStepAction(this);

    private HoldAutoStepAction(HoldAutoStepAction original) : base(original)
    {
        on = original.on;
    }

    /// <summary>
    /// Supports var (time, on) = action.
    /// </summary>
    public void Deconstruct(out TimeSpan timeUtc, out bool on)
    {
        timeUtc = TimeUtc;
        on = On;
    }
}
