using System.Collections.Concurrent;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Infrastructure.InMemory;

/// <summary>
/// Test/dev <see cref="ITaskTransitionStore"/> — per-task log in append order.
/// </summary>
public sealed class InMemoryTaskTransitionStore : ITaskTransitionStore
{
    private readonly ConcurrentDictionary<TaskId, List<TaskTransition>> _transitions = new();
    private long _sequence;

    public Task AppendAsync(TaskTransition transition, CancellationToken ct)
    {
        // The sequence is global across all tasks, so numbers within one task's log increase but
        // have gaps.
        var log = _transitions.GetOrAdd(transition.TaskId, _ => new List<TaskTransition>());
        // A plain List is not thread-safe; the per-task lock serializes appends with reads of that
        // log. The sequence is taken under it, so a task's log holds its sequences in order.
        lock (log)
        {
            log.Add(transition with { Sequence = Interlocked.Increment(ref _sequence) });
        }

        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<TaskTransition>> GetAsync(TaskId taskId, CancellationToken ct)
    {
        if (!_transitions.TryGetValue(taskId, out var log))
            return Task.FromResult<IReadOnlyList<TaskTransition>>(Array.Empty<TaskTransition>());

        lock (log)
        {
            // A copy is returned under the lock, so callers can enumerate it while further appends
            // go on.
            return Task.FromResult<IReadOnlyList<TaskTransition>>(log.ToList());
        }
    }
}
