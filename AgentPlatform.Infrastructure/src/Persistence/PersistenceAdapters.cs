/*
 * Adapts the platform's persistence interfaces to EF Core: an audit log, a tool execution record
 * keyed by proposal, a byte artifact store and a task lifecycle store. All of them share one
 * injected context, so each SaveChangesAsync also flushes whatever else that context has pending.
 * Values are written into row classes as plain Guids, enum names and JSON text. Reads run without
 * tracking and map rows back through From, Enum.Parse and Json.Deserialize. The task store keeps
 * status and attempt count in the row, so in-flight tasks can be listed again later.
 */
using System.Text.Json;
using AgentPlatform.Abstractions;
using AgentPlatform.Domain;
using AgentPlatform.Orchestration;
using Microsoft.EntityFrameworkCore;

namespace AgentPlatform.Infrastructure.Persistence;

/// <summary>EF-backed append-only audit log.</summary>
public sealed class EfAuditLog : IAuditLog
{
    private readonly AgentPlatformDbContext _db;

    public EfAuditLog(AgentPlatformDbContext db) => _db = db;

    /// <summary>
    /// Only adds rows; nothing in this class updates or deletes an audit entry. Null task or agent
    /// ids are stored as null columns.
    /// </summary>
    public async Task AppendAsync(AuditEvent auditEvent, CancellationToken ct)
    {
        _db.AuditEvents.Add(new AuditEventRow
        {
            Id = auditEvent.Id,
            At = auditEvent.At,
            Category = auditEvent.Category.ToString(),
            TaskId = auditEvent.TaskId?.Value,
            AgentId = auditEvent.AgentId?.Value,
            Action = auditEvent.Action,
            Outcome = auditEvent.Outcome,
            Detail = auditEvent.Detail,
        });
        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<AuditEvent>> GetForTaskAsync(TaskId taskId, CancellationToken ct)
    {
        // Results come back in Sequence order. Events stored with a null task id never match this
        // filter.
        var rows = await _db.AuditEvents.AsNoTracking()
            .Where(a => a.TaskId == taskId.Value)
            .OrderBy(a => a.Sequence)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // Nullable Guid columns map back to null ids, mirroring the ?.Value used when writing.
        return rows.Select(r => new AuditEvent(
            r.Id,
            r.At,
            Enum.Parse<AuditCategory>(r.Category),
            r.TaskId is { } tid ? TaskId.From(tid) : null,
            r.AgentId is { } aid ? AgentId.From(aid) : null,
            r.Action,
            r.Outcome,
            r.Detail)).ToList();
    }
}

/// <summary>EF-backed idempotency record for tool executions.</summary>
public sealed class EfToolExecutionStore : IToolExecutionStore
{
    private readonly AgentPlatformDbContext _db;

    public EfToolExecutionStore(AgentPlatformDbContext db) => _db = db;

    /// <summary>
    /// Returns the result recorded for this proposal, rebuilt from ResultJson, or null when the
    /// proposal has no row.
    /// </summary>
    public async Task<ToolExecutionResult?> GetAsync(ProposalId proposalId, CancellationToken ct)
    {
        var row = await _db.ToolExecutions.AsNoTracking()
            .FirstOrDefaultAsync(t => t.ProposalId == proposalId.Value, ct)
            .ConfigureAwait(false);
        return row is null ? null : Json.Deserialize<ToolExecutionResult>(row.ResultJson);
    }

