using System.Collections.Generic;

namespace AgentPlatform.Abstractions;

/// <summary>
/// A logical description of a model call: purpose, where it lives in the workflow, what
/// context it carries, what shape it must produce, and how risky it is. Routing and
/// composition decisions are made against this — never against provider details.
/// Images can be carried by an image request (<see cref="Images"/>).
/// </summary>
public sealed record ModelRequest(
    string Purpose,
    TaskPhase Phase,
    ModelContext Context,
    string SchemaName,
    int MaxOutputTokens,
    ModelPreference Preference,
    ReasoningDepth Depth,
    AgentRole Role,
    TaskId TaskId = default,
    AgentId AgentId = default,
    DataPlacement Placement = DataPlacement.Any,
    IReadOnlyList<ModelImage>? Images = null);
