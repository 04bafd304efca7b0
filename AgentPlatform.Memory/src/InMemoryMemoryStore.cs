/*
 * Holds memory records in a concurrent map keyed by id, with last-write-wins upserts. Reads report
 * a record as Expired once its expiry time has passed, but the stored copy is left unchanged, so
 * the status changes on read rather than on a timer.
 */
using System.Collections.Concurrent;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Memory;

public sealed class InMemoryMemoryStore : IMemoryStore
{
    private readonly ConcurrentDictionary<MemoryId, MemoryRecord> _records = new();
    private TimeProvider _timeProvider;

    public InMemoryMemoryStore(TimeProvider timeProvider)
    {
        this._timeProvider = timeProvider;
    }

    /// <summary>
    /// An unknown id gives null; a found record passes through the same expiry check as query
    /// results.
    /// </summary>
    public Task<MemoryRecord?> GetAsync(MemoryId id, CancellationToken ct)
        => Task.FromResult(this._records.TryGetValue(id, out MemoryRecord? record)
            ? ApplyExpiry(record)
            : null);

    public Task<IReadOnlyList<MemoryRecord>> QueryAsync(
        MemoryQuery query,
        CancellationToken ct)
    {
        // Expiry is applied before the status filter. An overdue Verified record therefore only
        // matches when Statuses is empty or includes Expired.
        List<MemoryRecord> results = this._records.Values
            .Select(ApplyExpiry)
            .Where(r => query.Kind is null || r.Kind == query.Kind)
            .Where(r => query.Subject is null ||
                r.Subject.Contains(query.Subject, StringComparison.OrdinalIgnoreCase))
            .Where(r => query.Statuses.Count == 0 || query.Statuses.Contains(r.Status))
            .Where(r => IsAccessible(r, query.RequestingAgent))
            .OrderByDescending(r => r.Importance)
            .Take(query.Take)
            .ToList();

        return Task.FromResult<IReadOnlyList<MemoryRecord>>(results);
    }

    public Task UpsertAsync(MemoryRecord record, CancellationToken ct)
    {
        this._records[record.Id] = record;
        return Task.CompletedTask;
    }

    private MemoryRecord ApplyExpiry(MemoryRecord record)
    {
        // A record without ExpiresAt never expires. One already marked Expired is returned as is.
        if (record.ExpiresAt is { } expiry &&
            this._timeProvider.GetUtcNow() >= expiry &&
            record.Status != MemoryStatus.Expired)
        {
            return record with { Status = MemoryStatus.Expired };
        }

        return record;
    }

    private static bool IsAccessible(MemoryRecord record, AgentId requester)
    {
        // An AgentOnly record with an owner is visible only to that owner. An AgentOnly record
        // without an owner, and every other scope, is visible to any requester.
        return record.AccessScope switch
        {
            MemoryScopeKind.AgentOnly when record.OwnerAgent is { } owner => owner == requester,
            _ => true,
        };
    }
}
