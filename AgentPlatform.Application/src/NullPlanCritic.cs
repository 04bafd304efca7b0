using AgentPlatform.Abstractions;

namespace AgentPlatform.Application;

/// <summary>Disabled critic — always approves. For unit tests that don't exercise critique.</summary>
public sealed class NullPlanCritic : IPlanCritic
{
    /// <summary>
    /// Always returns an approving critique regardless of plan or tools, so no plan is ever
    /// rejected.
    /// </summary>
    public Task<PlanCritique> CritiqueAsync(AgentTask task, AgentCharter charter, AgentPlan plan,
        IReadOnlyList<ToolDefinition> availableTools, CancellationToken cancellationToken)
        => Task.FromResult(PlanCritique.Ok("disabled"));
}
