/*
 * Keeps each recorded task, agent and usage triple in a lock-guarded in-memory list, and hands
 * readers copies rather than the live list.
 */
using AgentPlatform.Abstractions;

namespace AgentPlatform.ModelRuntime;

/// <summary>Keeps recorded model usage in memory.</summary>
public sealed class InMemoryModelUsageRecorder : IModelUsageRecorder
{
    private readonly List<(TaskId TaskId, AgentId AgentId, ModelUsage Usage)> _records = [];
    private readonly Lock _lock = new();

    public IReadOnlyList<(TaskId TaskId, AgentId AgentId, ModelUsage Usage)> Records
    {
        // Copying under the lock lets callers enumerate while other threads keep recording.
        get { using (_lock.EnterScope()) return _records.ToList(); }
    }

    public Task RecordAsync(TaskId taskId, AgentId agentId, ModelUsage usage, CancellationToken ct)
    {
        using (_lock.EnterScope())
        {
            _records.Add((taskId, agentId, usage));
        }

        // Completes synchronously and never checks the cancellation token.
        return Task.CompletedTask;
    }
}
