/*
 * Timestamped action holding a payload string, an integer sequence and a response string.
 * Equality, hashing, copying and deconstruction all use the time and these three fields in that
 * order. ToString writes them through the AppendFields chain after the time.
 */
using Advisories;
using App.Text;


namespace Messages;


public sealed class UplinkAction : TimedRecord, IEquatable<UplinkAction>
{
    private readonly string payload;

    private readonly int sequence;

    private readonly string response;

    public UplinkAction(TimeSpan timeUtc, string payload, int sequence, string response) : base(timeUtc)
    {
        this.payload = payload;
        this.sequence = sequence;
        this.response = response;
    }

    /// <summary>
    /// Keeps an UplinkAction unequal to a CpdlcAction even when the time and payload match.
    /// </summary>
    protected override Type EqualityContract => typeof(UplinkAction);

    public string Payload
    {
        get => payload;
        init => payload = value;
    }

    public int Sequence
    {
        get => sequence;
        init => sequence = value;
    }

    public string Response
    {
        get => this.response;
        init => this.response = value;
    }

    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append(StringTable.GetString3778());
        builder.Append(StringTable.LoadString32());
        if (AppendFields(builder)) builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    protected override bool AppendFields(System.Text.StringBuilder builder)
    {
        // The base writes the time and returns true, so the separator always comes before the
        // payload.
        if (base.AppendFields(builder)) builder.Append(StringTable.LoadString62());
        builder.Append(StringTable.GetString3777());
        builder.Append((object?)Payload);
        builder.Append(StringTable.GetString3779());
        builder.Append(Sequence.ToString());
        builder.Append(StringTable.LoadString939());
        // A null response appends nothing because of the cast to object.
        builder.Append((object?)Response);
        return true;
    }

    public static bool operator !=(UplinkAction? left, UplinkAction? right) => !(left == right);

    public static bool operator ==(UplinkAction? left, UplinkAction? right) => ReferenceEquals(left, right) || (left is not null && left.Equals(right));

    /// <summary>
    /// Chains the payload, the sequence and the response into the base hash; null strings count as
    /// 0, so a null response and an empty one usually hash differently.
    /// </summary>
    public override int GetHashCode() => ((base.GetHashCode() * -1521134295 + EqualityComparer<string>.Default.GetHashCode(payload)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(sequence)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.response);

    public override bool Equals(object? obj) => Equals(obj as UplinkAction);

    /// <summary>
    /// Base-typed comparisons pass through Equals(object) to the typed overload and compare all
    /// four fields.
    /// </summary>
    public sealed override bool Equals(TimedRecord? other) => ((object)this).Equals(other);

    /// <summary>
    /// Stops at the first mismatch: base part (type and time), then payload, then sequence, then
    /// response.
    /// </summary>
    public bool Equals(UplinkAction? other) => ReferenceEquals(this, other) || (other is not null && base.Equals(other) && EqualityComparer<string>.Default.Equals(payload, other.payload) && EqualityComparer<int>.Default.Equals(sequence, other.sequence) && EqualityComparer<string>.Default.Equals(this.response, other.response));

    /// <summary>
    /// Field-by-field copy; the two string references are shared.
    /// </summary>
    public override TimedRecord Clone() => new UplinkAction(this);

    private UplinkAction(UplinkAction original) : base(original)
    {
        payload = original.payload;
        sequence = original.sequence;
        this.response = original.response;
    }

    /// <summary>
    /// Supports var (time, payload, sequence, response) = action.
    /// </summary>
    public void Deconstruct(out TimeSpan timeUtc, out string payload, out int sequence, out string response)
    {
        timeUtc = TimeUtc;
        payload = Payload;
        sequence = Sequence;
        response = Response;
    }
}
