using AgentPlatform.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AgentPlatform.Orchestration;

public sealed class OrchestrationOptions
{
    public int MaxAttempts { get; set; } = 3;
    public TimeSpan BaseBackoff { get; set; } = TimeSpan.FromSeconds(2);
    public TimeSpan MaxBackoff { get; set; } = TimeSpan.FromMinutes(2);
    public int CircuitBreakerThreshold { get; set; } = 5;
    public TimeSpan CircuitBreakerCooldown { get; set; } = TimeSpan.FromSeconds(30);
}

/// <summary>
/// Circuit-breaker state. The orchestrator is scoped (one scope per task), so this state lives
/// outside it: one process-wide instance unless a caller injects its own.
/// </summary>
public sealed class OrchestrationCircuitState
{
    internal static readonly OrchestrationCircuitState Shared = new();
    internal readonly Lock Gate = new();
    internal int ConsecutiveFailures;
    internal DateTimeOffset OpenedAt = DateTimeOffset.MinValue;
}

/// <summary>
/// Abstraction over Durable Task Framework concepts: runs an agent task as a durable operation with
/// retries, backoff, persisted status, checkpoint-aware resumption, duplicate suppression, and a
/// lightweight circuit breaker.
/// </summary>
public sealed class DurableTaskOrchestrator
{
    private readonly ILocalAgentRuntime _runtime;
    private readonly ITaskLifecycleStore _store;
    private readonly ITaskTransitionStore _transitions;
    private readonly TimeProvider _clock;
    private readonly ILogger<DurableTaskOrchestrator> _logger;
    private readonly OrchestrationOptions _options;
    private readonly OrchestrationCircuitState _circuit;

    public DurableTaskOrchestrator(
        ILocalAgentRuntime runtime,
        ITaskLifecycleStore lifecycle,
        ITaskTransitionStore transitions,
        TimeProvider timeProvider,
        IOptions<OrchestrationOptions> options,
        ILogger<DurableTaskOrchestrator> logger,
        OrchestrationCircuitState? circuit = null)
    {
        _circuit = circuit ?? OrchestrationCircuitState.Shared;
        _runtime = runtime;
        _store = lifecycle;
        _transitions = transitions;
        _clock = timeProvider;
        _logger = logger;
        _options = options.Value;
    }

    /// <summary>
    /// Register a task durably (Accepted). Duplicate submissions with the same idempotency key
    /// return the existing task id instead of creating a second one. Resumable tasks are re-queued
    /// so an interrupted run can pick up from its last checkpoint.
    /// </summary>
    public async Task<TaskId> AcceptAsync(AgentTask task, CancellationToken ct)
    {
        var existing = await _store.GetStatusAsync(task.Id, ct).ConfigureAwait(false);
        // A task already known by id is never re-created. A terminal task is returned unchanged,
        // and any other status goes back to Accepted.
        if (existing is not null)
        {
            // Resumable (Running at crash time) or Blocked — re-queue it rather than resetting
            // (or dead-ending) its progress.
            if (!IsTerminal(existing.Value)) await _store.SetStatusAsync(task.Id, AgentTaskStatus.Pending, ct).ConfigureAwait(false);
            return task.Id;
        }
        // Scoping happens after the by-id check and before the key lookup, so the stored and
        // searched key is always the scoped one. Tasks without a tenant keep their raw key.
        if (task is { TenantId: { } tenant, IdempotencyKey: { } rawKey })
            task = task with { IdempotencyKey = TenantScopedKey(tenant, rawKey) };

        if (task.IdempotencyKey is { } key)
        {
            // Scoped tenant + agent: the same key from a different client must not alias another tenant's task.
            var byKey = await _store.FindByIdempotencyKeyAsync(task.AssignedAgent, key, ct).ConfigureAwait(false);
            if (byKey is { } found)
            {
                _logger.LogInformation("Task with idempotency key {Key} already accepted as {TaskId}.", key, found);
                return found;
            }
        }

        await _store.UpsertAsync(task, AgentTaskStatus.Pending, ct).ConfigureAwait(false);
        return task.Id;
    }

