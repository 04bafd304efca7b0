/*
 * Immutable query value: nullable kind and subject, the requesting agent, accepted statuses and
 * Take.
 */
namespace AgentPlatform.Abstractions;

public sealed record MemoryQuery(
    MemoryKind? Kind,
    string? Subject,
    AgentId RequestingAgent,
    IReadOnlySet<MemoryStatus> Statuses,
    int Take);
