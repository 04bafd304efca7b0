using AgentPlatform.Abstractions;

namespace AgentPlatform.Domain;

/// <summary>
/// Pure helpers for resource budgets. The effective budget for an agent is the
/// component-wise minimum of its charter budget and the invoking task's
/// declared resource limits (charter governs permanent policy, the task governs
/// the engagement; neither may grant more than the other). Without a ceiling
/// the budget applies unchanged.
/// </summary>
public static class Budgets
{
    /// <summary>
    /// A null ceiling means no task limit, so the charter budget is returned as is.
    /// </summary>
    public static ResourceBudget Effective(ResourceBudget budget, ResourceBudget? ceiling)
    {
        if (ceiling is null)
        {
            return budget;
        }

        // Each dimension takes the smaller cap, e.g. 50 steps against a ceiling of 20 gives 20;
        // non-budget fields keep the charter's values.
        return budget with
        {
            MaxSteps = Math.Min(budget.MaxSteps, ceiling.MaxSteps),
            MaxToolCalls = Math.Min(budget.MaxToolCalls, ceiling.MaxToolCalls),
            MaxTokens = Math.Min(budget.MaxTokens, ceiling.MaxTokens),
            MaxWallClock = budget.MaxWallClock < ceiling.MaxWallClock
                ? budget.MaxWallClock
                : ceiling.MaxWallClock,
        };
    }
}
