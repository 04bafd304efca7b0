/*
 * Scores a proposed tool action and turns that score into a risk tier and control requirements.
 * RiskEngineOptions holds the thresholds and factor weights, read once when
 * DeterministicRiskEngine is built. Assess first turns the proposal, tool definition, decision and
 * competence into numeric factors, then combines them into a weighted score clamped to [0, 1]. The
 * tier starts at the tool's base tier and can only rise. Approval, dual control, sandbox and
 * independent review are then derived from the tier, the score, the tool's operation and side
 * effects, and the charter's novelty limit. Each reason is appended to one list in the order it
 * arises.
 */
using Microsoft.Extensions.Options;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Domain;

/// <summary>
/// Centralized, deterministic risk assessment. Every model confidence or tool
/// self-rating input here is treated as advisory evidence at most — none can
/// waive an approval requirement or lower the assessed tier below the
/// tool-class floor.
/// </summary>
public sealed class RiskEngineOptions
{
    /// <summary>
    /// Tier 3 additionally requires approval once the composite score crosses this.
    /// </summary>
    public double Tier3ApprovalScoreThreshold { get; set; } = 0.55;

    /// <summary>
    /// The assessed tier is bumped one level once the composite score crosses this.
    /// </summary>
    public double TierBumpScoreThreshold { get; set; } = 0.7;

    /// <summary>
    /// Used when the caller supplies no recorded competence evidence for the
    /// agent version; deliberately mid-range rather than either optimistic or
    /// pessimistic.
    /// </summary>
    public double DefaultAgentCompetence { get; set; } = 0.5;

    /// <summary>
    /// The default weights sum to 1.0, so when every factor is within [0, 1] the weighted sum is
    /// too; with other weights, Score's clamp still bounds the result.
    /// </summary>
    public double WeightImpact { get; set; } = 0.20;
    public double WeightIrreversibility { get; set; } = 0.20;
    public double WeightPrivilege { get; set; } = 0.10;
    public double WeightNovelty { get; set; } = 0.10;
    public double WeightUncertainty { get; set; } = 0.15;
    public double WeightIncompetence { get; set; } = 0.05;
    public double WeightWeakRollback { get; set; } = 0.10;
    public double WeightSensitivity { get; set; } = 0.10;
}

public sealed class DeterministicRiskEngine : IRiskEngine
{
    private readonly RiskEngineOptions _options;

    public DeterministicRiskEngine(IOptions<RiskEngineOptions> options)
    {
        _options = options.Value;
    }

    public RiskAssessment Assess(
        AgentCharter charter,
        AgentActionProposal proposal,
        ToolDefinition tool,
        AgentDecision decision,
        double agentCompetence)
    {
        var factors = DeriveFactors(proposal, tool, decision, agentCompetence);
        var reasons = new List<string>();
        var score = Score(factors, reasons);

        var tier = tool.BaseRiskTier;
        // Raises the tier by at most one enum step and never past IrreversibleOrHighImpact. This
        // runs before the irreversibility check, so both reasons can be recorded.
        if (score >= _options.TierBumpScoreThreshold && tier < RiskTier.IrreversibleOrHighImpact)
        {
            tier = (RiskTier)((int)tier + 1);
            reasons.Add($"tier bumped to {tier}: composite score {score:F2} >= {_options.TierBumpScoreThreshold:F2}");
        }

        if (factors.Irreversibility >= 0.9 && tier < RiskTier.IrreversibleOrHighImpact)
        {
            tier = RiskTier.IrreversibleOrHighImpact;
            reasons.Add("tier raised: action is effectively irreversible");
        }

        // The top tier always needs approval; SignificantSharedWrite needs it only when the score
        // is at least Tier3ApprovalScoreThreshold (0.55 by default). Lower tiers never need it
        // here.
        var requiresApproval = tier == RiskTier.IrreversibleOrHighImpact
            || (tier == RiskTier.SignificantSharedWrite && score >= _options.Tier3ApprovalScoreThreshold);
        if (requiresApproval)
        {
            reasons.Add("human approval required by tier policy (model confidence cannot waive this)");
        }

        // Set by the tool's operation and side effects alone, whatever the tier or score. Observe
        // and Execute count as non-Read.
        var requiresDualControl = tool.Operation != ToolOperation.Read
            && ContainsProcessLevelSideEffect(tool.SideEffects);

        // Tier comparisons use enum order. A read or observe tool never needs a sandbox, even at
        // the top tier.
        var requiresSandbox = tier >= RiskTier.ReversibleWrite
            && (tool.Operation is ToolOperation.Write or ToolOperation.Execute);
        var requiresIndependentReview = tier >= RiskTier.SignificantSharedWrite
            || decision.Novelty > charter.RiskPolicy.MaxNovelty;

        return new RiskAssessment(
            score,
            tier,
            requiresIndependentReview,
            requiresApproval,
            requiresDualControl,
            requiresSandbox,
            reasons);
    }

