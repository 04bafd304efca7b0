using AgentPlatform.Abstractions;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AgentPlatform.Tools;

/// <summary>
/// Declares that a tool authors its own output artifact.
/// </summary>
public interface IToolOutputArtifact
{
    /// <summary>
    /// The artifact reference the tool reports for its own output.
    /// </summary>
    ArtifactReference OutputArtifact { get; }
}

/// <summary>
/// Declares that a tool authors its own output trust level.
/// </summary>
public interface IToolOutputTrust
{
    /// <summary>
    /// Null means the tool does not state a trust level for this output.
    /// </summary>
    TrustLevel? OutputTrust { get; }
}

/// <summary>
/// Lets a caller ask a tool whether a candidate call's arguments are acceptable without
/// executing the call. Returns null when acceptable; otherwise a description of the problem.
/// </summary>
public interface IToolArgumentCheck
{
    /// <summary>
    /// Must not run the call or cause side effects; it only judges the arguments.
    /// </summary>
    string? ArgumentError(JsonElement arguments);
}
