/*
 * Checks a proposed plan against the task's charter and tools without calling any model, filling
 * parallel lists of findings and suggested revisions. CritiqueAsync walks the steps once. It
 * tracks whether a write has been seen and whether a read or validate step comes after it, then
 * runs a keyword check against the goal. The plan is approved only when it has no findings;
 * otherwise its score drops by a quarter per finding.
 */
using AgentPlatform.Abstractions;

namespace AgentPlatform.Domain;

/// <summary>
/// A structural <see cref="IPlanCritic"/>: deterministic, zero model calls,
/// tests reproducible without API keys. Catches loops and invalid plans
/// before any tool executes.
///
/// Kept deliberately small and auditable.
/// </summary>
public sealed class StructuralPlanCritic : IPlanCritic
{
    private const string CriticName = "structural";

    /// <inheritdoc />
    public Task<PlanCritique> CritiqueAsync(
        AgentTask task,
        AgentCharter charter,
        AgentPlan plan,
        IReadOnlyList<ToolDefinition> availableTools,
        CancellationToken cancellationToken)
    {
        var findings = new List<string>();
        var revisions = new List<string>();

        // An empty plan returns at once with score 0, so none of the later checks run on it.
        if (plan.Steps.Count == 0)
        {
            findings.Add("empty-plan: the plan has no steps");
            revisions.Add("add at least one concrete, verifiable step");
            return Task.FromResult(new PlanCritique(false, 0, findings, revisions, CriticName));
        }

        if (plan.Steps.Count > charter.Budget.MaxSteps)
        {
            findings.Add($"oversized-plan: {plan.Steps.Count} steps exceed the step budget of {charter.Budget.MaxSteps}");
            revisions.Add("shorten the plan or split the task");
        }

        // Tool names match ordinally, so a step naming "Echo" does not match an available "echo".
        var toolNames = availableTools.Select(t => t.Name).ToHashSet(StringComparer.Ordinal);
        var hasWriteStep = false;
        var hasVerificationStep = false;

        for (var index = 0; index < plan.Steps.Count; index++)
        {
            var step = plan.Steps[index];
            if (step.ToolName is { } referenced)
            {
                // The forbidden check wins over availability, so a forbidden tool is reported only
                // as forbidden, never also as unknown. A tool named in the charter's allowed tools
                // passes even if it has no available definition.
                if (charter.ForbiddenActions.Contains(referenced))
                {
                    findings.Add($"forbidden-tool: step {index + 1} plans to use forbidden action '{referenced}'");
                    revisions.Add($"remove the step using '{referenced}'");
                }
                else if (!toolNames.Contains(referenced) && !charter.AllowedTools.Contains(referenced))
                {
                    findings.Add($"unknown-tool: step {index + 1} references unavailable tool '{referenced}'");
                    revisions.Add($"use one of: {string.Join(", ", toolNames)}");
                }

                if (availableTools.Any(t => t.Name == referenced && t.Operation is ToolOperation.Write or ToolOperation.RequestApproval))
                {
                    hasWriteStep = true;
                }

                // Verification counts only once a write has been seen, so a read placed before
                // every write does not satisfy it. A tool name with both write and read
                // definitions sets both flags in the same step.
                if (hasWriteStep && availableTools.Any(t => t.Name == referenced && t.Operation is ToolOperation.Read or ToolOperation.Validate))
                {
                    hasVerificationStep = true;
                }
            }

            // Only neighbouring steps are compared, so steps A, B, A raise no repetition finding.
            if (index > 0 && StepsEqual(plan.Steps[index - 1], step))
            {
                findings.Add($"repetition: step {index + 1} duplicates step {index}");
                revisions.Add("remove the duplicate step");
            }
        }

        if (hasWriteStep && !hasVerificationStep)
        {
            findings.Add("write-without-verification: the plan writes but never plans to verify the result");
            revisions.Add("add a read/verification step after the write");
        }

        // Goal alignment: at least one substantive word of the goal or its
        // success criteria must appear in the plan text, otherwise the plan is
        // drifting. Deliberately lenient: keyword overlap, not semantics.
        if (!SharesKeywordWithGoal(plan, task.Goal))
        {
            findings.Add("goal-drift: the plan does not reference the goal");
            revisions.Add("tie the plan steps back to the stated goal");
        }

        var isApproved = findings.Count == 0;
        // Each finding costs 0.25, with a floor of 0: two findings give 0.5, and four or more give
        // 0.
        var score = isApproved ? 1d : Math.Max(0, 1 - 0.25 * findings.Count);
        return Task.FromResult(new PlanCritique(isApproved, score, findings, revisions, CriticName));
    }

    private static bool StepsEqual(AgentPlanStep a, AgentPlanStep b)
    {
        // Descriptions compare case-insensitively but tool names exactly, and two null tool names
        // count as equal.
        return string.Equals(a.Description, b.Description, StringComparison.OrdinalIgnoreCase)
               && a.ToolName == b.ToolName;
    }

    private static bool SharesKeywordWithGoal(AgentPlan plan, AgentGoal goal)
    {
        var goalWords = Keywords(goal.Description)
            .Concat(goal.SuccessCriteria.SelectMany(Keywords))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A goal with no word longer than three characters leaves nothing to match, so the check
        // passes.
        if (goalWords.Count == 0)
        {
            return true;
        }

        var planWords = Keywords(plan.Rationale + " " + string.Join(" ", plan.Steps.Select(s => s.Description)));
        return planWords.Any(goalWords.Contains);
    }

    private static IEnumerable<string> Keywords(string text)
    {
        foreach (var raw in text.Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries))
        {
            // Non-alphanumeric characters are dropped before the length test. "build." becomes
            // "build", while "fix" and "the" are too short to count.
            var word = new string(raw.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
            if (word.Length > 3)
            {
                yield return word;
            }
        }
    }
}
