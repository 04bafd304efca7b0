using AgentPlatform.Abstractions;
using Microsoft.EntityFrameworkCore;

namespace AgentPlatform.Infrastructure.Persistence;

/// <summary>
/// Persistent <see cref="IMemoryStore"/> adapter (ADR-0007). Expiry is enforced at read time so a stale fact
/// is not surfaced; scope is filtered in the query facade, never in callers.
/// </summary>
public sealed class EfMemoryStore : IMemoryStore
{
    private readonly AgentPlatformDbContext _db;
    private readonly TimeProvider _clock;

    public EfMemoryStore(AgentPlatformDbContext db, TimeProvider timeProvider)
    {
        _db = db;
        _clock = timeProvider;
    }

    public async Task<MemoryRecord?> GetAsync(MemoryId id, CancellationToken ct)
    {
        var row = await _db.Memories.AsNoTracking().FirstOrDefaultAsync(m => m.Id == id.Value, ct).ConfigureAwait(false);
        return row is null ? null : ApplyExpiry(Json.Deserialize<MemoryRecord>(row.RecordJson));
    }

    public async Task<IReadOnlyList<MemoryRecord>> QueryAsync(MemoryQuery query, CancellationToken ct)
    {
        var q = _db.Memories.AsNoTracking().AsQueryable();
        if (query.Kind is not null)
        {
            var kind = query.Kind.Value;
            // The enum is converted to a string outside the expression so the query compares
            // against the stored string column.
            q = q.Where(m => m.Kind == kind.ToString());
        }

        if (query.Subject is not null)
        {
            // Subject matches as a substring, not an exact value; "ab" also returns subject "cab".
            q = q.Where(m => m.Subject.Contains(query.Subject));
        }

        if (query.Statuses.Count > 0)
        {
            var statusStrings = query.Statuses.Select(s => s.ToString()).ToList();
            // Expiry is enforced at READ time (ApplyExpiry) — a row persisted as Active whose ExpiresAt has
            // passed comes back as Expired. A plain `Status IN (...)` filter would never match such a row when
            // the caller asks for Expired, so that query also pulls candidates that carry an expiry; ApplyExpiry
            // then reclassifies them and the second .Where keeps only the requested statuses.
            q = query.Statuses.Contains(MemoryStatus.Expired)
                ? q.Where(m => statusStrings.Contains(m.Status) || m.ExpiresAt != null)
                : q.Where(m => statusStrings.Contains(m.Status));
        }

        // Everything after this point runs in memory, because expiry and access scope depend on
        // the deserialized record and the current clock.
        var rows = await q.ToListAsync(ct).ConfigureAwait(false);
        var all = rows
            .Select(r => ApplyExpiry(Json.Deserialize<MemoryRecord>(r.RecordJson)))
            .Where(r => query.Statuses.Count == 0 || query.Statuses.Contains(r.Status))
            .Where(r => IsAccessible(r, query.RequestingAgent));

        // Take applies after expiry and access filtering, so a caller gets up to Take visible
        // records rather than Take raw rows.
        return all.OrderByDescending(r => r.Importance).Take(query.Take).ToList();
    }

    public async Task UpsertAsync(MemoryRecord record, CancellationToken ct)
    {
        // The row is loaded tracked so the else branch edits it in place and SaveChanges writes
        // only the changed columns.
        var existing = await _db.Memories.FirstOrDefaultAsync(m => m.Id == record.Id.Value, ct).ConfigureAwait(false);
        if (existing is null)
        {
            _db.Memories.Add(new MemoryRow
            {
                Id = record.Id.Value,
                Kind = record.Kind.ToString(),
                Subject = record.Subject,
                Status = record.Status.ToString(),
                ContentHash = record.ContentHash,
                OwnerAgent = record.OwnerAgent?.Value,
                RecordJson = Json.Serialize(record),
                CreatedAt = record.CreatedAt,
                ExpiresAt = record.ExpiresAt,
            });
        }
        else
        {
            // OwnerAgent and CreatedAt are not updated, so they keep their first-insert values even
            // if the record changes them; Kind and Subject follow the record, as queries filter on them.
            existing.Kind = record.Kind.ToString();
            existing.Subject = record.Subject;
            existing.Status = record.Status.ToString();
            existing.ContentHash = record.ContentHash;
            existing.RecordJson = Json.Serialize(record);
            existing.ExpiresAt = record.ExpiresAt;
        }

        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    private MemoryRecord ApplyExpiry(MemoryRecord record)
    {
        // Expiry is inclusive: a record with ExpiresAt 12:00 counts as expired from 12:00 on, and
        // the stored row stays unchanged.
        if (record.ExpiresAt is { } t && _clock.GetUtcNow() >= t && record.Status != MemoryStatus.Expired)
        {
            return record with { Status = MemoryStatus.Expired };
        }

        return record;
    }

    private static bool IsAccessible(MemoryRecord record, AgentId requester)
        => record.AccessScope != MemoryScopeKind.AgentOnly || record.OwnerAgent is not { } owner || owner == requester;
}
