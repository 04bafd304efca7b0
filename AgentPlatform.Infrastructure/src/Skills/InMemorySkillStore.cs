/*
 * Keeps skills and their execution records in process memory for the life of the instance, keyed
 * by skill id. Lookups filter and sort the current dictionary values on each call. Execution
 * records build up in one list per skill, and each list is locked while it is read or written.
 */
using System.Collections.Concurrent;
using AgentPlatform.Abstractions;
using AgentPlatform.Domain;

namespace AgentPlatform.Infrastructure.Skills;

/// <summary>In-process skill store.</summary>
public sealed class InMemorySkillStore : ISkillStore
{
    private readonly ConcurrentDictionary<SkillId, ProgrammaticSkill> _skills = new();
    private readonly ConcurrentDictionary<SkillId, List<SkillExecutionRecord>> _executions = new();

    public Task<ProgrammaticSkill?> GetAsync(SkillId id, CancellationToken ct)
        => Task.FromResult(_skills.TryGetValue(id, out var s) ? s : null);

    /// <summary>
    /// When version is null, every skill with that name qualifies and the highest version by
    /// VersionComparer wins; no match yields null.
    /// </summary>
    public Task<ProgrammaticSkill?> GetByNameAsync(string name, string? version, CancellationToken ct)
        => Task.FromResult(_skills.Values
            .Where(s => s.Name == name && (version is null || s.Version == version))
            .OrderByDescending(s => s.Version, VersionComparer.Instance)
            .FirstOrDefault());

    /// <summary>
    /// An empty status set means no status filter; matches are ordered by descending SuccessRate
    /// and cut to take.
    /// </summary>
    public Task<IReadOnlyList<ProgrammaticSkill>> QueryAsync(IReadOnlySet<SkillStatus> statuses, int take, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<ProgrammaticSkill>>(_skills.Values
            .Where(s => statuses.Count == 0 || statuses.Contains(s.Status))
            .OrderByDescending(s => s.SuccessRate)
            .Take(take)
            .ToList());

    public Task UpsertAsync(ProgrammaticSkill skill, CancellationToken ct)
    {
        // The indexer replaces any skill already stored under the same id, so the last write wins.
        _skills[skill.SkillId] = skill;
        return Task.CompletedTask;
    }

    public Task RecordExecutionAsync(SkillExecutionRecord record, CancellationToken ct)
    {
        // GetOrAdd returns one shared list per skill, and List is not thread-safe, so the Add
        // below runs under that list's lock.
        var list = _executions.GetOrAdd(record.SkillId, _ => []);
        lock (list) list.Add(record);
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<SkillExecutionRecord>> GetExecutionsAsync(SkillId id, CancellationToken ct)
    {
        if (!_executions.TryGetValue(id, out var list))
            return Task.FromResult<IReadOnlyList<SkillExecutionRecord>>([]);
        // The copy is taken under the same lock, so callers get a snapshot that later additions do
        // not change.
        lock (list)
            return Task.FromResult<IReadOnlyList<SkillExecutionRecord>>(list.ToList());
    }
}
