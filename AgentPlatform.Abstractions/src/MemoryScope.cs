/*
 * Record that holds separate read and write scope kinds and the set of writable memory kinds.
 */
namespace AgentPlatform.Abstractions;

public sealed record MemoryScope(
    MemoryScopeKind Read,
    MemoryScopeKind Write,
    IReadOnlySet<MemoryKind> WritableKinds);
