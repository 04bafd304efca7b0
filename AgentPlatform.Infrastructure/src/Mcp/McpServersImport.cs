/*
 * Bundles the tools imported from MCP servers, each failure as a server name with its error, and
 * the transports used, plus optional change targets and per-server status.
 */
using AgentPlatform.Abstractions;
using AgentPlatform.Tools.Mcp;
using AgentPlatform.Tools.Toolkit;

namespace AgentPlatform.Infrastructure.Mcp;

/// <summary>
/// Outcome of reading and connecting the configured MCP servers.
/// </summary>
public sealed record McpServersImport(
    IReadOnlyList<IExecutableTool> Tools,
    IReadOnlyList<(string Name, string Error)> Failures,
    IReadOnlyList<IMcpTransport> Transports)
{
    /// <summary>
    /// Defaults to an empty array, so a record built without this init property still gives a
    /// non-null list.
    /// </summary>
    public IReadOnlyList<IChangeConnector> ChangeTargets { get; init; } = Array.Empty<IChangeConnector>();

    /// <summary>
    /// Also empty rather than null when left unset.
    /// </summary>
    public IReadOnlyList<McpServerStatus> Servers { get; init; } = Array.Empty<McpServerStatus>();
}
