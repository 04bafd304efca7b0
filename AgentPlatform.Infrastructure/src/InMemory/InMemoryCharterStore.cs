using System.Collections.Concurrent;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Infrastructure.InMemory;

/// <summary>
/// Test/dev <see cref="ICharterStore"/> — charters keyed by agent, last write wins.
/// Volatile by design. See <see cref="ICharterStore"/>.
/// </summary>
public sealed class InMemoryCharterStore : ICharterStore
{
    private readonly ConcurrentDictionary<AgentId, AgentCharter> _charters = new();

    public Task<AgentCharter?> GetAsync(AgentId agentId, CancellationToken ct) =>
        Task.FromResult(_charters.TryGetValue(agentId, out var charter) ? charter : null);

    public Task PutAsync(AgentCharter charter, CancellationToken ct)
    {
        // An unconditional overwrite; writes for the same agent race with no ordering, and the
        // last one stored wins.
        _charters[charter.AgentId] = charter;
        return Task.CompletedTask;
    }
}
