namespace AgentPlatform.Infrastructure.Mcp;

/// <summary>
/// Snapshot of an MCP server connection.
/// </summary>
public sealed record McpServerStatus(
    string Name,
    bool Enabled,
    string Transport,
    string State,
    string? Error,
    IReadOnlyList<string> Tools,
    IReadOnlyList<string> Actions);
