/*
 * Immutable record of one stored memory entry, combining content and source with timing, scoring,
 * trust, status and access fields.
 */
namespace AgentPlatform.Abstractions;

/// <summary>
/// ExpiresAt and OwnerAgent are nullable, and equality compares all fifteen components by value.
/// </summary>
public sealed record MemoryRecord(
    MemoryId Id,
    MemoryKind Kind,
    string Subject,
    string Content,
    string Source,
    ArtifactReference Artifact,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ExpiresAt,
    double Confidence,
    double Importance,
    TrustLevel Trust,
    MemoryStatus Status,
    string ContentHash,
    MemoryScopeKind AccessScope,
    AgentId? OwnerAgent);
