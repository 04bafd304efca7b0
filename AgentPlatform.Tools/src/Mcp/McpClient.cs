using System.Text.Json;
using System.Text.Json.Nodes;

namespace AgentPlatform.Tools.Mcp;

/// <summary>One tool as a server lists it: its name, description, argument schema and the whole
/// definition object (what a pin is computed over).</summary>
public sealed record McpToolDescription(string Name, string Description, JsonElement InputSchema, JsonElement Definition);

/// <summary>
/// The platform's MCP client over one transport: the initialize handshake (then
/// <c>notifications/initialized</c>), <c>tools/list</c> across pages and <c>tools/call</c>. The
/// session is set up lazily and again whenever the transport reports a new generation; a request
/// refused for an expired session is sent once more on the new one.
/// </summary>
public sealed class McpClient
{
    /// <summary>The protocol revision asked for at initialize.</summary>
    public const string ProtocolVersion = "2025-06-18";

    /// <summary>Revisions this client speaks; a server answering another one is refused.</summary>
    private static readonly HashSet<string> SupportedVersions = new(StringComparer.Ordinal)
    {
        "2024-11-05", "2025-03-26", "2025-06-18", "2025-11-25",
    };

    /// <summary>Bounds a server that keeps handing out cursors.</summary>
    private const int MaxPages = 1000;

    private readonly IMcpTransport _transport;
    private readonly string _clientName;
    private readonly string _clientVersion;
    private readonly SemaphoreSlim _handshake = new(1, 1);

    /// <summary>The transport generation the current session was set up on; none before the first.</summary>
    private const int NoSession = int.MinValue;
    private int _sessionGeneration = NoSession;

    public McpClient(IMcpTransport transport, string clientName, string clientVersion)
    {
        _transport = transport;
        _clientName = clientName;
        _clientVersion = clientVersion;
    }

    /// <summary>Every tool the server offers, following <c>nextCursor</c> until the last page.</summary>
    public async Task<IReadOnlyList<McpToolDescription>> ListToolsAsync(CancellationToken cancellationToken)
    {
        var tools = new List<McpToolDescription>();
        var cursors = new HashSet<string>(StringComparer.Ordinal);
        string? cursor = null;
        for (var page = 0; ; page++)
        {
            if (page >= MaxPages)
            {
                throw new McpException(-32603, $"the MCP server's tool list runs past {MaxPages} pages");
            }

            var parameters = cursor is null ? new JsonObject() : new JsonObject { ["cursor"] = cursor };
            var result = await RequestAsync("tools/list", parameters, cancellationToken).ConfigureAwait(false);
            if (result.TryGetProperty("tools", out var list) && list.ValueKind == JsonValueKind.Array)
            {
                foreach (var tool in list.EnumerateArray())
                {
                    tools.Add(Describe(tool));
                }
            }

            cursor = result.TryGetProperty("nextCursor", out var next) && next.ValueKind == JsonValueKind.String
                ? next.GetString()
                : null;
            if (string.IsNullOrEmpty(cursor))
            {
                return tools;
            }

            // A cursor seen before would page in a circle.
            if (!cursors.Add(cursor))
            {
                throw new McpException(-32603, "the MCP server repeated a tools/list cursor");
            }
        }
    }

    /// <summary>
    /// Calls one tool and returns the raw <c>CallToolResult</c> (content, isError,
    /// structuredContent). <paramref name="meta"/> travels as the request's <c>_meta</c>.
    /// </summary>
    public Task<JsonElement> CallToolAsync(string name, JsonObject arguments, JsonObject? meta, CancellationToken cancellationToken)
    {
        var parameters = new JsonObject { ["name"] = name, ["arguments"] = arguments.DeepClone() };
        if (meta is not null)
        {
            parameters["_meta"] = meta.DeepClone();
        }

        return RequestAsync("tools/call", parameters, cancellationToken);
    }

    private async Task<JsonElement> RequestAsync(string method, JsonObject parameters, CancellationToken cancellationToken)
    {
        for (var attempt = 0; ; attempt++)
        {
            await EnsureSessionAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // A fresh copy per attempt: the transport parents the node into its envelope.
                return await _transport.InvokeAsync(method, parameters.DeepClone(), cancellationToken).ConfigureAwait(false);
            }
            catch (McpSessionExpiredException) when (attempt == 0)
            {
                // The server never saw this request under a session it knows, so it is sent once
                // more after a new handshake; a second expiry is the caller's.
            }
        }
    }

    private async Task EnsureSessionAsync(CancellationToken cancellationToken)
    {
        if (Volatile.Read(ref _sessionGeneration) is var current && current != NoSession && current == _transport.Generation)
        {
            return;
        }

        await _handshake.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_sessionGeneration != NoSession && _sessionGeneration == _transport.Generation)
            {
                return;
            }

            var answer = await _transport.InvokeAsync("initialize", new JsonObject
            {
                ["protocolVersion"] = ProtocolVersion,
                ["capabilities"] = new JsonObject(),
                ["clientInfo"] = new JsonObject { ["name"] = _clientName, ["version"] = _clientVersion },
            }, cancellationToken).ConfigureAwait(false);

            var version = answer.TryGetProperty("protocolVersion", out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()!
                : null;
            if (version is null || !SupportedVersions.Contains(version))
            {
                throw new McpException(-32602, $"the MCP server speaks protocol '{version ?? "(none)"}', which this client does not");
            }

            await _transport.NotifyAsync("notifications/initialized", null, cancellationToken).ConfigureAwait(false);
            // Read after the handshake: a stdio transport starts its process (and takes its
            // generation) on the first message.
            Volatile.Write(ref _sessionGeneration, _transport.Generation);
        }
        finally
        {
            _handshake.Release();
        }
    }

    private static McpToolDescription Describe(JsonElement tool)
    {
        if (tool.ValueKind != JsonValueKind.Object
            || !tool.TryGetProperty("name", out var name) || name.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(name.GetString()))
        {
            throw new McpException(-32603, "the MCP server listed a tool without a name");
        }

        var description = tool.TryGetProperty("description", out var text) && text.ValueKind == JsonValueKind.String
            ? text.GetString()!
            : string.Empty;
        var schema = tool.TryGetProperty("inputSchema", out var input) && input.ValueKind == JsonValueKind.Object
            ? input.Clone()
            : JsonSerializer.SerializeToElement(new JsonObject { ["type"] = "object" });
        return new McpToolDescription(name.GetString()!, description, schema, tool.Clone());
    }
}
