using System.Text.Json;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// The request to list the targets where an agent may act; it carries nothing.
/// </summary>
public sealed record ListChangeTargetsRequest();

/// <summary>
/// The request to preview a change: a target, one of its actions and the action's arguments.
/// </summary>
/// <param name="Target">The target being acted on.</param>
/// <param name="Action">The action to perform.</param>
/// <param name="Arguments">The action's arguments, matching its schema.</param>
public sealed record PreviewChangeRequest(
    string Target,
    string Action,
    JsonElement Arguments);

/// <summary>
/// A request that names one change by its identifier.
/// </summary>
/// <param name="ChangeId">The change the request concerns.</param>
public sealed record ChangeIdRequest(
    string ChangeId);
