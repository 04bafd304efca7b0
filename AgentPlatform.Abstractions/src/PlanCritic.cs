using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AgentPlatform.Abstractions;

/// <summary>
/// A critic's verdict on a candidate plan before the agent commits to it. Critics implement
/// the Self-MoA direction: ADVERSARY DIVERSITY — a mix of independent adversaries (rules,
/// then a different model family) reduces correlated blind spots more than identical samples.
/// The platform supplies deterministic critics (budget, tool fitness); an LLM-backed critic
/// from a different vendor plugs into the same seam.
/// </summary>
public sealed record PlanCritique(
    bool Approved,
    double Score,
    IReadOnlyList<string> Issues,
    IReadOnlyList<string> Suggestions,
    string Critic)
{
    /// <summary>
    /// Neutral element for Merge: approved with score 1.0 and no issues, so merging it into any
    /// critique leaves approval, score and lists unchanged and only extends the critic name.
    /// </summary>
    public static PlanCritique Ok(string critic) => new(true, 1.0, [], [], critic);

    /// <summary>Conservative fusion: approved only if all approve; score is the minimum.</summary>
    public PlanCritique Merge(PlanCritique other) => new(
        Approved && other.Approved,
        System.Math.Min(Score, other.Score),
        [.. Issues, .. other.Issues],
        [.. Suggestions, .. other.Suggestions],
        $"{Critic}+{other.Critic}");
}

/// <summary>
/// Critics can be chained through PlanCritique.Merge; since the fused score is the minimum, for
/// example 0.9 merged with 0.4 gives 0.4, and one rejection rejects the whole plan.
/// </summary>
public interface IPlanCritic
{
    /// <summary>
    /// Evaluates a candidate plan against the agent's charter and the tools it may use.
    /// </summary>
    Task<PlanCritique> CritiqueAsync(
        AgentTask task,
        AgentCharter charter,
        AgentPlan plan,
        IReadOnlyList<ToolDefinition> availableTools,
        CancellationToken cancellationToken);

    /// <summary>
    /// Overload that carries where the task's execution is allowed to run. By default it ignores
    /// <paramref name="placement"/> and evaluates through the placement-free overload; critics that
    /// send task content to external models should override it and honor the placement.
    /// </summary>
    Task<PlanCritique> CritiqueAsync(
        AgentTask task,
        AgentCharter charter,
        AgentPlan plan,
        IReadOnlyList<ToolDefinition> availableTools,
        DataPlacement placement,
        CancellationToken cancellationToken)
        => CritiqueAsync(task, charter, plan, availableTools, cancellationToken);
}
