using AgentPlatform.Abstractions;

namespace AgentPlatform.Orchestration;

/// <summary>
/// Stores tasks and their status so that they can be tracked, retried and resumed.
/// </summary>
public interface ITaskLifecycleStore
{
    Task<AgentTaskStatus?> GetStatusAsync(TaskId taskId, CancellationToken ct);
    Task<AgentTask?> GetAsync(TaskId taskId, CancellationToken ct);
    /// <summary>
    /// Overwrites the stored status. The attempt count is kept separately and changed only through
    /// IncrementAttemptsAsync.
    /// </summary>
    Task SetStatusAsync(TaskId taskId, AgentTaskStatus status, CancellationToken ct);
    // Atomically increments and returns new count.
    Task<int> IncrementAttemptsAsync(TaskId taskId, CancellationToken ct);
    // Persists the task plus an initial status in one step (upsert by task id).
    Task UpsertAsync(AgentTask task, AgentTaskStatus status, CancellationToken ct);
    // An earlier task carrying the same non-empty idempotency key.
    Task<TaskId?> FindByIdempotencyKeyAsync(
        AgentId agentId, string idempotencyKey, CancellationToken ct);
    // Tasks still in a non-terminal status - used on boot to resume.
    Task<IReadOnlyList<AgentTask>> GetResumableAsync(CancellationToken ct);
}

/// <summary>
/// Tells whether a join waits for all of its branches or only one.
/// </summary>
public enum JoinMode { All, Any }
