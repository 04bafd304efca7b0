using AgentPlatform.Abstractions;

namespace AgentPlatform.Policy;

/// <summary>What a matching rule does to a call.</summary>
public enum PolicyEffect
{
    Allow,
    Deny,
    RequireApproval,
}

/// <summary>
/// One policy rule. The patterns are globs over the agent's role, the action as
/// <c>tool:Operation</c> (e.g. <c>note:*</c>) and the resource. An Allow or RequireApproval
/// rule covers calls assessed at or below <paramref name="MaxTier"/>; a Deny rule applies at
/// every tier.
/// </summary>
public sealed record PolicyRule(
    string Id,
    PolicyEffect Effect,
    string RolePattern,
    string ActionPattern,
    string ResourcePattern,
    RiskTier MaxTier,
    string Description);

/// <summary>The rules of <see cref="InMemoryPolicyEngine"/> and the tier from which a human must approve.</summary>
public sealed class PolicyEngineOptions
{
    /// <summary>Rules in order; the first applicable one of a kind decides. Read on every call.</summary>
    public List<PolicyRule> Rules { get; set; } = [];

    /// <summary>A call assessed at or above this tier needs a human's approval even when a rule allows it.</summary>
    public RiskTier ApprovalTier { get; set; } = RiskTier.SignificantSharedWrite;
}
