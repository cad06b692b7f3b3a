namespace Commands;

/// <summary>A spoken order to the crew, as ChecklistText hears it and CopilotSession.ExecuteCommand carries it out.</summary>
public abstract record CrewCommand;

/// <summary>
/// Records compare by value, so every instance of a command without parameters equals every other
/// instance of the same type.
/// </summary>
public sealed record GearCommand(bool Down) : CrewCommand;

public sealed record SayCommand(string Words) : CrewCommand;

public sealed record SwitchCommand(bool On) : CrewCommand;

public sealed record ApuStartCommand : CrewCommand;

public sealed record SquawkCommand(string Code) : CrewCommand;

public sealed record ChecklistCommand(string Id) : CrewCommand;

public sealed record ConfirmCommand : CrewCommand;

public sealed record HoldCommand : CrewCommand;

public sealed record AnswerCommand(string Words) : CrewCommand;

public sealed record SkipCommand : CrewCommand;

public sealed record ReadAloudCommand : CrewCommand;

public sealed record ReadAloudDoneCommand : CrewCommand;
