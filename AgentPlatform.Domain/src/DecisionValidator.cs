using AgentPlatform.Abstractions;

namespace AgentPlatform.Domain;

/// <summary>
/// Structural, deterministic validation of an agent's proposed
/// <see cref="AgentDecision"/> before any of it influences execution:
/// fabricated tools, resource-scope violations, malformed paths, and
/// not-in-charter actions are all rejected here.
/// </summary>
public sealed class DecisionValidator
{
    private const int MaxResourceLength = 512;
    private const int MaxJustificationLength = 4000;

    // Plan structure is structurally limited so an unbounded model response
    // cannot inflate context, size a database cell without bound, or waste the
    // entire step budget on plan bookkeeping rather than execution.
    public const int MaxPlanSteps = 32;
    public const int MaxPlanStepLength = 500;

    /// <summary>
    /// Validates against the tools the invoking policy actually makes
    /// available (possibly narrowed below the charter); the charter is
    /// always re-checked in addition.
    /// </summary>
    public Result Validate(
        AgentDecision decision,
        AgentCharter charter,
        IReadOnlyList<ToolDefinition> availableTools)
    {
        // NaN fails InUnitRange, so a missing or malformed score cannot slip past these range
        // checks.
        if (!InUnitRange(decision.Confidence) || !InUnitRange(decision.Novelty) || !InUnitRange(decision.EstimatedRisk))
        {
            return Result.Failure(
                "decision.scalar_out_of_range",
                "confidence, novelty, and estimatedRisk must be within [0, 1]");
        }

        foreach (var update in decision.BeliefUpdates)
        {
            if (string.IsNullOrWhiteSpace(update.Subject))
            {
                return Result.Failure("decision.belief_subject_empty", "belief update subject must not be empty");
            }

            if (!InUnitRange(update.Confidence))
            {
                return Result.Failure("decision.belief_confidence_out_of_range", $"belief '{update.Subject}' confidence must be within [0, 1]");
            }
        }

        // The scalar and belief checks above run before this, for every kind.
        return decision.Kind switch
        {
            DecisionKind.Act => ValidateAct(decision, charter, availableTools),
            DecisionKind.RevisePlan => ValidateRevisePlan(decision),
            DecisionKind.Finish => ValidateTerminal(decision, "finish"),
            DecisionKind.Escalate => ValidateEscalate(decision),
            _ => Result.Failure("decision.unknown_kind", $"unsupported decision kind '{decision.Kind}'"),
        };
    }

    private static Result ValidateAct(AgentDecision decision, AgentCharter charter, IReadOnlyList<ToolDefinition> availableTools)
    {
        if (decision.Action is null)
        {
            return Result.Failure("decision.action_missing", "kind 'act' requires an action proposal");
        }

        var action = decision.Action;
        if (string.IsNullOrWhiteSpace(action.ToolName))
        {
            return Result.Failure("decision.tool_missing", "action proposal must name a tool");
        }

        // A forbidden action is rejected even if its tool is also listed as
        // allowed: the forbidden list is a hard prohibition, not a tool gate.
        if (charter.ForbiddenActions.Contains(action.ToolName)
            || charter.ForbiddenActions.Contains($"{action.ToolName}:{action.Operation}"))
        {
            return Result.Failure("decision.forbidden_action", $"action '{action.ToolName}:{action.Operation}' is forbidden by the agent charter");
        }

        // Charter membership is checked before the available list, so a tool the policy offers but
        // the charter omits is still rejected.
        if (!charter.AllowedTools.Contains(action.ToolName))
        {
            return Result.Failure("decision.tool_not_in_charter", $"tool '{action.ToolName}' is not in the agent charter's allowed tools");
        }

        ToolDefinition? tool = null;
        // The first tool with a matching name wins; later duplicates are ignored.
        foreach (var candidate in availableTools)
        {
            if (candidate.Name == action.ToolName)
            {
                tool = candidate;
                break;
            }
        }

        if (tool is null)
        {
            return Result.Failure("decision.unknown_tool", $"tool '{action.ToolName}' is not registered");
        }

        // The model's declared operation must match the registry, so it cannot relabel a write as
        // a read to lower its risk.
        if (tool.Operation != action.Operation)
        {
            return Result.Failure(
                "decision.operation_mismatch",
                $"tool '{action.ToolName}' is a {tool.Operation} tool; proposal declared {action.Operation}");
        }

        var resourceCheck = ValidateResource(action.Resource, tool);
        if (!resourceCheck.IsSuccess)
        {
            return resourceCheck;
        }

        if (action.Justification.Length > MaxJustificationLength)
        {
            return Result.Failure("decision.justification_too_long", $"justification exceeds {MaxJustificationLength} characters");
        }

        return Result.Success();
    }

