/*
 * Persists skills as rows that hold the whole skill as JSON, plus copied columns (name, version,
 * status, success rate and others) used for filtering and ordering. Every read rebuilds the skill
 * from the JSON, and Apply keeps those columns and the JSON in step for both insert and update.
 * Execution records live in a separate table and are read back in Sequence order.
 */
using AgentPlatform.Abstractions;
using AgentPlatform.Domain;
using Microsoft.EntityFrameworkCore;

namespace AgentPlatform.Infrastructure.Persistence;

public sealed class EfSkillStore : ISkillStore
{
    private readonly AgentPlatformDbContext _db;
    public EfSkillStore(AgentPlatformDbContext db) { _db = db; }

    public async Task<ProgrammaticSkill?> GetAsync(SkillId id, CancellationToken ct)
    {
        var row = await _db.Skills.AsNoTracking().FirstOrDefaultAsync(s => s.Id == id.Value, ct).ConfigureAwait(false);
        return row is null ? null : Json.Deserialize<ProgrammaticSkill>(row.SkillJson);
    }

    public async Task<ProgrammaticSkill?> GetByNameAsync(string name, string? version, CancellationToken ct)
    {
        // A null version means every version of the name is loaded and the highest one is
        // returned. A given version narrows the candidates to exact matches.
        var query = _db.Skills.AsNoTracking().Where(s => s.Name == name);
        if (version is not null) query = query.Where(s => s.Version == version);
        // Ordering happens in memory after loading, so the custom comparer applies.
        var row = (await query.ToListAsync(ct).ConfigureAwait(false))
            .OrderByDescending(r => r.Version, VersionComparer.Instance)   // "10.0.0" > "9.0.0", not "9.0.0" > "10.0.0"
            .FirstOrDefault();
        return row is null ? null : Json.Deserialize<ProgrammaticSkill>(row.SkillJson);
    }

    public async Task<IReadOnlyList<ProgrammaticSkill>> QueryAsync(IReadOnlySet<SkillStatus> statuses, int take, CancellationToken ct)
    {
        var query = _db.Skills.AsNoTracking().AsQueryable();
        // An empty status set means no filter, so every skill is a candidate.
        if (statuses.Count > 0)
        {
            var statusStrings = statuses.Select(s => s.ToString()).ToList();
            query = query.Where(s => statusStrings.Contains(s.Status));
        }
        var rows = await query.ToListAsync(ct).ConfigureAwait(false);
        // All matching rows are loaded, ranked by the SuccessRate column in memory, and then cut
        // to take. For example, take 5 over 12 rows returns the 5 highest rates.
        return rows.OrderByDescending(r => r.SuccessRate).Take(take).Select(r => Json.Deserialize<ProgrammaticSkill>(r.SkillJson)).ToList();
    }

    public async Task UpsertAsync(ProgrammaticSkill skill, CancellationToken ct)
    {
        // This query is tracked, so the edits Apply makes to an existing row are picked up by
        // SaveChangesAsync.
        var existing = await _db.Skills.FirstOrDefaultAsync(s => s.Id == skill.SkillId.Value, ct).ConfigureAwait(false);
        if (existing is null) _db.Skills.Add(ToRow(skill));
        else Apply(existing, skill);
        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    public async Task RecordExecutionAsync(SkillExecutionRecord record, CancellationToken ct)
    {
        // Duration is stored as fractional milliseconds. GetExecutionsAsync turns it back into a
        // TimeSpan.
        _db.SkillExecutions.Add(new SkillExecutionRow { SkillId = record.SkillId.Value, TaskId = record.TaskId.Value, Succeeded = record.Succeeded, Summary = record.Summary, DurationMs = record.Duration.TotalMilliseconds, At = record.At });
        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<SkillExecutionRecord>> GetExecutionsAsync(SkillId id, CancellationToken ct)
    {
        var rows = await _db.SkillExecutions.AsNoTracking().Where(x => x.SkillId == id.Value).OrderBy(x => x.Sequence).ToListAsync(ct).ConfigureAwait(false);
        return rows.Select(r => new SkillExecutionRecord(SkillId.From(r.SkillId), TaskId.From(r.TaskId), r.Succeeded, r.Summary, TimeSpan.FromMilliseconds(r.DurationMs), r.At)).ToList();
    }

    /// <summary>
    /// Only the Id is set here. Apply fills everything else, so inserts and updates share one
    /// mapping.
    /// </summary>
    private static SkillRow ToRow(ProgrammaticSkill skill) { var row = new SkillRow { Id = skill.SkillId.Value }; Apply(row, skill); return row; }

    private static void Apply(SkillRow row, ProgrammaticSkill skill)
    {
        row.Name = skill.Name; row.Version = skill.Version; row.Status = skill.Status.ToString(); row.Runtime = skill.Runtime; row.Provenance = skill.Provenance;
        // SkillJson is serialized from the skill last, after the columns it duplicates.
        row.SuccessRate = skill.SuccessRate; row.ExecutionCount = skill.ExecutionCount; row.SkillJson = Json.Serialize(skill); row.CreatedAt = skill.CreatedAt; row.LastValidatedAt = skill.LastValidatedAt;
    }
}