    private RiskFactors DeriveFactors(
        AgentActionProposal proposal,
        ToolDefinition tool,
        AgentDecision decision,
        double agentCompetence)
    {
        // False both for an empty list and for a list holding only SideEffectKind.None.
        var hasSideEffects = tool.SideEffects.Count > 0
            && !(tool.SideEffects.Count == 1 && tool.SideEffects[0] == SideEffectKind.None);

        // Any value outside [0, 1], including NaN (which fails both comparisons), falls back to
        // DefaultAgentCompetence.
        var competence = agentCompetence is >= 0 and <= 1
            ? agentCompetence
            : _options.DefaultAgentCompetence;

        var actionImpact = TierToImpact(tool.BaseRiskTier);
        // 1.0 for the top base tier, 0.0 for Read or Observe, and otherwise 0.3 when idempotent or
        // 0.5 when not.
        var irreversibility = tool.BaseRiskTier == RiskTier.IrreversibleOrHighImpact
            ? 1.0
            : tool.Operation is ToolOperation.Read or ToolOperation.Observe
                ? 0.0
                : tool.Idempotent ? 0.3 : 0.5;

        var privilege = tool.Operation is ToolOperation.Write or ToolOperation.Execute ? 0.6 : 0.2;
        var uncertainty = 1.0 - decision.Confidence;
        // An executed command is the hardest action to take back, so it gets the weakest rollback.
        var rollbackStrength = tool.Operation == ToolOperation.Execute
            ? 0.1
            : tool.Idempotent ? 0.6 : 0.3;

        // Matches "prod" anywhere in the resource, ignoring case. Data sensitivity is fixed, so
        // with the default weight the sensitivity term is either 0.04 or 0.09.
        var resourceSensitivity = proposal.Resource.Contains("prod", StringComparison.OrdinalIgnoreCase) ? 0.9 : 0.4;
        var dataSensitivity = 0.4;

        return new RiskFactors(
            ActionImpact: actionImpact,
            Irreversibility: irreversibility,
            RequiredPrivilege: privilege,
            Novelty: decision.Novelty,
            ModelUncertainty: uncertainty,
            AgentCompetence: competence,
            RollbackStrength: rollbackStrength,
            ResourceSensitivity: resourceSensitivity,
            DataSensitivity: dataSensitivity,
            hasSideEffects);
    }

    private double Score(RiskFactors factors, List<string> reasons)
    {
        // Example with default options: a non-idempotent Write tool at ReversibleWrite, confidence
        // 0.8, novelty 0.2, competence 0.5, no "prod". That gives 0.09 + 0.10 + 0.06 + 0.02 + 0.03
        // + 0.025 + 0.07 + 0.04 = 0.435. There is no bump and no approval, but a sandbox is
        // required.
        var score =
            _options.WeightImpact * factors.ActionImpact
            + _options.WeightIrreversibility * factors.Irreversibility
            + _options.WeightPrivilege * factors.RequiredPrivilege
            + _options.WeightNovelty * factors.Novelty
            + _options.WeightUncertainty * factors.ModelUncertainty
            + _options.WeightIncompetence * (1 - factors.AgentCompetence)
            + _options.WeightWeakRollback * (1 - factors.RollbackStrength)
            + _options.WeightSensitivity * Math.Max(factors.ResourceSensitivity, factors.DataSensitivity);

        score = Math.Clamp(score, 0, 1);
        reasons.Add(
            $"composite risk score {score:F2} "
            + $"(impact {factors.ActionImpact:F1}, irreversibility {factors.Irreversibility:F1}, "
            + $"uncertainty {factors.ModelUncertainty:F2}, novelty {factors.Novelty:F2})");
        return score;
    }

    /// <summary>
    /// A tier value outside the named cases is treated as maximum impact.
    /// </summary>
    private static double TierToImpact(RiskTier tier) => tier switch
    {
        RiskTier.CognitiveOnly => 0.0,
        RiskTier.ReadOnly => 0.15,
        RiskTier.ReversibleWrite => 0.45,
        RiskTier.SignificantSharedWrite => 0.75,
        RiskTier.IrreversibleOrHighImpact => 1.0,
        _ => 1.0,
    };

    /// <summary>
    /// Stops at the first ExternalNetwork or ProcessExecution entry; an empty list yields false.
    /// </summary>
    private static bool ContainsProcessLevelSideEffect(IReadOnlyList<SideEffectKind> sideEffects)
    {
        foreach (var kind in sideEffects)
        {
            if (kind is SideEffectKind.ExternalNetwork or SideEffectKind.ProcessExecution)
            {
                return true;
            }
        }

        return false;
    }
}
