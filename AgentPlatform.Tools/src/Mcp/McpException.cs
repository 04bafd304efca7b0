namespace AgentPlatform.Tools.Mcp;

/// <summary>
/// A JSON-RPC error answer (its code and message), or a transport fault given a code of its own.
/// </summary>
public class McpException(int code, string message) : Exception(message)
{
    /// <summary>The JSON-RPC error code (-32602 invalid params, …); -1 for a broken carrier.</summary>
    public int Code { get; } = code;
}

/// <summary>
/// The server no longer knows the session (HTTP 404 on a session id). The transport has already
/// advanced its generation, so the next request starts a new handshake.
/// </summary>
public sealed class McpSessionExpiredException() : McpException(-32001, "the MCP server no longer knows this session");
