namespace AgentPlatform.Api;

/// <summary>Snapshot describing the agent's current phase and depth.</summary>
public sealed record AgentStateView(
    Guid TaskId,
    string Phase,
    int Steps,
    int ToolCalls,
    long Version,
    int Beliefs,
    string PlanRationale);
