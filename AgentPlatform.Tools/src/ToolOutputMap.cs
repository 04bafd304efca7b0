using System.Text.Json.Serialization;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Tools;

/// <summary>
/// A tool result that is a plain map of field -> value, but declares a trust level for that
/// data (and optionally points at a stored artifact) without serializing either field into the
/// model-visible output. The adapter reads these generically via <see cref="IToolOutputTrust"/> and
/// <see cref="IToolOutputArtifact"/>.
/// </summary>
public sealed class ToolOutputMap : Dictionary<string, object?>, IToolOutputTrust, IToolOutputArtifact
{
    /// <summary>
    /// Keys compare ordinally, so field names differing only in case stay distinct.
    /// </summary>
    public ToolOutputMap() : base(StringComparer.Ordinal) { }

    /// <summary>
    /// Passing no trust leaves OutputTrust null, which makes the adapter use its own configured
    /// level.
    /// </summary>
    public ToolOutputMap(IEnumerable<KeyValuePair<string, object?>> items, TrustLevel? trust = null, ArtifactReference? artifact = null)
        : base(items, StringComparer.Ordinal)
    {
        OutputTrust = trust;
        OutputArtifact = artifact;
    }

    [JsonIgnore] // envelope signals for the dispatch path; never serialized into the model-visible output
    public TrustLevel? OutputTrust { get; init; }

    [JsonIgnore]
    public ArtifactReference? OutputArtifact { get; init; }
}
