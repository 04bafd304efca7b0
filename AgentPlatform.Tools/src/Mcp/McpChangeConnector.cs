using System.Text.Json;
using System.Text.Json.Nodes;
using AgentPlatform.Tools.Toolkit;

namespace AgentPlatform.Tools.Mcp;

/// <summary>
/// A server's change-labelled tools as one change target: each tool is an action. MCP offers no
/// dry run, so the preview is the call itself (its arguments, checked against the schema); the
/// version is the pin of the tool's current definition, so a tool redefined between preview and
/// apply shows up as drift; apply is the <c>tools/call</c>, with the idempotency key in its
/// <c>_meta</c>.
/// </summary>
public sealed class McpChangeConnector : IChangeConnector
{
    /// <summary>JSON-RPC codes that mean the server refused the request before acting on it.</summary>
    private static readonly HashSet<int> RefusedBeforeActing = [-32700, -32600, -32601, -32602];

    private readonly Dictionary<string, McpToolAdapter> _tools;

    public McpChangeConnector(string name, IReadOnlyList<McpToolAdapter> adapters)
    {
        Name = name;
        _tools = adapters.ToDictionary(a => a.RemoteName, StringComparer.Ordinal);
        Actions = adapters.Select(a => new ChangeAction(a.RemoteName, a.Definition.Description, a.Remote.InputSchema)).ToList();
    }

    public string Name { get; }

    public string Description => $"actions offered by the MCP server '{Name}'";

    public IReadOnlyList<ChangeAction> Actions { get; }

    public async Task<ChangePreview> PreviewAsync(string action, JsonObject arguments, CancellationToken ct)
    {
        var tool = Checked(action, arguments);
        var version = await CurrentVersionAsync(action, arguments, ct).ConfigureAwait(false)
                      ?? throw new ChangeException("change.target_unavailable",
                          $"the MCP server '{Name}' no longer lists '{action}', or could not be asked");
        return new ChangePreview(
            $"call '{action}' on the MCP server '{Name}'",
            null,
            arguments.DeepClone(),
            [
                $"the server's tool '{tool.RemoteName}' runs with the arguments shown",
                "the server offers no dry run: the effect is what the tool's description says it does",
            ],
            version);
    }

    /// <summary>The pin of the tool's definition as the server lists it now.</summary>
    public async Task<string?> CurrentVersionAsync(string action, JsonObject arguments, CancellationToken ct)
    {
        if (!_tools.TryGetValue(action, out var tool))
        {
            return null;
        }

        try
        {
            var listed = await tool.Client.ListToolsAsync(ct).ConfigureAwait(false);
            return listed.FirstOrDefault(t => t.Name == tool.RemoteName) is { } current
                ? McpToolImporter.Pin(current.Definition)
                : null;
        }
        catch (Exception e) when (e is McpException or IOException or HttpRequestException or JsonException
                                      || (e is OperationCanceledException && !ct.IsCancellationRequested))
        {
            return null;
        }
    }

    public async Task<ChangeOutcome> ApplyAsync(string action, JsonObject arguments, ChangePreview preview, string idempotencyKey, CancellationToken ct)
    {
        var tool = Checked(action, arguments);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(tool.Definition.Timeout);
        JsonElement result;
        try
        {
            result = await tool.Client.CallToolAsync(tool.RemoteName, arguments,
                new JsonObject { ["agentplatform/idempotencyKey"] = idempotencyKey }, timeout.Token).ConfigureAwait(false);
        }
        catch (McpException e) when (RefusedBeforeActing.Contains(e.Code))
        {
            throw new ChangeException("mcp.refused", $"the MCP server refused '{action}': {e.Message}");
        }
        catch (Exception e) when (e is McpException or IOException or HttpRequestException or JsonException
                                      || (e is OperationCanceledException && !ct.IsCancellationRequested))
        {
            // The request may have reached the server and acted before the answer was lost.
            throw new ChangeOutcomeUnknownException($"'{action}' on the MCP server '{Name}' gave no answer: {e.Message}");
        }

        var content = await McpContent.ReadAsync(result, null, $"{Name}/{action}", ct).ConfigureAwait(false);
        if (content.IsError)
        {
            throw new ChangeException("mcp.tool_error",
                content.Text.Length > 0 ? content.Text : $"the MCP tool '{action}' reported an error");
        }

        return new ChangeOutcome($"{Name}/{action}/{idempotencyKey}", content.Output);
    }

    /// <summary>The action's tool, once the arguments carry what its schema requires.</summary>
    private McpToolAdapter Checked(string action, JsonObject arguments)
    {
        if (!_tools.TryGetValue(action, out var tool))
        {
            throw new ChangeException("change.unknown_action", $"the MCP server '{Name}' offers no action '{action}'");
        }

        using var document = JsonDocument.Parse(arguments.ToJsonString());
        if (McpToolAdapter.ArgumentProblem(tool.Remote.InputSchema, document.RootElement) is { } problem)
        {
            throw new ChangeException("change.invalid_arguments", problem);
        }

        return tool;
    }
}
