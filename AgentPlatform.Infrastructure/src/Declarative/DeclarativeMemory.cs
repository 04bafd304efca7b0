/*
 * Holds read and write memory scopes, each defaulting to Workspace, plus an optional list of
 * writable memory kinds.
 */
using AgentPlatform.Abstractions;

namespace AgentPlatform.Infrastructure.Declarative;

public sealed record DeclarativeMemory(
    MemoryScopeKind Read = MemoryScopeKind.Workspace,
    MemoryScopeKind Write = MemoryScopeKind.Workspace,
    IReadOnlyList<MemoryKind>? WritableKinds = null);
