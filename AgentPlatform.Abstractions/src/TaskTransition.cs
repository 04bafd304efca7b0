namespace AgentPlatform.Abstractions;

/// <summary>
/// One step in a task's life-cycle, as recovered from the log. Event sourcing:
/// a task's current state is the replay of its transitions, not a row someone
/// mutated in place.
/// </summary>
public sealed record TaskTransition(
    TaskId TaskId,
    TaskTransitionKind Kind,
    DateTimeOffset At,
    string Detail,
    ProposalId? ProposalId = null,
    long Sequence = 0);
