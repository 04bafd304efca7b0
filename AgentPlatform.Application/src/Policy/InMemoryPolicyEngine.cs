using AgentPlatform.Abstractions;
using AgentPlatform.Domain;
using Microsoft.Extensions.Options;

namespace AgentPlatform.Policy;

/// <summary>
/// Decides calls from the configured rules. Nothing is allowed unless a rule allows it; a
/// matching Deny rule wins over everything; an allowing rule covers a call only up to its
/// MaxTier; and a RequireApproval rule, a risk assessment that asks for approval, or a tier at
/// or above <see cref="PolicyEngineOptions.ApprovalTier"/> turns an allowed call into one that
/// waits for a human.
/// </summary>
public sealed class InMemoryPolicyEngine(IOptions<PolicyEngineOptions> options) : IPolicyEngine
{
    /// <summary>Policy id reported when no rule permits the call.</summary>
    private const string DefaultDenyId = "policy.default_deny";

    // The options object is kept rather than its rules copied: rules merged in after start-up
    // (declarative agents) take effect on the next call.
    private readonly PolicyEngineOptions _options = options.Value;

    public Task<AuthorizationResult> AuthorizeAsync(AuthorizationRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var role = request.Role.Value ?? string.Empty;
        var risk = request.Context.Risk;
        var call = $"{request.Action} on {request.Resource}";
        var matching = (_options.Rules ?? []).ToArray()
            .Where(rule => rule is not null
                && Matches(rule.RolePattern, role)
                && Matches(rule.ActionPattern, request.Action)
                && Matches(rule.ResourcePattern, request.Resource))
            .ToList();

        if (matching.FirstOrDefault(rule => rule.Effect == PolicyEffect.Deny) is { } deny)
        {
            return Decide(AuthorizationDecision.Denied, deny.Id, $"rule '{deny.Id}' denies {call}: {deny.Description}");
        }

        var permits = matching.Where(rule => rule.Effect != PolicyEffect.Deny).ToList();
        var applicable = permits.Where(rule => risk.Tier <= rule.MaxTier).ToList();
        if (applicable.Count == 0)
        {
            // A rule that matched but stops below the assessed tier is named, so the denial says
            // which ceiling was hit rather than only that nothing applied.
            var reasons = new List<string> { $"no rule permits {call} at tier {risk.Tier}" };
            reasons.AddRange(permits.Select(rule => $"rule '{rule.Id}' covers only up to {rule.MaxTier}"));
            return Task.FromResult(new AuthorizationResult(AuthorizationDecision.Denied, DefaultDenyId, reasons));
        }

        if (applicable.FirstOrDefault(rule => rule.Effect == PolicyEffect.RequireApproval) is { } gated)
        {
            return Decide(AuthorizationDecision.RequiresHumanApproval, gated.Id,
                $"rule '{gated.Id}' requires human approval for {call}: {gated.Description}");
        }

        var allow = applicable[0];
        var granted = $"rule '{allow.Id}' allows {call} up to {allow.MaxTier}: {allow.Description}";
        var approvalReasons = new List<string>();
        if (risk.RequiresApproval)
        {
            approvalReasons.Add("the risk assessment requires human approval");
        }

        if (risk.Tier >= _options.ApprovalTier)
        {
            approvalReasons.Add($"tier {risk.Tier} is at or above the approval tier {_options.ApprovalTier}");
        }

        return approvalReasons.Count > 0
            ? Task.FromResult(new AuthorizationResult(AuthorizationDecision.RequiresHumanApproval, allow.Id, [granted, .. approvalReasons]))
            : Decide(AuthorizationDecision.Allowed, allow.Id, granted);
    }

    /// <summary>A missing pattern matches nothing.</summary>
    private static bool Matches(string? pattern, string? value) =>
        pattern is not null && value is not null && GlobMatcher.IsMatch(pattern, value);

    private static Task<AuthorizationResult> Decide(AuthorizationDecision decision, string policyId, string reason) =>
        Task.FromResult(new AuthorizationResult(decision, policyId, [reason]));
}
