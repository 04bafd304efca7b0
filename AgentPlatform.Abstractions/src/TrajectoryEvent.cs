namespace AgentPlatform.Abstractions;

/// <summary>
/// One fact in a task's trajectory timeline. Event-specific data lands in <see cref="PayloadJson"/>.
/// </summary>
public sealed record TrajectoryEvent(
    TaskId TaskId,
    AgentId AgentId,
    int Step,
    TrajectoryEventKind Kind,
    DateTimeOffset At,
    string PayloadJson,
    long Sequence = 0);
