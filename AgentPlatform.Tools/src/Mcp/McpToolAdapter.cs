using System.Text.Json;
using System.Text.Json.Nodes;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Tools.Mcp;

/// <summary>
/// One imported MCP tool as a platform tool. Each call is a <c>tools/call</c> under the
/// definition's timeout; a result flagged <c>isError</c> is a failed execution; text content is
/// the output, images and embedded resources go to the artifact store. The output is
/// untrusted external data whatever the server says.
/// </summary>
public sealed class McpToolAdapter : IExecutableTool, IToolArgumentCheck
{
    private readonly IArtifactStore? _artifacts;
    private readonly TimeProvider _timeProvider;

    internal McpToolAdapter(McpClient client, McpToolDescription remote, ToolDefinition definition, string pin,
        IArtifactStore? artifacts, TimeProvider timeProvider)
    {
        Client = client;
        Remote = remote;
        Definition = definition;
        Pin = pin;
        _artifacts = artifacts;
        _timeProvider = timeProvider;
    }

    /// <summary>The tool's name on its server (the platform name is the prefixed one).</summary>
    public string RemoteName => Remote.Name;

    public ToolDefinition Definition { get; }

    public ITransactionalExecution? Transactional => null;

    internal McpClient Client { get; }

    internal McpToolDescription Remote { get; }

    /// <summary>The pin of the definition the tool was imported with.</summary>
    internal string Pin { get; }

    /// <summary>Every call touches the one remote tool, named <c>mcp/&lt;platform name&gt;</c>.</summary>
    public string? ResolveResource(JsonElement arguments) => "mcp/" + Definition.Name;

    public string? ArgumentError(JsonElement arguments) => ArgumentProblem(Remote.InputSchema, arguments);

    public Task<ToolValidationResult> ValidateAsync(ToolRequest request, ToolContext context, CancellationToken ct) =>
        Task.FromResult(ArgumentError(request.Arguments) is { } problem
            ? ToolValidationResult.Failure(new ToolValidationError("arguments", problem))
            : ToolValidationResult.Success);

    public async Task<ToolExecutionResult> ExecuteAsync(ToolRequest request, ToolContext context, CancellationToken ct)
    {
        if (ArgumentError(request.Arguments) is { } problem)
        {
            return ToolExecutionResult.Failure(request.ProposalId, Definition.Name, "tool.arguments_invalid", problem, TimeSpan.Zero);
        }

        var started = _timeProvider.GetTimestamp();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(Definition.Timeout);
        try
        {
            var result = await Client.CallToolAsync(RemoteName, Arguments(request.Arguments), null, timeout.Token).ConfigureAwait(false);
            var content = await McpContent.ReadAsync(result, _artifacts, Definition.Name, timeout.Token).ConfigureAwait(false);
            if (content.IsError)
            {
                return ToolExecutionResult.Failure(request.ProposalId, Definition.Name, "mcp.tool_error",
                    content.Text.Length > 0 ? content.Text : $"the MCP tool '{RemoteName}' reported an error",
                    _timeProvider.GetElapsedTime(started));
            }

            return new ToolExecutionResult(request.ProposalId, Definition.Name, true,
                JsonSerializer.SerializeToElement(content.Output), null, null, _timeProvider.GetElapsedTime(started),
                content.Artifacts.FirstOrDefault(), TrustLevel.UntrustedExternalData);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return ToolExecutionResult.Failure(request.ProposalId, Definition.Name, "tool.timeout",
                $"tool exceeded its {Definition.Timeout} timeout", _timeProvider.GetElapsedTime(started));
        }
        catch (McpException e)
        {
            return ToolExecutionResult.Failure(request.ProposalId, Definition.Name, "mcp.error",
                $"MCP error {e.Code}: {e.Message}", _timeProvider.GetElapsedTime(started));
        }
        catch (Exception e) when (e is IOException or HttpRequestException or JsonException or System.ComponentModel.Win32Exception)
        {
            return ToolExecutionResult.Failure(request.ProposalId, Definition.Name, "mcp.unavailable",
                $"the MCP server could not be reached: {e.Message}", _timeProvider.GetElapsedTime(started));
        }
    }

    /// <summary>The call's arguments as an object; absent or null arguments are an empty one.</summary>
    internal static JsonObject Arguments(JsonElement arguments) =>
        arguments.ValueKind == JsonValueKind.Object ? (JsonObject)JsonNode.Parse(arguments.GetRawText())! : [];

    /// <summary>
    /// The arguments must be an object (or absent) carrying every property the schema requires;
    /// anything deeper is the server's to judge.
    /// </summary>
    internal static string? ArgumentProblem(JsonElement schema, JsonElement arguments)
    {
        if (arguments.ValueKind is not (JsonValueKind.Object or JsonValueKind.Undefined or JsonValueKind.Null))
        {
            return "arguments must be a JSON object";
        }

        if (!schema.TryGetProperty("required", out var required) || required.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var missing = required.EnumerateArray()
            .Where(r => r.ValueKind == JsonValueKind.String)
            .Select(r => r.GetString()!)
            .Where(name => arguments.ValueKind != JsonValueKind.Object || !arguments.TryGetProperty(name, out _))
            .ToList();
        return missing.Count == 0 ? null : $"missing required argument(s): {string.Join(", ", missing)}";
    }
}