    public async Task RecordAsync(TaskId taskId, AgentId agentId, ToolExecutionResult result, CancellationToken ct)
    {
        // This pre-check covers an ordinary replay before any insert. Two concurrent callers can
        // both pass it, and the catch below resolves that case.
        if (await _db.ToolExecutions.AnyAsync(t => t.ProposalId == result.ProposalId.Value, ct).ConfigureAwait(false))
        {
            return; // already recorded — idempotent
        }

        var row = new ToolExecutionRow
        {
            ProposalId = result.ProposalId.Value,
            TaskId = taskId.Value,
            AgentId = agentId.Value,
            ToolName = result.ToolName,
            Succeeded = result.Succeeded,
            ResultJson = Json.Serialize(result),
            At = DateTimeOffset.UtcNow,
        };
        _db.ToolExecutions.Add(row);

        try
        {
            await _db.SaveChangesAsync(ct).ConfigureAwait(false);
        }
        catch (DbUpdateException)
        {
            // Only this row is detached, so the context remains usable and other pending changes
            // are kept. Losing the check-then-insert race (a concurrent replay of the same
            // ProposalId was recorded first) is idempotent success; any other failure is thrown.
            _db.Entry(row).State = EntityState.Detached;
            // If the row is still missing, the bare throw rethrows the original DbUpdateException
            // with its stack trace intact.
            if (!await _db.ToolExecutions.AnyAsync(t => t.ProposalId == result.ProposalId.Value, ct).ConfigureAwait(false))
            {
                throw;
            }
        }
    }
}

/// <summary>EF-backed content-addressed artifact store.</summary>
public sealed class EfArtifactStore : IArtifactStore
{
    private readonly AgentPlatformDbContext _db;

    public EfArtifactStore(AgentPlatformDbContext db) => _db = db;

    public async Task<ArtifactReference> PutAsync(ReadOnlyMemory<byte> content, string mediaType, string? description, CancellationToken ct)
    {
        // ToArray copies the bytes, so later changes to the caller's buffer do not alter what is
        // hashed and stored.
        var bytes = content.ToArray();
        // The hash is computed over the same copied bytes that are saved, and the size equals
        // bytes.Length.
        var reference = new ArtifactReference(ArtifactId.New(), ContentHash.Compute(bytes), mediaType, bytes.Length, description);

        _db.Artifacts.Add(new ArtifactRow
        {
            Id = reference.Id.Value,
            ContentHash = reference.ContentHash,
            MediaType = mediaType,
            SizeBytes = bytes.Length,
            Description = description,
            Content = bytes,
        });

        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
        return reference;
    }

    public async Task<ReadOnlyMemory<byte>?> GetAsync(ArtifactId id, CancellationToken ct)
    {
        var row = await _db.Artifacts.AsNoTracking()
            .FirstOrDefaultAsync(a => a.Id == id.Value, ct)
            .ConfigureAwait(false);
        // Null means no artifact with that id. A stored artifact with empty content comes back as
        // an empty, non-null memory.
        return row is null ? null : new ReadOnlyMemory<byte>(row.Content);
    }
}

/// <summary>EF-backed durable task lifecycle store, including resumable-task recovery.</summary>
public sealed class EfTaskLifecycleStore : ITaskLifecycleStore
{
    private readonly AgentPlatformDbContext _db;

    public EfTaskLifecycleStore(AgentPlatformDbContext db) => _db = db;

    public async Task<AgentTaskStatus?> GetStatusAsync(TaskId taskId, CancellationToken ct)
    {
        var row = await _db.Tasks.AsNoTracking().FirstOrDefaultAsync(t => t.Id == taskId.Value, ct).ConfigureAwait(false);
        // Parses the stored status name. Null is returned only when the task row does not exist.
        return row is null ? null : Enum.Parse<AgentTaskStatus>(row.Status);
    }

    public async Task<AgentTask?> GetAsync(TaskId taskId, CancellationToken ct)
    {
        var row = await _db.Tasks.AsNoTracking().FirstOrDefaultAsync(t => t.Id == taskId.Value, ct).ConfigureAwait(false);
        return row is null ? null : ToTask(row);
    }

