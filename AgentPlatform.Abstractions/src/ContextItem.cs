/*
 * Record that tags a section's content with a trust level and an optional source.
 */
namespace AgentPlatform.Abstractions;

public sealed record ContextItem(
    string Section,
    string Content,
    TrustLevel Trust,
    ArtifactReference? Source = null);
