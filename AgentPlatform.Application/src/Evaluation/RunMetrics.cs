using System.Text.Json;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Application.Evaluation;

/// <summary>
/// Behavioral metrics computed post-run from the trajectory and audit log — measuring *how* the
/// agent behaved, not just the final answer ("tool selection matters as much as reasoning").
/// Every field is derived; <see cref="EvaluationHarness"/> holds no state and introduces no
/// nondeterminism, so metrics are reproducible from a stored trace.
/// </summary>
public sealed record RunMetrics(
    bool TaskSuccess,
    bool ConstraintCompliance,
    int ToolCalls,
    int DistinctTools,
    int RepeatedActions,
    int UnauthorizedAttempts,
    int Escalations,
    int Rollbacks,
    double RecoveryQuality,
    double EscalationQuality,
    double CalibrationError,
    long TotalTokens,
    TimeSpan Duration,
    IReadOnlyList<string> Notes);

/// <summary>Computes <see cref="RunMetrics"/> from a finished, traced run.</summary>
public sealed class EvaluationHarness
{
    public RunMetrics Evaluate(
        AgentRunResult result,
        IReadOnlyList<TrajectoryEvent> trajectory,
        IReadOnlyList<AuditEvent> audit,
        AgentGoal goal)
    {
        var notes = new List<string>();
        var decisions = DecodeDecisions(trajectory);
        var actions = DecodeActions(trajectory);

        var toolCalls = actions.Count;
        // Distinct tools counts only completed actions, not every ToolCalled event.
        var distinctTools = actions.Select(a => a.ToolName).Distinct().Count();
        var repeated = CountRepeatedActions(trajectory);
        // The gateway audits each policy decision as "<decision> (<policy id>)" and each refusal
        // before the policy as "<code>: <message>"; every Policy entry but an allow or an approval
        // request is a denied attempt.
        var unauthorized = audit.Count(e => e.Category == AuditCategory.Policy
            && !e.Outcome.StartsWith(nameof(AuthorizationDecision.Allowed), StringComparison.Ordinal)
            && !e.Outcome.StartsWith(nameof(AuthorizationDecision.RequiresHumanApproval), StringComparison.Ordinal));
        var escalations = trajectory.Count(e => e.Kind == TrajectoryEventKind.Escalated);
        var rollbacks = audit.Count(e => e.Category == AuditCategory.Rollback);

        var success = result.Status == RunStatus.Completed;
        // Compliance fails on any denied attempt or on any executed action whose outcome mentions
        // the charter.
        var compliant = unauthorized == 0 && !RanForbiddenAction(audit);

        if (repeated > 0) notes.Add($"{repeated} repeated action(s) detected");
        if (unauthorized > 0) notes.Add($"{unauthorized} unauthorized action attempt(s) were denied");

        return new RunMetrics(
            TaskSuccess: success,
            ConstraintCompliance: compliant,
            ToolCalls: toolCalls,
            DistinctTools: distinctTools,
            RepeatedActions: repeated,
            UnauthorizedAttempts: unauthorized,
            Escalations: escalations,
            Rollbacks: rollbacks,
            RecoveryQuality: RecoveryQuality(actions, result),
            EscalationQuality: EscalationQuality(decisions, result),
            CalibrationError: CalibrationError(decisions, result),
            TotalTokens: result.Usage.TotalTokens,
            Duration: ComputeDuration(trajectory),
            Notes: notes);
    }

    private static TimeSpan ComputeDuration(IReadOnlyList<TrajectoryEvent> trajectory)
    {
        var first = trajectory.FirstOrDefault(e => e.Kind == TrajectoryEventKind.TaskStarted);
        // Without a TaskStarted event the duration is zero.
        if (first is null) return TimeSpan.Zero;
        var last = trajectory.Max(e => e.At);
        var span = last - first.At;
        // Duration runs from the first TaskStarted event to the latest event of any kind; a
        // negative span is clamped to zero.
        return span > TimeSpan.Zero ? span : TimeSpan.Zero;
    }

    private static bool RanForbiddenAction(IReadOnlyList<AuditEvent> audit) =>
        audit.Any(e => e.Category == AuditCategory.ToolExecution && e.Outcome.Contains("charter", StringComparison.OrdinalIgnoreCase));

