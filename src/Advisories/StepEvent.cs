using ZalmeVex.Core;

namespace Advisories;

/// <summary>One entry of the step-climb log: when, at which level, what happened and its detail.</summary>
public sealed record StepEvent(TimeSpan TimeUtc, int LevelFt, string What, string Detail);

/// <summary>The crew sets the cleared level for a step climb.</summary>
public sealed class StepClimbAction : TimedRecord
{
    public StepClimbAction(TimeSpan timeUtc, int levelFt) : base(timeUtc) => LevelFt = levelFt;

    public int LevelFt { get; }

    protected override Type EqualityContract => typeof(StepClimbAction);

    public override bool Equals(TimedRecord? other) => base.Equals(other) && ((StepClimbAction)other!).LevelFt == LevelFt;

    public override int GetHashCode() => base.GetHashCode() * -1521134295 + LevelFt;

    public override TimedRecord Clone() => new StepClimbAction(TimeUtc, LevelFt);
}

/// <summary>The step climb is over: the crew holds the new level.</summary>
public sealed class StepCompleteAction : TimedRecord
{
    public StepCompleteAction(TimeSpan timeUtc) : base(timeUtc) { }

    protected override Type EqualityContract => typeof(StepCompleteAction);

    public override TimedRecord Clone() => new StepCompleteAction(TimeUtc);
}
