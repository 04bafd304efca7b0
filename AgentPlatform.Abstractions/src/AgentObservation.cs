/*
 * Immutable record of observed content, with its source, trust level, time and an optional
 * artifact.
 */
namespace AgentPlatform.Abstractions;

public sealed record AgentObservation(string Source, string Content, TrustLevel Trust, DateTimeOffset At, ArtifactReference? Artifact = null);
