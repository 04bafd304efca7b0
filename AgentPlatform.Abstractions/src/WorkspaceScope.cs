/*
 * Single-value record that holds the widest access scope allowed for publication.
 */
namespace AgentPlatform.Abstractions;

public sealed record WorkspaceScope(AccessScope MaxPublicationScope);
