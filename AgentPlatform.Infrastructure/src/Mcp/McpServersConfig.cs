using AgentPlatform.Abstractions;
using AgentPlatform.Tools.Mcp;

namespace AgentPlatform.Infrastructure.Mcp;

/// <summary>Per-tool governance labels for one imported MCP tool.</summary>
public sealed record McpToolLabel(ToolOperation? Operation, RiskTier? RiskTier, bool Change = false);

/// <summary>One configured MCP server: transport (stdio command or HTTP url), the import prefix, the
/// safe defaults the catalogue starts from, the per-tool labels, and the version pins.</summary>
public sealed record McpServerConfig(
    string Name,
    bool Enabled,
    string Command,
    IReadOnlyList<string> Args,
    IReadOnlyDictionary<string, string> Env,
    string Url,
    IReadOnlyDictionary<string, string> Headers,
    string Prefix,
    ToolOperation DefaultOperation,
    RiskTier DefaultRiskTier,
    IReadOnlyList<string> Include,
    IReadOnlyDictionary<string, McpToolLabel> Tools,
    IReadOnlyDictionary<string, string> Pins,
    bool RequirePins,
    TimeSpan Timeout)
{
    /// <summary>Host env var names the operator may forward into a STDIO child. Default EMPTY:
    /// the operator lists ONLY the variable names the server legitimately needs, e.g.
    /// ["GITHUB_TOKEN"] so the GitHub MCP server authenticates.</summary>
    public IReadOnlyList<string> InheritEnv { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Turns the configuration into importer options. Each call builds a new instance, so the
    /// importer never shares state with another server's options.
    /// </summary>
    public McpImportOptions ImportOptions()
    {
        var options = new McpImportOptions
        {
            NamePrefix = Prefix,
            DefaultOperation = DefaultOperation,
            DefaultRiskTier = DefaultRiskTier,
            Timeout = Timeout,
            RequirePins = RequirePins,
        };
        // A label leaves a dimension unset when its value is null, so that tool falls back to
        // DefaultOperation or DefaultRiskTier. The Change flag is not copied here.
        foreach (var (tool, label) in Tools)
        {
            if (label.Operation is { } op) options.OperationOverrides[tool] = op;
            if (label.RiskTier is { } tier) options.RiskTierOverrides[tool] = tier;
        }
        // Entries are written by key, so a pin here replaces any existing pin for the same tool.
        foreach (var (tool, digest) in Pins) options.PinnedDefinitions[tool] = digest;
        // UnionWith ignores duplicates, so repeating a name in Include has no effect.
        options.IncludeTools.UnionWith(Include);
        return options;
    }
}

/// <summary>The MCP server configuration.</summary>
public sealed record McpServersConfig(IReadOnlyList<McpServerConfig> Servers);
