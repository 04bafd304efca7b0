using AgentPlatform.Abstractions;
using Microsoft.EntityFrameworkCore;

namespace AgentPlatform.Infrastructure.Persistence;

/// <summary>
/// One row per task holds only the latest checkpoint; older versions are overwritten, not kept.
/// </summary>
public sealed class EfCheckpointStore : ICheckpointStore
{
    private readonly AgentPlatformDbContext _db;
    public EfCheckpointStore(AgentPlatformDbContext db) { _db = db; }

    public async Task SaveAsync(AgentState state, CancellationToken ct)
    {
        // Version-guarded save: reject a checkpoint that doesn't strictly advance the
        // stored one, so a stale writer can never clobber newer state. A concurrent-insert
        // race (two first checkpoints) is caught by the primary-key violation as backstop.
        var row = await _db.AgentStates.FirstOrDefaultAsync(s => s.TaskId == state.TaskId.Value, ct).ConfigureAwait(false);
        AgentStateRow? inserted = null;
        if (row is null) { inserted = ToRow(state); _db.AgentStates.Add(inserted); }
        else
        {
            // Equal versions are rejected too, e.g. stored v5 accepts v6 but refuses a second v5.
            if (state.Version <= row.Version)
                throw new CheckpointConflictException($"Checkpoint v{state.Version} does not advance stored v{row.Version} for task {state.TaskId}.");
            row.Version = state.Version; row.StepCount = state.StepCount; row.ToolCallCount = state.ToolCallCount;
            row.Phase = state.Phase.ToString(); row.StateJson = Json.Serialize(state); row.UpdatedAt = DateTimeOffset.UtcNow;
        }
        try
        {
            await _db.SaveChangesAsync(ct).ConfigureAwait(false);
        }
        catch (DbUpdateConcurrencyException ex)
        {
            // Two identically-guarded saves raced: the provider's concurrency token
            // (e.g. Postgres xmin) turned the loser into a concurrency failure rather
            // than letting it overwrite the winner — still the contract's conflict.
            DetachFailed(row, inserted);
            throw new CheckpointConflictException($"Checkpoint v{state.Version} for task {state.TaskId} lost a concurrent update: {ex.Message}");
        }
        catch (DbUpdateException) when (inserted is not null)
        {
            // Two workers racing the first checkpoint collide on the TaskId key;
            // attribute a genuine collision to the contract, not the raw provider.
            // The losing context must drop the loser: a pooled scope reused by a
            // retry would otherwise resend the Added row and leak the original
            // provider exception out of the conflict signal.
            DetachFailed(row, inserted);
            // The row's presence after the failure is the sign of a key collision; if it is absent
            // the original exception is rethrown unchanged.
            if (await _db.AgentStates.AsNoTracking().AnyAsync(s => s.TaskId == state.TaskId.Value, ct).ConfigureAwait(false))
                throw new CheckpointConflictException($"Checkpoint v{state.Version} for task {state.TaskId} raced another worker's first checkpoint.");
            throw;
        }
    }

    /// <summary>Detach the entities a failed SaveChanges left tracked, so a reused context (retries, background services) starts clean.</summary>
    private void DetachFailed(AgentStateRow? updated, AgentStateRow? inserted)
    {
        // The cast to object? lets both arguments, either possibly null, share one array.
        foreach (var entity in new[] { (object?)updated, inserted })
            if (entity is not null) _db.Entry(entity).State = EntityState.Detached;
    }

    public async Task<AgentState?> GetLatestAsync(TaskId taskId, CancellationToken ct)
    {
        var row = await _db.AgentStates.AsNoTracking().FirstOrDefaultAsync(s => s.TaskId == taskId.Value, ct).ConfigureAwait(false);
        return row is null ? null : Json.Deserialize<AgentState>(row.StateJson);
    }

    /// <summary>
    /// The first checkpoint stores whatever Version the state carries; there is no lower bound on
    /// it.
    /// </summary>
    private static AgentStateRow ToRow(AgentState state) => new()
    {
        TaskId = state.TaskId.Value, AgentId = state.AgentId.Value, Version = state.Version,
        StepCount = state.StepCount, ToolCallCount = state.ToolCallCount, Phase = state.Phase.ToString(),
        StateJson = Json.Serialize(state), UpdatedAt = DateTimeOffset.UtcNow,
    };
}

public sealed class EfTaskTransitionStore : ITaskTransitionStore
{
    private readonly AgentPlatformDbContext _db;
    public EfTaskTransitionStore(AgentPlatformDbContext db) { _db = db; }

    /// <remarks>The durable <c>Sequence</c> (assigned by the database, never by the application)
    /// is the append order, so a legacy detail-only cancel can never sort before the newer typed
    /// terminal cancel when timestamps tie. Timestamps stay for auditing the audit.</remarks>
    public async Task AppendAsync(TaskTransition transition, CancellationToken ct)
    {
        // Sequence is left unset so the database assigns it on insert.
        _db.TaskTransitions.Add(new TaskTransitionRow
        {
            TaskId = transition.TaskId.Value, Kind = transition.Kind.ToString(), At = transition.At, Detail = transition.Detail, ProposalId = transition.ProposalId?.Value,
        });
        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<TaskTransition>> GetAsync(TaskId taskId, CancellationToken ct)
    {
        var rows = await _db.TaskTransitions.AsNoTracking().Where(t => t.TaskId == taskId.Value).OrderBy(t => t.Sequence).ToListAsync(ct).ConfigureAwait(false);
        return rows.Select(r =>
        {
            // Enum.Parse throws if a stored Kind no longer matches a TaskTransitionKind name.
            var kind = Enum.Parse<TaskTransitionKind>(r.Kind);
            var proposalId = r.ProposalId is { } pid ? ProposalId.From(pid) : (ProposalId?)null;
            return new TaskTransition(TaskId.From(r.TaskId), kind, r.At, r.Detail, proposalId, r.Sequence);
        }).ToList();
    }
}

public sealed class EfCharterStore : ICharterStore
{
    private readonly AgentPlatformDbContext _db;
    public EfCharterStore(AgentPlatformDbContext db) { _db = db; }

    public async Task<AgentCharter?> GetAsync(AgentId agentId, CancellationToken ct)
    {
        var row = await _db.Agents.AsNoTracking().FirstOrDefaultAsync(a => a.Id == agentId.Value, ct).ConfigureAwait(false);
        return row is null ? null : Json.Deserialize<AgentCharter>(row.CharterJson);
    }

    /// <summary>
    /// Updating keeps the original CreatedAt; only the charter JSON and Role change.
    /// </summary>
    public async Task PutAsync(AgentCharter charter, CancellationToken ct)
    {
        var row = await _db.Agents.FirstOrDefaultAsync(a => a.Id == charter.AgentId.Value, ct).ConfigureAwait(false);
        if (row is null) _db.Agents.Add(new AgentRow { Id = charter.AgentId.Value, Role = charter.Role.Value, CharterJson = Json.Serialize(charter), CreatedAt = DateTimeOffset.UtcNow });
        else { row.CharterJson = Json.Serialize(charter); row.Role = charter.Role.Value; }
        try
        {
            await _db.SaveChangesAsync(ct).ConfigureAwait(false);
        }
        catch (DbUpdateException) when (row is null)
        {
            // Another node inserted the agent first (programs starting together): update that row.
            _db.ChangeTracker.Clear();
            await PutAsync(charter, ct).ConfigureAwait(false);
        }
    }
}
