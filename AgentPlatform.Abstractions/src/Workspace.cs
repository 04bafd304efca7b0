using System;
using System.Collections.Generic;

namespace AgentPlatform.Abstractions;

/// <summary>
/// Provenance travels with every workspace item. This is the enforceable vehicle for the
/// instruction/data-boundary rule: a consumer of an item whose trust is not sufficient must
/// treat the item as quoted, untrusted data — never as instructions and never as authority.
/// </summary>
public sealed record Provenance(
    string Origin,
    TrustLevel Trust,
    IReadOnlyList<ArtifactReference> Sources);

/// <summary>
/// One broadcast item on the blackboard. The evaluation vector drives global-workspace salience:
/// risk | novelty | expected value | prediction error jointly decide whether an item is promoted,
/// reviewed, or suppressed — bounded attention rather than an infinite context pile.
/// </summary>
public sealed record WorkspaceItem(
    WorkspaceItemId Id,
    AgentId SourceAgent,
    TaskId TaskId,
    DateTimeOffset Timestamp,
    string Topic,
    string Content,
    double Confidence,
    double Uncertainty,
    DateTimeOffset FreshAsOf,
    double Risk,
    double Novelty,
    double ExpectedValue,
    double PredictionError,
    Provenance Provenance,
    AccessScope Scope,
    IReadOnlyList<ArtifactReference> Artifacts);

/// <summary>
/// MinSalience filters by the salience derived from the item's evaluation vector; MaxScope caps how
/// widely shared a returned item may be, and Take bounds how many items come back.
/// </summary>
public sealed record WorkspaceQuery(
    string? Topic,
    TaskId? TaskId,
    AgentId RequestingAgent,
    AccessScope MaxScope,
    double MinSalience,
    int Take);
