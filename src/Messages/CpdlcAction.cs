/*
 * Timestamped action holding a payload string and a level in feet. Equality, hashing and
 * deconstruction cover the time, the payload and the level, and ToString lists them in that order
 * through the shared AppendFields chain.
 */
using Advisories;
using App.Text;


namespace Messages;


public sealed class CpdlcAction : TimedRecord, IEquatable<CpdlcAction>
{
    private readonly string payload;

    private readonly int levelFt;

    public CpdlcAction(TimeSpan timeUtc, string payload, int levelFt) : base(timeUtc)
    {
        this.payload = payload;
        this.levelFt = levelFt;
    }

    /// <summary>
    /// Keeps a CpdlcAction from ever equalling a base or sibling record with the same time.
    /// </summary>
    protected override Type EqualityContract => typeof(CpdlcAction);

    public string Payload
    {
        get => payload;
        init => payload = value;
    }

    public int LevelFt
    {
        get => levelFt;
        init => levelFt = value;
    }

    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append(StringTable.GetString3776());
        builder.Append(StringTable.LoadString32());
        if (AppendFields(builder)) builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    protected override bool AppendFields(System.Text.StringBuilder builder)
    {
        // The base writes the time and returns true, so a separator always comes before the
        // payload.
        if (base.AppendFields(builder)) builder.Append(StringTable.LoadString62());
        builder.Append(StringTable.GetString3777());
        builder.Append((object?)Payload);
        builder.Append(StringTable.LoadString1399());
        builder.Append(LevelFt.ToString());
        return true;
    }

    public static bool operator !=(CpdlcAction? left, CpdlcAction? right) => !(left == right);

    public static bool operator ==(CpdlcAction? left, CpdlcAction? right) => ReferenceEquals(left, right) || (left is not null && left.Equals(right));

    /// <summary>
    /// Each field extends the hash in turn; a null payload hashes to 0 rather than throwing.
    /// </summary>
    public override int GetHashCode() => (base.GetHashCode() * -1521134295 + EqualityComparer<string>.Default.GetHashCode(payload)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(levelFt);

    public override bool Equals(object? obj) => Equals(obj as CpdlcAction);

    /// <summary>
    /// Sends base-typed comparisons through Equals(object), so payload and level are checked there
    /// too, not only the time.
    /// </summary>
    public sealed override bool Equals(TimedRecord? other) => ((object)this).Equals(other);

    /// <summary>
    /// Compares the base part first, which also rejects other record types, then the payload and
    /// the level.
    /// </summary>
    public bool Equals(CpdlcAction? other) => ReferenceEquals(this, other) || (other is not null && base.Equals(other) && EqualityComparer<string>.Default.Equals(payload, other.payload) && EqualityComparer<int>.Default.Equals(levelFt, other.levelFt));

    /// <summary>
    /// Field-by-field copy; the payload string reference is shared, which is harmless because
    /// strings are immutable.
    /// </summary>
    public override TimedRecord Clone() => new CpdlcAction(this);

    private CpdlcAction(CpdlcAction original) : base(original)
    {
        payload = original.payload;
        levelFt = original.levelFt;
    }

    /// <summary>
    /// Lets callers write var (time, payload, level) = action.
    /// </summary>
    public void Deconstruct(out TimeSpan timeUtc, out string payload, out int levelFt)
    {
        timeUtc = TimeUtc;
        payload = Payload;
        levelFt = LevelFt;
    }
}
