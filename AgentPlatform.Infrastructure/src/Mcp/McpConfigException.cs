namespace AgentPlatform.Infrastructure.Mcp;

/// <summary>Raised when the MCP config file exists but is malformed or names an unsupported transport.</summary>
public sealed class McpConfigException(string message) : Exception(message);
