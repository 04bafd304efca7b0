using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Tools.A2A;

/// <summary>
/// The A2A *server* side - the inverse of <see cref="A2aAgentTool"/>. It serves a minimal
/// JSON-RPC 2.0 profile for one exposed agent:
/// <list type="bullet">
/// <item><c>agent/card</c> - the agent's name and description, taken from its charter;</item>
/// <item><c>message/send</c> - builds an unpriced <see cref="AgentTask"/> from the message's
/// text parts and hands it to <see cref="ILocalAgentRuntime.RunAsync"/>.</item>
/// </list>
/// It takes and returns raw <see cref="JsonElement"/>s.
/// </summary>
public sealed class A2aServerHandler(
    ILocalAgentRuntime runtime,
    ICharterStore charterStore,
    AgentId agentId,
    TimeProvider? timeProvider = null)
{
    private readonly TimeProvider _time = timeProvider ?? TimeProvider.System;

    /// <summary>
    /// Handles one JSON-RPC request body - JSON-RPC errors come back INSIDE the returned
    /// response document (<c>{"jsonrpc":"2.0","id":…,"error":{"code":…,"message":…}}</c>), never
    /// as a thrown exception; an unknown method is a JSON-RPC method-not-found error too.
    /// </summary>
    public async Task<JsonElement> HandleAsync(JsonElement request, CancellationToken cancellationToken = default)
    {
        // A missing id or a non-object body yields a null id, so the response carries "id": null.
        // The id is re-parsed into a node so it can be placed in a fresh response tree, keeping a
        // string, number or null id as sent.
        var requestId = request.ValueKind == JsonValueKind.Object && request.TryGetProperty("id", out var idElement)
            ? JsonNode.Parse(idElement.GetRawText())
            : null;
        // A method that is absent or not a string becomes null, which falls to method-not-found
        // with an empty name after the prefix.
        var method = request.ValueKind == JsonValueKind.Object
                     && request.TryGetProperty("method", out var methodElement)
                     && methodElement.ValueKind == JsonValueKind.String
            ? methodElement.GetString()
            : null;

        // Every branch returns a response document; none of them throws a JSON-RPC error.
        return method switch
        {
            "agent/card" => await CardAsync(requestId, cancellationToken).ConfigureAwait(false),
            "message/send" => await MessageSendAsync(requestId, request, cancellationToken).ConfigureAwait(false),
            _ => Error(requestId, -32601, "method not found: " + method),
        };
    }

    private async Task<JsonElement> CardAsync(JsonNode? requestId, CancellationToken ct)
    {
        // The card is read from the charter on each call, so a changed charter shows up on the
        // next request.
        var charter = await charterStore.GetAsync(agentId, ct).ConfigureAwait(false);
        if (charter is null)
            return Error(requestId, -32001, "no charter for the exposed agent");

        var body = new JsonObject
        {
            ["name"] = charter.Role.Value,
            ["description"] = charter.Objective,
        };
        return Result(requestId, body);
    }

    /// <summary>
    /// The request object shape was already confirmed by the method lookup before this runs.
    /// </summary>
    private async Task<JsonElement> MessageSendAsync(JsonNode? requestId, JsonElement request,
                                                      CancellationToken ct)
    {
        // params.message.parts: the client's new turn - at least one text part.
        var text = request.TryGetProperty("params", out var paramsElement)
                   && paramsElement.ValueKind == JsonValueKind.Object
                   && paramsElement.TryGetProperty("message", out var messageElement)
                   && messageElement.ValueKind == JsonValueKind.Object
                   && messageElement.TryGetProperty("parts", out var partsElement)
            ? A2aAgentTool.TextFromParts(partsElement).Trim()
            : string.Empty;

        // Parts containing only whitespace trim to empty and are rejected like missing parts,
        // before any task is created.
        if (text.Length == 0)
            return Error(requestId, -32602, "message/send requires params.message.parts with at least one text part");

        // An unpriced task with a fresh TaskId per request; no parent task and no priority set.
        var task = new AgentTask(
            Id: TaskId.New(),
            AssignedAgent: agentId,
            Goal: AgentGoal.Simple(text),
            ParentTaskId: null,
            CreatedAt: _time.GetUtcNow());

        // Runtime failures and cancellation are not turned into JSON-RPC errors here; they
        // propagate to the caller.
        var result = await runtime.RunAsync(task, ct).ConfigureAwait(false);

        // The status enum name is camel-cased, so a member named InProgress is sent as
        // "inProgress".
        var resultObject = new JsonObject
        {
            ["parts"] = new JsonArray(new JsonObject
            {
                ["kind"] = "text",
                ["text"] = result.Summary,
            }),
            ["status"] = JsonNamingPolicy.CamelCase.ConvertName(result.Status.ToString()),
        };
        return Result(requestId, resultObject);
    }

    private static JsonElement Result(JsonNode? requestId, JsonObject result)
    {
        var response = new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = requestId,
            ["result"] = result,
        };
        // Serializing the node tree gives a standalone element that does not depend on the
        // request's document.
        return JsonSerializer.SerializeToElement(response);
    }

    private static JsonElement Error(JsonNode? requestId, int code, string message)
    {
        var response = new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = requestId,
            ["error"] = new JsonObject
            {
                ["code"] = code,
                ["message"] = message,
            },
        };
        return JsonSerializer.SerializeToElement(response);
    }
}
