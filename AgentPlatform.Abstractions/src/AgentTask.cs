namespace AgentPlatform.Abstractions;

/// <summary>
/// The durable unit of work the orchestrator hands to a specialist agent.
/// A task binds an agent, a goal, and (for subtasks the orchestrator creates
/// mid-plan) a parent identity, so the full plan tree can be reconstructed or
/// resumed from the log alone after a restart.
/// </summary>
public sealed record AgentTask(
    TaskId Id,
    AgentId AssignedAgent,
    AgentGoal Goal,
    TaskId? ParentTaskId,
    DateTimeOffset CreatedAt,
    string? IdempotencyKey = null,
    DataPlacement DataPlacement = DataPlacement.Any,
    string? TenantId = null,
    ResourceBudget? BudgetCeiling = null);
