/*
 * Exposes one shared tracing source and meter for the agent platform, a fixed set of attribute key
 * strings, and counters and a duration histogram created from that meter. Callers start tagged
 * spans through StartAgentSpan and record metrics either through the two helpers or by calling the
 * instrument properties directly.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;

namespace AgentPlatform.Observability;

/// <summary>
/// Agent-tagged OpenTelemetry: traces, metrics, and log correlation.
/// Every signal can carry agent ID, lineage, model ID, tool call, risk tier,
/// policy result, verification result, and rollback result.
/// </summary>
public static class AgentTelemetry
{
    /// <summary>
    /// Exporters and listeners subscribe by these exact names, so renaming either one stops
    /// collection until the subscriptions are updated to match.
    /// </summary>
    public const string SourceName = "AgentPlatform";
    public const string MeterName = "AgentPlatform";

    public static ActivitySource Source { get; } = new(SourceName);
    public static Meter Meter { get; } = new(MeterName);

    /// <summary>Standard attribute keys for agent platform signals.</summary>
    public static class Tags
    {
        public const string AgentId = "agent.id";
        public const string TaskId = "task.id";
        public const string ParentTaskId = "task.parent_id";
        public const string ModelId = "model.id";
        public const string AdapterId = "model.adapter_id";
        public const string Tool = "tool.name";
        public const string RiskTier = "risk.tier";
        public const string PolicyResult = "policy.result";
        public const string VerificationResult = "verification.result";
        public const string RollbackResult = "rollback.result";
        public const string TokensInput = "model.tokens.input";
        public const string TokensOutput = "model.tokens.output";
        public const string ArtifactHash = "artifact.hash";
    }

    // Metrics
    public static Counter<long> ActionsExecuted { get; } =
        Meter.CreateCounter<long>("agent.actions.executed", description: "tool actions executed");
    public static Counter<long> PolicyDenials { get; } =
        Meter.CreateCounter<long>("agent.policy.denials", description: "actions denied by policy");
    public static Counter<long> Escalations { get; } =
        Meter.CreateCounter<long>("agent.escalations", description: "escalations to the central model");
    public static Counter<long> Rollbacks { get; } =
        Meter.CreateCounter<long>("agent.rollbacks", description: "transactional rollbacks");
    /// <summary>
    /// The unit is declared as "ms", but RecordRunDuration records whatever value it is given, so
    /// callers must convert to milliseconds first.
    /// </summary>
    public static Histogram<double> RunDurationMs { get; } =
        Meter.CreateHistogram<double>("agent.run.duration", "ms", "agent run duration");

    /// <summary>Start a span for an agent task with the standard tags applied.</summary>
    public static Activity? StartAgentSpan(string name, string agentId, string taskId, string? parentTaskId = null)
    {
        // StartActivity returns null when no listener is sampling this source, which is why every
        // later call is null-conditional; the caller owns the returned span and must dispose it to
        // end it.
        var span = Source.StartActivity(name, ActivityKind.Internal);
        span?.SetTag(Tags.AgentId, agentId);
        span?.SetTag(Tags.TaskId, taskId);
        // When parentTaskId is null, the tag is left off entirely, so root tasks carry no
        // task.parent_id attribute.
        if (parentTaskId != null) span?.SetTag(Tags.ParentTaskId, parentTaskId);
        return span;
    }

    /// <summary>
    /// Each call adds exactly 1, with no tags attached.
    /// </summary>
    public static void RecordActionExecuted() => ActionsExecuted.Add(1);
    public static void RecordRunDuration(double milliseconds) => RunDurationMs.Record(milliseconds);
}
