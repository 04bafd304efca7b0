using AgentPlatform.Abstractions;

namespace AgentPlatform.Application;

/// <summary>
/// Deterministic, no-LLM criteria evaluators over recorded execution history.
/// They read only <see cref="AgentState.ActionHistory"/> (and the criterion's parameters), so a run is
/// re-verifiable from its replay trace.
/// </summary>
internal static class GoalCriteria
{
    /// <summary>
    /// Shared result for a required parameter that is absent or empty; the verdict is Unknown
    /// rather than Fail, so a malformed criterion reads differently from one whose tool simply has
    /// not succeeded yet.
    /// </summary>
    public static CriterionResult Missing(GoalCriterion criterion, string name)
        => new(criterion.Id, CriterionVerdict.Unknown, $"criterion is missing parameter '{name}'");
}

/// <summary>
/// Satisfied once a tool has succeeded (optionally with a specific operation).
/// Parameters: <c>tool</c> (required), <c>operation</c> (optional).
/// Example: <c>{ "id": "joined", "check": "action-succeeded",
/// "parameters": { "tool": "teams.meetings", "operation": "join" } }</c>.
/// </summary>
public sealed class ActionSucceededEvaluator : IGoalCriterionEvaluator
{
    public string Check => "action-succeeded";

    public Task<CriterionResult> EvaluateAsync(
        AgentTask task, AgentState state, GoalCriterion criterion, CancellationToken ct)
    {
        var tool = criterion.Parameter("tool");
        if (string.IsNullOrEmpty(tool))
        {
            return Task.FromResult(GoalCriteria.Missing(criterion, "tool"));
        }

        // A null operation matches any operation of the tool. An empty string is not null, so it
        // only matches actions whose operation is also empty.
        var operation = criterion.Parameter("operation");
        // Any earlier successful call is enough, and the first match in history order supplies the
        // proposal id in the detail. Tool names compare ordinally and case-sensitively, while the
        // operation compares case-insensitively, so "Join" matches "join".
        var match = state.ActionHistory.FirstOrDefault(a =>
            a.Succeeded
            && a.ToolName == tool
            && (operation is null || string.Equals(a.Operation, operation, StringComparison.OrdinalIgnoreCase)));

        return Task.FromResult(match is not null
            ? new CriterionResult(criterion.Id, CriterionVerdict.Pass, $"'{tool}' succeeded (proposal {match.ProposalId})")
            : new CriterionResult(criterion.Id, CriterionVerdict.Fail, $"no successful '{tool}'{(operation is null ? "" : ":" + operation)} action yet"));
    }
}

/// <summary>
/// Satisfied once a tool's successful output contains a substring — the shape of a
/// "proof" criterion (an id was produced, text was echoed, a file path appeared).
/// Parameters: <c>tool</c> (required), <c>text</c> (required). Ordinal/case-sensitive.
/// </summary>
public sealed class ObservationContainsEvaluator : IGoalCriterionEvaluator
{
    public string Check => "observation-contains";

    public Task<CriterionResult> EvaluateAsync(
        AgentTask task, AgentState state, GoalCriterion criterion, CancellationToken ct)
    {
        var tool = criterion.Parameter("tool");
        if (string.IsNullOrEmpty(tool))
        {
            return Task.FromResult(GoalCriteria.Missing(criterion, "tool"));
        }

        var text = criterion.Parameter("text");
        if (string.IsNullOrEmpty(text))
        {
            return Task.FromResult(GoalCriteria.Missing(criterion, "text"));
        }

        // Only successful actions count, so text in a failed call's output never satisfies the
        // criterion.
        var match = state.ActionHistory.FirstOrDefault(a =>
            a.Succeeded
            && a.ToolName == tool
            && a.Outcome.Contains(text, StringComparison.Ordinal));

        // The detail leaves the searched text out and says only whether it was found.
        return Task.FromResult(match is not null
            ? new CriterionResult(criterion.Id, CriterionVerdict.Pass, $"'{tool}' output contains the text")
            : new CriterionResult(criterion.Id, CriterionVerdict.Fail, $"no successful '{tool}' output contains the text"));
    }
}