    /// <summary>
    /// Execute (or resume) a task with bounded retries and backoff.
    /// </summary>
    public async Task<AgentRunResult> ExecuteAsync(AgentTask task, CancellationToken ct)
    {
        if (IsCircuitOpen())
        {
            _logger.LogWarning("Orchestration circuit is open; deferring task {TaskId}.", task.Id);
            // A deferral does not increment the attempt count, so an open circuit never uses up a
            // task's attempts.
            await _store.SetStatusAsync(task.Id, AgentTaskStatus.Pending, ct).ConfigureAwait(false);
            throw new InvalidOperationException("Orchestration circuit breaker is open; try again later.");
        }

        // Persist the attempt count before running, so even a host crash mid-run counts it and a
        // pathological input can't crash-loop the task forever.
        var attempt = await _store.IncrementAttemptsAsync(task.Id, ct).ConfigureAwait(false);
        await _store.SetStatusAsync(task.Id, AgentTaskStatus.Running, ct).ConfigureAwait(false);

        try
        {
            var result = await _runtime.RunAsync(task, ct).ConfigureAwait(false);
            await ApplyTerminalStatusAsync(task, result, ct).ConfigureAwait(false);
            // Any success resets the count, so the breaker tracks consecutive failures across
            // every task run by orchestrators sharing this state.
            RecordSuccess();
            return result;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The caller stopped (a host shutting down): the task stays Running, so it is resumed
            // from its checkpoint on the next start. An operator's cancel is a stored status.
            throw;
        }
        catch (CheckpointConflictException conflict)
        {
            // Another worker wrote the checkpoint first: this attempt stepped aside, not failed.
            // Never overwrite the winner's status or trip the circuit breaker.
            _logger.LogWarning(conflict, "Task {TaskId} is owned by another worker; this attempt stepped aside.", task.Id);
            throw;
        }
        catch (Exception ex)
        {
            RecordFailure();
            _logger.LogError(ex, "Task {TaskId} failed on attempt {Attempt}.", task.Id, attempt);

            // With MaxAttempts 3, attempts 1 and 2 are re-queued and attempt 3 is dead-lettered.
            if (attempt >= _options.MaxAttempts)
            {
                // The token is None here so the final status and transition writes still happen
                // after the caller's token is cancelled.
                await _store.SetStatusAsync(task.Id, AgentTaskStatus.DeadLettered, CancellationToken.None).ConfigureAwait(false);
                await AppendAsync(task.Id, TaskTransitionKind.Failed, $"exhausted {_options.MaxAttempts} attempts: {ex.Message}").ConfigureAwait(false);
                throw;
            }

            await AppendAsync(task.Id, TaskTransitionKind.Retried, $"attempt {attempt} of {_options.MaxAttempts} failed: {ex.Message}").ConfigureAwait(false);
            // This method does not wait before the retry. Scheduling it, for example with
            // BackoffFor, is left to the caller.
            await _store.SetStatusAsync(task.Id, AgentTaskStatus.Pending, CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Decide whether a caller owns execution of an accepted task. Duplicate deliveries (fan-out to
    /// several subscribers) all see the same accepted id; only the one that accepted it — or one that
    /// owns a resumable (non-terminal) copy — proceeds, so the work runs exactly once.
    /// </summary>
    public async Task<bool> ShouldExecuteAsync(AgentTask task, TaskId acceptedId, CancellationToken ct)
    {
        // A task with no stored status, or one whose id differs from the accepted id, is never
        // executed by this caller.
        if (acceptedId != task.Id || await _store.GetStatusAsync(task.Id, ct).ConfigureAwait(false) is not { } status)
            return false;
        return !IsTerminal(status);
    }

    public static bool IsTerminal(AgentTaskStatus status)
        => status is AgentTaskStatus.Completed or AgentTaskStatus.DeadLettered or AgentTaskStatus.Failed or AgentTaskStatus.Cancelled;

    /// <summary>The actual (tenant, client key) pair the orchestrator stores and indexes under.</summary>
    public static string TenantScopedKey(string tenant, string key) => $"t{tenant.Length}:{tenant}:{key}";

    public TimeSpan BackoffFor(int attempt)
    {
        var exponent = Math.Max(0, attempt - 1);
        // The exponent is capped at 16 so the multiplication cannot overflow long for bases under
        // about 163 days. With a 2s base, attempts 1, 2 and 3 wait 2s, 4s and 8s, and attempt 8
        // (256s) is clamped to the 2-minute MaxBackoff.
        return TimeSpan.FromTicks(Math.Min(_options.BaseBackoff.Ticks * (long)Math.Pow(2, Math.Min(exponent, 16)), _options.MaxBackoff.Ticks));
    }

    public async Task<IReadOnlyList<AgentTask>> GetResumableTasksAsync(CancellationToken ct)
        => await _store.GetResumableAsync(ct).ConfigureAwait(false);

    private async Task ApplyTerminalStatusAsync(AgentTask task, AgentRunResult result, CancellationToken ct)
    {
        // RejectedByPolicy, Denied and ToolFailed map to non-terminal statuses, so AcceptAsync can
        // re-queue those tasks later. Unknown run statuses are treated as Failed.
        var status = result.Status switch
        {
            RunStatus.Completed => AgentTaskStatus.Completed,
            RunStatus.RejectedByPolicy => AgentTaskStatus.Blocked,
            RunStatus.WaitingForApproval => AgentTaskStatus.AwaitingApproval,
            RunStatus.Cancelled => AgentTaskStatus.Cancelled,
            RunStatus.Failed => AgentTaskStatus.Failed,
            RunStatus.Denied or RunStatus.ToolFailed => AgentTaskStatus.AwaitingApproval,
            RunStatus.Escalated => AgentTaskStatus.Escalated,
            _ => AgentTaskStatus.Failed,
        };

        // The pipeline may have observed a Cancelled row and returned a resumable
        // (Failed/WaitingForApproval) snapshot. Keep the update but never resurrect a
        // cancelled task — cancel wins regardless of the run's internal status.
        var current = await _store.GetStatusAsync(task.Id, ct).ConfigureAwait(false);
        if (current == AgentTaskStatus.Cancelled)
        {
            _logger.LogWarning("Task {TaskId} was cancelled while running; keeping Cancelled (run ended {Status}).",
                task.Id, result.Status);
            return;
        }
        await _store.SetStatusAsync(task.Id, status, ct).ConfigureAwait(false);
    }

    private bool IsCircuitOpen()
    {
        using (_circuit.Gate.EnterScope())
        {
            // Once the cooldown has passed, the counter is reset to zero, so it takes another full
            // threshold of failures to reopen the circuit.
            if (_circuit.ConsecutiveFailures < _options.CircuitBreakerThreshold)
                return false;
            if (_clock.GetUtcNow() - _circuit.OpenedAt >= _options.CircuitBreakerCooldown)
            {
                _circuit.ConsecutiveFailures = 0;
                return false;
            }
            return true;
        }
    }

    private void RecordSuccess()
    {
        using (_circuit.Gate.EnterScope())
            _circuit.ConsecutiveFailures = 0;
    }

    private void RecordFailure()
    {
        using (_circuit.Gate.EnterScope())
        {
            _circuit.ConsecutiveFailures++;
            // Using == means the open time is stamped only when the threshold is first reached.
            // Further failures from runs already in flight do not extend the cooldown.
            if (_circuit.ConsecutiveFailures == _options.CircuitBreakerThreshold)
                _circuit.OpenedAt = _clock.GetUtcNow();
        }
    }

    private Task AppendAsync(TaskId taskId, TaskTransitionKind kind, string detail)
        => _transitions.AppendAsync(new TaskTransition(taskId, kind, _clock.GetUtcNow(), detail), CancellationToken.None);
}