    public async Task SetStatusAsync(TaskId taskId, AgentTaskStatus status, CancellationToken ct)
    {
        // Unlike the reads, this query is tracked, because the row is modified and saved.
        var row = await _db.Tasks.FirstOrDefaultAsync(t => t.Id == taskId.Value, ct).ConfigureAwait(false);
        if (row is null)
        {
            // An unknown task id is ignored: nothing is saved and no error is raised.
            return;
        }

        row.Status = status.ToString();
        row.UpdatedAt = DateTimeOffset.UtcNow;
        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    public async Task<int> IncrementAttemptsAsync(TaskId taskId, CancellationToken ct)
    {
        // Attempts starts at 0 when UpsertAsync inserts the row, so the first call returns 1 and
        // the second returns 2. A result of 0 therefore means the task was not found.
        var row = await _db.Tasks.FirstOrDefaultAsync(t => t.Id == taskId.Value, ct).ConfigureAwait(false);
        if (row is null)
        {
            return 0;
        }

        row.Attempts++;
        row.UpdatedAt = DateTimeOffset.UtcNow;
        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
        return row.Attempts;
    }

    public async Task UpsertAsync(AgentTask task, AgentTaskStatus status, CancellationToken ct)
    {
        var row = await _db.Tasks.FirstOrDefaultAsync(t => t.Id == task.Id.Value, ct).ConfigureAwait(false);
        if (row is null)
        {
            // DataPlacement.Any is stored as a null column and a null budget as null JSON; ToTask
            // reverses both.
            _db.Tasks.Add(new TaskRow
            {
                Id = task.Id.Value,
                AssignedAgent = task.AssignedAgent.Value,
                ParentTaskId = task.ParentTaskId?.Value,
                Status = status.ToString(),
                GoalJson = Json.Serialize(task.Goal),
                IdempotencyKey = task.IdempotencyKey,
                CreatedAt = task.CreatedAt,
                UpdatedAt = DateTimeOffset.UtcNow,
                Attempts = 0,
                // Governed execution context.
                TenantId = task.TenantId,
                DataPlacement = task.DataPlacement == DataPlacement.Any ? null : task.DataPlacement.ToString(),
                BudgetCeilingJson = task.BudgetCeiling is null ? null : Json.Serialize(task.BudgetCeiling),
            });
        }
        else
        {
            // For an existing row, only Status and UpdatedAt change. Goal, tenant, placement,
            // budget and idempotency key keep the values from the first insert.
            row.Status = status.ToString();
            row.UpdatedAt = DateTimeOffset.UtcNow;
        }

        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    public async Task<TaskId?> FindByIdempotencyKeyAsync(AgentId agentId, string idempotencyKey, CancellationToken ct)
    {
        // Matches agent and key together, so the same key used by two agents refers to two
        // different tasks.
        var row = await _db.Tasks.AsNoTracking()
            .FirstOrDefaultAsync(t => t.AssignedAgent == agentId.Value && t.IdempotencyKey == idempotencyKey, ct)
            .ConfigureAwait(false);
        return row is null ? null : TaskId.From(row.Id);
    }

    /// <summary>
    /// Statuses of tasks still in flight, as the orchestrator stores them (Pending after accept,
    /// Running, Blocked, AwaitingApproval); tasks in any other status are not resumed.
    /// </summary>
    private static readonly string[] ResumableStatuses = ["Pending", "Running", "Blocked", "AwaitingApproval"];

    public async Task<IReadOnlyList<AgentTask>> GetResumableAsync(CancellationToken ct)
    {
        // Contains over the static array is translated into the query, so filtering runs in the
        // database. The results have no ordering and no tenant filter.
        var rows = await _db.Tasks.AsNoTracking()
            .Where(t => ResumableStatuses.Contains(t.Status))
            .ToListAsync(ct)
            .ConfigureAwait(false);
        return rows.Select(ToTask).ToList();
    }

    /// <summary>
    /// Rebuilds a task from a row. DataPlacement text that is not a valid member falls back to
    /// LocalOnly: a stored "Foo" becomes LocalOnly, while a null column becomes Any.
    /// </summary>
    private static AgentTask ToTask(TaskRow row) => new(
        Id: TaskId.From(row.Id),
        AssignedAgent: AgentId.From(row.AssignedAgent),
        Goal: Json.Deserialize<AgentGoal>(row.GoalJson),
        ParentTaskId: row.ParentTaskId is { } pid ? TaskId.From(pid) : null,
        CreatedAt: row.CreatedAt,
        IdempotencyKey: row.IdempotencyKey,
        DataPlacement: row.DataPlacement is null ? DataPlacement.Any : Enum.TryParse<DataPlacement>(row.DataPlacement, out var p) ? p : DataPlacement.LocalOnly,
        TenantId: row.TenantId,
        BudgetCeiling: row.BudgetCeilingJson is null ? null : Json.Deserialize<ResourceBudget>(row.BudgetCeilingJson));
}
