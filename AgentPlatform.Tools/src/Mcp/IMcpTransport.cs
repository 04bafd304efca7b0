using System.Text.Json;
using System.Text.Json.Nodes;

namespace AgentPlatform.Tools.Mcp;

/// <summary>
/// One carrier of MCP's JSON-RPC messages (stdio, Streamable HTTP, or an in-process double). The
/// transport frames and correlates; the session handshake belongs to <see cref="McpClient"/>.
/// </summary>
public interface IMcpTransport
{
    /// <summary>
    /// Advances whenever the peer behind the transport is a new one (a respawned process, a
    /// session the server forgot), so the client knows to initialize again.
    /// </summary>
    int Generation { get; }

    /// <summary>
    /// Sends a request and returns its <c>result</c> object. A JSON-RPC error comes back as
    /// <see cref="McpException"/>; a session the server no longer knows as
    /// <see cref="McpSessionExpiredException"/>.
    /// </summary>
    Task<JsonElement> InvokeAsync(string method, JsonNode? parameters, CancellationToken cancellationToken);

    /// <summary>Sends a notification: no id, and no answer is awaited.</summary>
    Task NotifyAsync(string method, JsonNode? parameters, CancellationToken cancellationToken);
}
