/*
 * Immutable record of a workspace item with its source agent, topic and confidence.
 */
namespace AgentPlatform.Api;

public sealed record WorkspaceItemView(
    Guid Id,
    Guid SourceAgent,
    string Topic,
    string Content,
    double Confidence,
    string Scope,
    DateTimeOffset Timestamp);
