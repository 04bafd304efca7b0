using System.Collections.Generic;

namespace AgentPlatform.Abstractions;

/// <summary>
/// What an agent is trying to accomplish.
/// </summary>
public sealed record AgentGoal(
    string Description,
    IReadOnlyList<string> SuccessCriteria,
    IReadOnlyList<string> Constraints,
    IReadOnlyList<GoalCriterion>? Criteria = null)
{
    /// <summary>
    /// Convenience: a goal with just a description, no criteria or constraints.
    /// </summary>
    public static AgentGoal Simple(string description) =>
        new(description, [], [], null);
}
