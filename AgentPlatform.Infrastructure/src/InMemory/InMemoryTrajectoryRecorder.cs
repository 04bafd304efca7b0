/*
 * Memory-only implementations of the platform's trajectory, audit, approval, tool-result, locking,
 * artifact, queue and task-lifecycle interfaces. Each class keeps its state in its own concurrent
 * collection and answers mostly with already-completed tasks. Trajectory events are stamped with a
 * recorder-wide sequence number. Approvals expire lazily when read after 24 hours and are decided
 * by compare-and-swap, so only one decision is stored. Lock releasers remove their entry from the
 * owning service's dictionary. The lifecycle store needs UpsertAsync for a task before
 * SetStatusAsync or IncrementAttemptsAsync, which throw for unknown tasks.
 */
using System.Collections.Concurrent;
using AgentPlatform.Abstractions;
using AgentPlatform.Orchestration;

namespace AgentPlatform.Infrastructure.InMemory;

/// <summary>Thread-safe in-process trajectory recorder.</summary>
public sealed class InMemoryTrajectoryRecorder : ITrajectoryRecorder
{
    /// <summary>
    /// The dictionary protects the map, but each List is not thread-safe, so every add and every
    /// copy locks on that list itself.
    /// </summary>
    private readonly ConcurrentDictionary<TaskId, List<TrajectoryEvent>> _events = new();
    /// <summary>
    /// One counter serves all tasks, so sequence numbers are unique across the recorder and start
    /// at 1 for the first event.
    /// </summary>
    private long _sequence;

    public Task RecordAsync(TrajectoryEvent trajectoryEvent, CancellationToken ct)
    {
        // The with expression builds a new record, so the caller's event keeps its own Sequence
        // value.
        var stamped = trajectoryEvent with { Sequence = Interlocked.Increment(ref _sequence) };
        // Under a race the factory may run twice, but only one list is stored and handed back to
        // every caller.
        var list = _events.GetOrAdd(trajectoryEvent.TaskId, _ => new List<TrajectoryEvent>());
        lock (list)
        {
            list.Add(stamped);
        }

        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<TrajectoryEvent>> GetAsync(TaskId taskId, CancellationToken ct)
    {
        if (!_events.TryGetValue(taskId, out var list))
        {
            // An unknown task yields an empty list rather than null.
            return Task.FromResult<IReadOnlyList<TrajectoryEvent>>(Array.Empty<TrajectoryEvent>());
        }

        lock (list)
        {
            // A copy is taken under the lock, so callers can enumerate it while new events are
            // appended.
            return Task.FromResult<IReadOnlyList<TrajectoryEvent>>(list.ToList());
        }
    }
}

/// <summary>Append-only in-memory audit log.</summary>
public sealed class InMemoryAuditLog : IAuditLog
{
    /// <summary>
    /// The queue keeps append order and nothing is ever removed.
    /// </summary>
    private readonly ConcurrentQueue<AuditEvent> _events = new();

    /// <summary>
    /// Each read copies the queue as it stands at that moment.
    /// </summary>
    public IReadOnlyList<AuditEvent> All => _events.ToList();

    public Task AppendAsync(AuditEvent auditEvent, CancellationToken ct)
    {
        _events.Enqueue(auditEvent);
        return Task.CompletedTask;
    }

    /// <summary>
    /// This scans every event ever appended and returns matches in append order.
    /// </summary>
    public Task<IReadOnlyList<AuditEvent>> GetForTaskAsync(TaskId taskId, CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<AuditEvent>>(_events.Where(e => e.TaskId == taskId).ToList());
}

/// <summary>In-memory approval service.</summary>
public sealed class InMemoryApprovalService : IApprovalService
{
    private readonly TimeProvider _clock;
    private readonly ConcurrentDictionary<ApprovalId, ApprovalRequest> _approvals = new();

    public InMemoryApprovalService(TimeProvider timeProvider) => _clock = timeProvider;

    public Task<ApprovalRequest> RequestAsync(
        TaskId taskId,
        AgentId agentId,
        ProposalId proposalId,
        string summary,
        RiskAssessment risk,
        string snapshotDigest,
        CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        // For example, a request made at 10:00 UTC expires at 10:00 the next day. A read at
        // exactly that instant already counts as expired, because the check uses <=.
        var request = new ApprovalRequest(
            ApprovalId.New(),
            taskId,
            agentId,
            proposalId,
            summary,
            risk,
            now,
            now.AddHours(24),
            ApprovalStatus.Pending,
            null,
            null,
            snapshotDigest);

        // Each ApprovalId.New() is fresh, so this indexer adds an entry rather than replacing one.
        _approvals[request.Id] = request;
        return Task.FromResult(request);
    }

