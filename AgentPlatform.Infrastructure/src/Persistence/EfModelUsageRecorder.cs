/*
 * Appends one usage row per model call, with token counts, latency, schema retries and optional
 * adapter, and saves it straight away. The timestamp comes from the system clock rather than an
 * injected TimeProvider.
 */
using AgentPlatform.Abstractions;

namespace AgentPlatform.Infrastructure.Persistence;

/// <summary>Database-backed usage recorder.</summary>
public sealed class EfModelUsageRecorder : IModelUsageRecorder
{
    private readonly AgentPlatformDbContext _db;
    public EfModelUsageRecorder(AgentPlatformDbContext db) { _db = db; }

    public async Task RecordAsync(TaskId taskId, AgentId agentId, ModelUsage usage, CancellationToken ct)
    {
        // Latency is stored as fractional milliseconds, and AdapterId stays null when the usage
        // names no adapter.
        _db.ModelUsage.Add(new ModelUsageRow
        {
            TaskId = taskId.Value, AgentId = agentId.Value, ModelId = usage.ModelId.Value, AdapterId = usage.AdapterId?.Value,
            InputTokens = usage.InputTokens, OutputTokens = usage.OutputTokens, LatencyMs = usage.Latency.TotalMilliseconds, SchemaRetries = usage.SchemaRetries,
            At = DateTimeOffset.UtcNow,
        });
        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
    }
}
