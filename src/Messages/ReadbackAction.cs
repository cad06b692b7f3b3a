/*
 * Timestamped action carrying a words string and a level in feet. Equality and hashing cover type,
 * time, words and level, and ToString writes the time, then the words, then the level.
 */
using Advisories;
using App.Text;


namespace Messages;


public sealed class ReadbackAction : TimedRecord, IEquatable<ReadbackAction>
{
    private readonly string words;

    private readonly int levelFt;

    public ReadbackAction(TimeSpan timeUtc, string words, int levelFt) : base(timeUtc)
    {
        this.words = words;
        this.levelFt = levelFt;
    }

    /// <summary>
    /// Stops a ReadbackAction from equalling a CpdlcAction that has the same time, text and level.
    /// </summary>
    protected override Type EqualityContract => typeof(ReadbackAction);

    public string Words
    {
        get => words;
        init => words = value;
    }

    public int LevelFt
    {
        get => levelFt;
        init => levelFt = value;
    }

    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append(StringTable.GetString3774());
        builder.Append(StringTable.LoadString32());
        if (AppendFields(builder)) builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    protected override bool AppendFields(System.Text.StringBuilder builder)
    {
        // The base writes the time and returns true, so the separator always comes before the
        // words.
        if (base.AppendFields(builder)) builder.Append(StringTable.LoadString62());
        builder.Append(StringTable.GetString3775());
        // The cast to object appends nothing for a null string instead of failing.
        builder.Append((object?)Words);
        builder.Append(StringTable.LoadString1399());
        builder.Append(LevelFt.ToString());
        return true;
    }

    public static bool operator !=(ReadbackAction? left, ReadbackAction? right) => !(left == right);

    public static bool operator ==(ReadbackAction? left, ReadbackAction? right) => ReferenceEquals(left, right) || (left is not null && left.Equals(right));

    /// <summary>
    /// Folds the words and the level into the base hash one after the other; null words hash to 0.
    /// </summary>
    public override int GetHashCode() => (base.GetHashCode() * -1521134295 + EqualityComparer<string>.Default.GetHashCode(words)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(levelFt);

    public override bool Equals(object? obj) => Equals(obj as ReadbackAction);

    /// <summary>
    /// Routes base-typed comparisons through Equals(object) so the words and level are not skipped.
    /// </summary>
    public sealed override bool Equals(TimedRecord? other) => ((object)this).Equals(other);

    /// <summary>
    /// The base check comes first, so a record of another type fails before any string compare.
    /// </summary>
    public bool Equals(ReadbackAction? other) => ReferenceEquals(this, other) || (other is not null && base.Equals(other) && EqualityComparer<string>.Default.Equals(words, other.words) && EqualityComparer<int>.Default.Equals(levelFt, other.levelFt));

    /// <summary>
    /// Copies the time, the words reference and the level through the private constructor.
    /// </summary>
    public override TimedRecord Clone() => new ReadbackAction(this);

    private ReadbackAction(ReadbackAction original) : base(original)
    {
        words = original.words;
        levelFt = original.levelFt;
    }

    /// <summary>
    /// Supports var (time, words, level) = action.
    /// </summary>
    public void Deconstruct(out TimeSpan timeUtc, out string words, out int levelFt)
    {
        timeUtc = TimeUtc;
        words = Words;
        levelFt = LevelFt;
    }
}
