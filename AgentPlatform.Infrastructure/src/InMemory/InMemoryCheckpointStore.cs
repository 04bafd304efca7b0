using System.Collections.Concurrent;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Infrastructure.InMemory;

/// <summary>
/// Test/dev <see cref="ICheckpointStore"/> — latest snapshot per task only, no history kept.
/// </summary>
public sealed class InMemoryCheckpointStore : ICheckpointStore
{
    private readonly ConcurrentDictionary<TaskId, AgentState> _latest = new();

    public Task SaveAsync(AgentState state, CancellationToken ct)
    {
        // Compare-and-set per task, never read-then-write: a duplicated or competing checkpoint
        // must not move the snapshot backwards.
        _latest.AddOrUpdate(
            state.TaskId,
            state,
            (_, existing) => state.Version > existing.Version
                ? state
                : throw new CheckpointConflictException(
                    $"Optimistic concurrency violation: checkpoint v{state.Version} does not advance stored v{existing.Version}."));

        return Task.CompletedTask;
    }

    public Task<AgentState?> GetLatestAsync(TaskId taskId, CancellationToken ct) =>
        Task.FromResult(_latest.TryGetValue(taskId, out var state) ? state : null);
}
