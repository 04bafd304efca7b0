namespace AgentPlatform.Domain;

/// <summary>
/// Why a budget headroom check did or did not allow a model call.
/// </summary>
public sealed record BudgetCheck(BudgetStatus Status, string Detail)
{
    /// <summary>True when the call must not proceed.</summary>
    public bool IsExhausted => Status != BudgetStatus.Ok;
}