    private static Result ValidateResource(string resource, ToolDefinition tool)
    {
        if (string.IsNullOrWhiteSpace(resource))
        {
            return Result.Failure("decision.resource_missing", "action proposal must identify a resource");
        }

        if (resource.Length > MaxResourceLength)
        {
            return Result.Failure("decision.resource_too_long", $"resource exceeds {MaxResourceLength} characters");
        }

        foreach (var c in resource)
        {
            if (char.IsControl(c))
            {
                return Result.Failure("decision.resource_malformed", "resource contains control characters");
            }
        }

        // Any "..", even inside a name such as "a..b", is rejected before the scope glob runs,
        // because "*" in the glob would otherwise accept it.
        if (resource.Contains("..", StringComparison.Ordinal))
        {
            return Result.Failure("decision.resource_malformed", "resource contains a path traversal sequence");
        }

        if (!GlobMatcher.IsMatch(tool.ResourceScopePattern, resource))
        {
            return Result.Failure(
                "decision.resource_out_of_scope",
                $"resource '{resource}' is outside tool scope '{tool.ResourceScopePattern}'");
        }

        return Result.Success();
    }

    private static Result ValidateRevisePlan(AgentDecision decision)
    {
        if (decision.RevisedPlan is null)
        {
            return Result.Failure("decision.plan_missing", "kind 'revisePlan' requires a revised plan");
        }

        if (decision.RevisedPlan.Steps.Count == 0)
        {
            return Result.Failure("decision.plan_empty", "a revised plan must contain at least one step");
        }

        // Plan size is structurally bounded. A single model response can
        // propose at most MaxPlanSteps steps, each with a bounded
        // description: an unbounded response can otherwise inflate the
        // composed context, the persisted plan row, and an Activity.Output
        // cell, and can waste the whole step budget reviewing its own plan.
        if (decision.RevisedPlan.Steps.Count > MaxPlanSteps)
        {
            return Result.Failure("decision.plan_too_long", $"a plan may have at most {MaxPlanSteps} steps (got {decision.RevisedPlan.Steps.Count})");
        }

        // Counted in code points, so a surrogate pair counts once toward the limit.
        if (decision.RevisedPlan.Steps.Any(s => TokenEstimator.CodePointCount(s.Description) > MaxPlanStepLength))
        {
            return Result.Failure("decision.plan_too_long", $"each plan step description must be at most {MaxPlanStepLength} characters");
        }

        if (decision.Action is not null)
        {
            return Result.Failure("decision.unexpected_action", "kind 'revisePlan' must not carry an action");
        }

        return Result.Success();
    }

    private static Result ValidateTerminal(AgentDecision decision, string kind)
    {
        if (decision.Action is not null)
        {
            return Result.Failure("decision.unexpected_action", $"kind '{kind}' must not carry an action");
        }

        return Result.Success();
    }

    private static Result ValidateEscalate(AgentDecision decision)
    {
        if (string.IsNullOrWhiteSpace(decision.EscalationReason))
        {
            return Result.Failure("decision.escalation_reason_missing", "kind 'escalate' requires an escalation reason");
        }

        return ValidateTerminal(decision, "escalate");
    }

    /// <summary>
    /// The pattern test is already false for NaN; the explicit NaN check states the rule outright.
    /// </summary>
    private static bool InUnitRange(double value) => value is >= 0 and <= 1 && !double.IsNaN(value);
}
