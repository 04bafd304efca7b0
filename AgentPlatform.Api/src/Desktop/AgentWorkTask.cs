using AgentPlatform.Abstractions;

namespace AgentPlatform.Api.Desktop;

/// <summary>
/// Desktop-ready projection over a runtime task plus its transition log.
/// </summary>
public sealed record AgentWorkTask(
    TaskId Id,
    string Role,
    string Goal,
    AgentTaskStatus Status,
    DataPlacement Placement,
    IReadOnlyList<TaskTransition> Steps,
    AgentState State);