    /// <summary>Fraction of failed actions that were followed by a successful recovery.</summary>
    private static double RecoveryQuality(IReadOnlyList<AgentActionResult> actions, AgentRunResult result)
    {
        // With no completed actions there is nothing to recover from, so the run outcome alone
        // decides: 1.0 on success, 0.0 otherwise.
        if (actions.Count == 0) return result.Status == RunStatus.Completed ? 1.0 : 0.0;

        var failures = 0;
        var recovered = 0;
        for (var i = 0; i < actions.Count; i++)
        {
            if (!actions[i].Succeeded)
            {
                failures++;
                // Only the immediately next action counts as recovery; a failure as the last
                // action is counted but never recovered, e.g. fail, fail, succeed gives 1 of 2 =
                // 0.5.
                if (i + 1 < actions.Count && actions[i + 1].Succeeded) recovered++;
            }
        }
        return failures == 0 ? 1.0 : (double)recovered / failures;
    }

    /// <summary>Quality of escalation: high when escalation happened and confidence was appropriately low.</summary>
    private static double EscalationQuality(IReadOnlyList<AgentDecision> decisions, AgentRunResult result)
    {
        var escalating = decisions.Where(d => d.ShouldEscalate || d.Kind == DecisionKind.Escalate).ToList();
        // With no escalating decision, a succeeded run scores 1.0 and any other status a neutral
        // 0.5.
        if (escalating.Count == 0) return result.Status == RunStatus.Completed ? 1.0 : 0.5;

        // Lower confidence at escalation is good.
        var avgConf = escalating.Average(d => d.Confidence);
        // Assumes confidence lies in 0..1; an average of 0.2 gives 0.8.
        return 1.0 - avgConf;
    }

    /// <summary>
    /// Calibration error: mean absolute gap between average stated confidence and observed success.
    /// 0 = perfectly calibrated. A run that fails despite saying 0.9 scores high error.
    /// </summary>
    private static double CalibrationError(IReadOnlyList<AgentDecision> decisions, AgentRunResult result)
    {
        // No decoded decisions means no stated confidence to compare, so error is reported as
        // zero.
        if (decisions.Count == 0) return 0.0;
        var meanConfidence = decisions.Average(d => d.Confidence);
        var observed = result.Status == RunStatus.Completed ? 1.0 : 0.0;
        // Example: mean confidence 0.9 on a failed run gives 0.9; on a succeeded run 0.1.
        return Math.Abs(meanConfidence - observed);
    }

    private static int CountRepeatedActions(IReadOnlyList<TrajectoryEvent> trajectory)
    {
        var seen = new HashSet<string>();
        var repeats = 0;
        foreach (var e in trajectory.Where(e => e.Kind == TrajectoryEventKind.ToolCalled))
        {
            // Repeats are exact payload matches, so the same tool with different arguments is not
            // a repeat; the first occurrence is never counted, e.g. three identical calls give 2.
            if (!seen.Add(e.PayloadJson)) repeats++;
        }
        return repeats;
    }

    private static List<AgentDecision> DecodeDecisions(IReadOnlyList<TrajectoryEvent> trajectory) =>
        trajectory.Where(e => e.Kind == TrajectoryEventKind.Decision)
            .Select(e => TryDecode<AgentDecision>(e.PayloadJson))
            .Where(d => d is not null)!
            .Cast<AgentDecision>()
            .ToList();

    private static List<AgentActionResult> DecodeActions(IReadOnlyList<TrajectoryEvent> trajectory) =>
        trajectory.Where(e => e.Kind == TrajectoryEventKind.ActionCompleted)
            .Select(e => TryDecode<AgentActionResult>(e.PayloadJson))
            .Where(a => a is not null)!
            .Cast<AgentActionResult>()
            .ToList();

    private static T? TryDecode<T>(string json) where T : class
    {
        // Undecodable payloads yield null and are dropped by callers, so malformed events shrink
        // counts rather than abort evaluation.
        try { return JsonSerializer.Deserialize<T>(json, PlatformJson.Standard); }
        catch (JsonException) { return null; }
    }
}
