using AgentPlatform.Abstractions;

namespace AgentPlatform.Domain;

/// <summary>
/// Deterministic escalation-signal evaluation. Like budgets, none of this is
/// delegated to a model — the model's own escalate decision is one of many
/// inputs, never the sole authority.
/// </summary>
public sealed class EscalationEvaluator
{
    /// <summary>
    /// Evaluates triggers in a fixed, deterministic priority order:
    /// budget exhaustion first (so an agent can never spend past a budget
    /// merely by declining to escalate), then loop/stagnation, then the
    /// model's own escalate decision, then charter-configured thresholds.
    /// </summary>
    public EscalationTrigger? Evaluate(
        AgentDecision decision,
        AgentCharter charter,
        BudgetCheck budget,
        int consecutiveFailures,
        bool loopDetected,
        bool stagnationDetected)
    {
        // Order sets priority: the first matching trigger is returned and later ones are not
        // reported.
        if (budget.IsExhausted)
        {
            return EscalationTrigger.BudgetExhausted;
        }

        if (loopDetected)
        {
            return EscalationTrigger.LoopDetected;
        }

        // Stagnation is reported under the same trigger as a loop.
        if (stagnationDetected)
        {
            return EscalationTrigger.LoopDetected;
        }

        if (decision.ShouldEscalate || decision.Kind == DecisionKind.Escalate)
        {
            return EscalationTrigger.ExplicitOperatorRequest;
        }

        // Rules are tried in charter order and the first crossed one wins.
        foreach (var rule in charter.EscalationRules)
        {
            var crossed = rule.Trigger switch
            {
                EscalationTrigger.LowConfidenceHighImpact => decision.Confidence < rule.Threshold,
                EscalationTrigger.NovelSituation => decision.Novelty > rule.Threshold,
                EscalationTrigger.SecurityOrPolicyRisk => decision.EstimatedRisk > rule.Threshold,
                EscalationTrigger.RepeatedFailures => consecutiveFailures >= rule.Threshold,
                _ => false,
            };

            if (crossed)
            {
                return rule.Trigger;
            }
        }

        return null;
    }
}
