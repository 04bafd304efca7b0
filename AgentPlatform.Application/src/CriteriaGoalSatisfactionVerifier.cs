using AgentPlatform.Abstractions;
using Microsoft.Extensions.Options;

namespace AgentPlatform.Application;

/// <summary>
/// Structured verification strategy ("criteria"; see <see cref="GoalVerificationOptions"/>).
///
/// Every <see cref="AgentGoal.Criteria"/> entry is dispatched to the registered
/// <see cref="IGoalCriterionEvaluator"/> for its <see cref="GoalCriterion.Check"/> type;
/// required criteria must end in a passing verdict. Evaluators read only
/// <c>AgentState.ActionHistory</c>, so a satisfied goal is re-verifiable from its replay trace.
/// </summary>
/// <remarks>
/// <para>
/// Criteria-only model: a goal that declares no criteria is delegated to
/// <see cref="Fallback"/> (the heuristic verifier) so agents and tasks without structured
/// criteria behave exactly as before. In <see cref="GoalVerificationOptions.Strict"/> mode a
/// goal with no structured criteria but with free-text criteria fails instead of falling back.
/// </para>
/// <para>
/// Free-text <see cref="AgentGoal.SuccessCriteria"/> entries are tracked but — being
/// unverifiable without an LLM — fail verification under strict mode (so such a flagged goal
/// can only succeed through explicit approval) and are delegated to <see cref="Fallback"/>
/// under the default mode. Register this verifier in place of
/// <see cref="HeuristicGoalSatisfactionVerifier"/>, which stays the built-in fallback.
/// </para>
/// </remarks>
public sealed class CriteriaGoalSatisfactionVerifier : IGoalSatisfactionVerifier
{
    private readonly Dictionary<string, IGoalCriterionEvaluator> _evaluators;
    private readonly bool _strict;

    public CriteriaGoalSatisfactionVerifier(IEnumerable<IGoalCriterionEvaluator> evaluators, IOptions<GoalVerificationOptions> options)
    {
        _evaluators = new Dictionary<string, IGoalCriterionEvaluator>(StringComparer.Ordinal);
        foreach (var evaluator in evaluators)
        {
            // A later evaluator for the same check replaces an earlier one.
            _evaluators[evaluator.Check] = evaluator;
        }

        _strict = options.Value.Strict;
    }

    /// <summary>
    /// Undefined-criteria and free-text handling is delegated to this verifier. Defaults to
    /// <see cref="HeuristicGoalSatisfactionVerifier"/>; must not be another
    /// <see cref="CriteriaGoalSatisfactionVerifier"/>.
    /// </summary>
    public IGoalSatisfactionVerifier Fallback { get; init; } = new HeuristicGoalSatisfactionVerifier();

    public async Task<GoalSatisfaction> VerifyAsync(AgentTask task, AgentState state, CancellationToken cancellationToken)
    {
        var goal = task.Goal;
        var criteria = goal.Criteria ?? Array.Empty<GoalCriterion>();
        // Without structured criteria the fallback decides alone, except in strict mode when
        // free-text criteria exist; that case continues so the strict failure below applies.
        if (criteria.Count == 0 && !(_strict && goal.SuccessCriteria.Count > 0))
        {
            return await Fallback.VerifyAsync(task, state, cancellationToken).ConfigureAwait(false);
        }

        var results = new List<CriterionResult>(criteria.Count);
        var reasons = new List<string>();
        var unmetRequired = 0;

        foreach (var criterion in criteria)
        {
            // An unregistered check yields Unknown instead of throwing, so a required criterion
            // with an unknown check counts as unmet.
            var verdict = _evaluators.TryGetValue(criterion.Check, out var evaluator)
                ? await evaluator.EvaluateAsync(task, state, criterion, cancellationToken).ConfigureAwait(false)
                : new CriterionResult(criterion.Id, CriterionVerdict.Unknown, $"no evaluator for check '{criterion.Check}'");
            results.Add(verdict);

            // NotApplicable passes only when the criterion sets allowNotApplicable to "true" in
            // any case; Fail and Unknown never pass.
            var passed = verdict.Verdict == CriterionVerdict.Pass
                || (verdict.Verdict == CriterionVerdict.NotApplicable
                    && string.Equals(criterion.Parameter("allowNotApplicable"), "true", StringComparison.OrdinalIgnoreCase));

            // Optional criteria are still evaluated and recorded in results, but never block
            // satisfaction or add reasons.
            if (criterion.Required && !passed)
            {
                unmetRequired++;
                reasons.Add($"criterion '{criterion.Id}' {CamelCase(verdict.Verdict)}: {verdict.Detail}");
            }
        }

        // Free-text entries cannot be measured without an LLM. Fail under strict mode (only an
        // approval bypasses it); otherwise delegate to the fallback, whose reasons are added
        // when it is not satisfied.
        if (goal.SuccessCriteria.Count > 0)
        {
            if (_strict)
            {
                reasons.Add("free-text success criteria cannot be verified (strict mode): "
                    + string.Join("; ", goal.SuccessCriteria));
            }
            else
            {
                // In default mode the fallback result matters only through its reasons; its score
                // is ignored, and an unsatisfied fallback fails the goal even when every
                // structured criterion passed.
                var fallback = await Fallback.VerifyAsync(task, state, cancellationToken).ConfigureAwait(false);
                if (!fallback.Satisfied)
                {
                    reasons.AddRange(fallback.Reasons);
                }
            }
        }

        var requiredTotal = criteria.Count(c => c.Required);
        if (reasons.Count > 0)
        {
            // Score is the share of required criteria that passed, e.g. 3 required with 1 unmet
            // gives 2/3. With no required criteria a failure scores 0.0, even when the only
            // reasons come from free text or the fallback.
            var score = requiredTotal > 0 ? (double)(requiredTotal - unmetRequired) / requiredTotal : 0.0;
            return new GoalSatisfaction(false, score, reasons, results);
        }

        return new GoalSatisfaction(true, 1.0, new[] { $"all {requiredTotal} required criteria satisfied" }, results);
    }

    /// <summary>
    /// Renders the verdict name in camel case, so Unknown becomes "unknown" and NotApplicable
    /// "notApplicable" in reason text.
    /// </summary>
    private static string CamelCase(CriterionVerdict verdict)
        => System.Text.Json.JsonNamingPolicy.CamelCase.ConvertName(verdict.ToString());
}
