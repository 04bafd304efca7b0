using AgentPlatform.Abstractions;

namespace AgentPlatform.Domain;

/// <summary>
/// Result of checking a run against its budget: either within budget, or the
/// dimension that has been exhausted.
/// </summary>
public enum BudgetStatus
{
    /// <summary>
    /// Ok is listed first, so it is the enum's default value.
    /// </summary>
    Ok,
    StepsExhausted,
    ToolCallsExhausted,
    TokensExhausted,
    WallClockExhausted,
}
