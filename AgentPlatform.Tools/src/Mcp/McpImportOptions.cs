using AgentPlatform.Abstractions;

namespace AgentPlatform.Tools.Mcp;

/// <summary>
/// How one server's tools become platform tools: the name prefix, the governance labels they
/// start from and the per-tool overrides (keyed by the server's own tool name), the definition
/// pins, the include list and where embedded resources are kept.
/// </summary>
public sealed class McpImportOptions
{
    /// <summary>Put before each remote name to make the platform tool's name.</summary>
    public string NamePrefix { get; set; } = "mcp.";

    /// <summary>The operation of a tool without an override; simulate unless set.</summary>
    public ToolOperation DefaultOperation { get; set; } = ToolOperation.Simulate;

    /// <summary>The risk tier of a tool without an override.</summary>
    public RiskTier DefaultRiskTier { get; set; } = RiskTier.SignificantSharedWrite;

    /// <summary>The time one tool call may take.</summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>When set, a tool without a pin is refused too, not only one whose pin differs.</summary>
    public bool RequirePins { get; set; }

    public Dictionary<string, ToolOperation> OperationOverrides { get; } = new(StringComparer.Ordinal);

    public Dictionary<string, RiskTier> RiskTierOverrides { get; } = new(StringComparer.Ordinal);

    /// <summary>Remote tool name to the pin of its definition (see <see cref="McpToolImporter.Pin"/>).</summary>
    public Dictionary<string, string> PinnedDefinitions { get; } = new(StringComparer.Ordinal);

    /// <summary>Remote names to import; empty imports every tool the server lists.</summary>
    public HashSet<string> IncludeTools { get; } = new(StringComparer.Ordinal);

    /// <summary>Where images and embedded resources of results go; null keeps only their text.</summary>
    public IArtifactStore? ArtifactStore { get; set; }
}