    public Task<ApprovalRequest?> GetAsync(ApprovalId id, CancellationToken ct)
    {
        _approvals.TryGetValue(id, out var request);
        if (request is not null && request.Status == ApprovalStatus.Pending && request.ExpiresAt <= _clock.GetUtcNow())
        {
            // Only the pending request read above is replaced; a decision stored meanwhile stays.
            var expired = request with { Status = ApprovalStatus.Expired };
            // When the swap loses a race, the value stored now is returned instead of the stale
            // expired copy.
            request = _approvals.TryUpdate(id, expired, request) ? expired : _approvals.GetValueOrDefault(id);
        }

        return Task.FromResult(request);
    }

    public async Task<Result<ApprovalRequest>> DecideAsync(
        ApprovalId id, bool approved, string decidedBy, string note, CancellationToken ct)
    {
        // Reading through GetAsync applies expiry first, so a past-due request fails as not
        // pending with status Expired.
        var current = await GetAsync(id, ct).ConfigureAwait(false);
        if (current is null)
        {
            return Result<ApprovalRequest>.Failure("approval.not_found", $"approval {id} does not exist");
        }

        if (current.Status != ApprovalStatus.Pending)
        {
            return Result<ApprovalRequest>.Failure("approval.not_pending", $"approval {id} is {current.Status}");
        }

        var updated = current with
        {
            Status = approved ? ApprovalStatus.Approved : ApprovalStatus.Rejected,
            DecidedBy = decidedBy,
            DecisionNote = note
        };

        // The swap succeeds only if the entry still equals the value read above, so of two
        // concurrent deciders exactly one wins and the other gets not_pending.
        return _approvals.TryUpdate(id, updated, current)
            ? Result<ApprovalRequest>.Success(updated)
            : Result<ApprovalRequest>.Failure("approval.not_pending", $"approval {id} was decided concurrently");
    }

    /// <summary>
    /// Expiry is applied only on reads by id, so past-due requests still stored as Pending appear
    /// here.
    /// </summary>
    public Task<IReadOnlyList<ApprovalRequest>> GetPendingAsync(CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<ApprovalRequest>>(
            _approvals.Values.Where(a => a.Status == ApprovalStatus.Pending).ToList());

    public Task<ApprovalRequest?> FindByProposalAsync(ProposalId proposalId, CancellationToken ct)
    {
        // The newest request wins, and equal RequestedAt values are ordered by the higher
        // Id.Value. The follow-up GetAsync then applies expiry to it.
        var latest = _approvals.Values
            .Where(a => a.ProposalId == proposalId)
            .OrderByDescending(a => a.RequestedAt)
            .ThenByDescending(a => a.Id.Value)
            .FirstOrDefault();
        return latest is null ? Task.FromResult<ApprovalRequest?>(null) : GetAsync(latest.Id, ct);
    }
}

/// <summary>In-memory tool execution idempotency record.</summary>
public sealed class InMemoryToolExecutionStore : IToolExecutionStore
{
    /// <summary>
    /// TryAdd keeps the first result per proposal; later results for the same proposal are ignored.
    /// </summary>
    private readonly ConcurrentDictionary<ProposalId, ToolExecutionResult> _results = new();

    /// <summary>
    /// The spread copies the values at the moment of reading.
    /// </summary>
    public IReadOnlyList<ToolExecutionResult> Results => [.. _results.Values];

    public Task<ToolExecutionResult?> GetAsync(ProposalId proposalId, CancellationToken ct) =>
        Task.FromResult(_results.TryGetValue(proposalId, out var result) ? result : null);

    public Task RecordAsync(TaskId taskId, AgentId agentId, ToolExecutionResult result, CancellationToken ct)
    {
        _results.TryAdd(result.ProposalId, result);
        return Task.CompletedTask;
    }
}

/// <summary>In-process resource lock registry.</summary>
public sealed class InMemoryResourceLockService : IResourceLockService
{
    /// <summary>
    /// An entry's presence means the resource is held; the value records the holder.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskId> _locks = new();

    public Task<IAsyncDisposable?> TryAcquireAsync(string resource, TaskId holder, CancellationToken ct)
    {
        // There is no waiting or re-entry: a request from the current holder for the same resource
        // also gets null.
        if (!_locks.TryAdd(resource, holder))
        {
            return Task.FromResult<IAsyncDisposable?>(null);
        }

        return Task.FromResult<IAsyncDisposable?>(new Releaser(_locks, resource));
    }

    private sealed class Releaser(ConcurrentDictionary<string, TaskId> locks, string resource) : IAsyncDisposable
    {
        public ValueTask DisposeAsync()
        {
            // Deleting the entry lets the next TryAcquireAsync for this resource succeed.
            locks.TryRemove(resource, out _);
            return ValueTask.CompletedTask;
        }
    }
}

/// <summary>In-memory content-addressed artifact store.</summary>
public sealed class InMemoryArtifactStore : IArtifactStore
{
    private readonly ConcurrentDictionary<ArtifactId, (byte[] Bytes, ArtifactReference Ref)> _artifacts = new();

    public Task<ArtifactReference> PutAsync(ReadOnlyMemory<byte> content, string mediaType, string description, CancellationToken ct)
    {
        // The bytes are copied so later changes to the caller's buffer cannot alter stored content
        // or its hash.
        var bytes = content.ToArray();
        // Every put gets a new id, so identical content stored twice gives two ids with the same
        // hash.
        var reference = new ArtifactReference(
            ArtifactId.New(),
            Domain.ContentHash.Compute(bytes),
            mediaType,
            bytes.Length,
            description);

        _artifacts[reference.Id] = (bytes, reference);
        return Task.FromResult(reference);
    }

    public Task<ReadOnlyMemory<byte>?> GetAsync(ArtifactId id, CancellationToken ct) =>
        Task.FromResult(_artifacts.TryGetValue(id, out var entry) ? (ReadOnlyMemory<byte>?)entry.Bytes : null);
}

/// <summary>Unbounded in-memory task queue over an async channel.</summary>
public sealed class InMemoryTaskQueue : ITaskQueue
{
    /// <summary>
    /// Because the channel is unbounded, writes never wait for space.
    /// </summary>
    private readonly System.Threading.Channels.Channel<AgentTask> _channel =
        System.Threading.Channels.Channel.CreateUnbounded<AgentTask>();

    public Task EnqueueAsync(AgentTask task, CancellationToken ct) =>
        _channel.Writer.WriteAsync(task, ct).AsTask();

    public async Task<AgentTask?> DequeueAsync(CancellationToken ct)
    {
        try
        {
            return await _channel.Reader.ReadAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Null signals that the wait was cancelled; the exception does not reach the caller.
            return null;
        }
    }
}

/// <summary>In-process task lifecycle store.</summary>
public sealed class InMemoryTaskLifecycleStore : ITaskLifecycleStore
{
    private readonly ConcurrentDictionary<TaskId, Entry> _tasks = new();

    /// <summary>
    /// Entries are immutable, so each update swaps in a whole new record.
    /// </summary>
    private sealed record Entry(AgentTask Task, AgentTaskStatus Status, int Attempts);

    public Task<AgentTaskStatus?> GetStatusAsync(TaskId taskId, CancellationToken ct) =>
        Task.FromResult(_tasks.TryGetValue(taskId, out var entry) ? (AgentTaskStatus?)entry.Status : null);

    public Task<AgentTask?> GetAsync(TaskId taskId, CancellationToken ct) =>
        Task.FromResult(_tasks.TryGetValue(taskId, out var entry) ? entry.Task : null);

    public Task SetStatusAsync(TaskId taskId, AgentTaskStatus status, CancellationToken ct)
    {
        // For a missing task the add factory throws InvalidOperationException out of AddOrUpdate,
        // and nothing is inserted.
        _tasks.AddOrUpdate(
            taskId,
            _ => throw new InvalidOperationException($"Task {taskId} not found."),
            (_, entry) => entry with { Status = status });
        return Task.CompletedTask;
    }

    /// <summary>
    /// This returns the new count; an entry with 2 attempts yields 3. Under contention the update
    /// may rerun, but always from the entry it replaces.
    /// </summary>
    public Task<int> IncrementAttemptsAsync(TaskId taskId, CancellationToken ct) =>
        Task.FromResult(
            _tasks.AddOrUpdate(
                taskId,
                _ => throw new InvalidOperationException($"Task {taskId} not found."),
                (_, entry) => entry with { Attempts = entry.Attempts + 1 }).Attempts);

    /// <summary>
    /// New entries start at 0 attempts, and an update keeps the existing count.
    /// </summary>
    public Task UpsertAsync(AgentTask task, AgentTaskStatus status, CancellationToken ct)
    {
        _tasks.AddOrUpdate(
            task.Id,
            _ => new Entry(task, status, 0),
            (_, entry) => entry with { Task = task, Status = status });
        return Task.CompletedTask;
    }

    /// <summary>
    /// This is a linear scan that returns the first match found in enumeration order, or null if
    /// nothing matches.
    /// </summary>
    public Task<TaskId?> FindByIdempotencyKeyAsync(AgentId agentId, string idempotencyKey, CancellationToken ct)
    {
        foreach (var entry in _tasks.Values)
        {
            if (entry.Task.AssignedAgent == agentId && entry.Task.IdempotencyKey == idempotencyKey)
            {
                return Task.FromResult<TaskId?>(entry.Task.Id);
            }
        }

        return Task.FromResult<TaskId?>(null);
    }

    /// <summary>
    /// Only tasks in Pending, Running, Blocked or AwaitingApproval count as resumable.
    /// </summary>
    public Task<IReadOnlyList<AgentTask>> GetResumableAsync(CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<AgentTask>>(
            _tasks.Values
                .Where(e => e.Status is AgentTaskStatus.Pending or AgentTaskStatus.Running or AgentTaskStatus.Blocked or AgentTaskStatus.AwaitingApproval)
                .Select(e => e.Task)
                .ToList());
}
