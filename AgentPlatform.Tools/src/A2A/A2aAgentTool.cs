using System.ComponentModel;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using AgentPlatform.Abstractions;
using AgentPlatform.Tools.Toolkit;

namespace AgentPlatform.Tools.A2A;

/// <summary>Arguments of an A2A agent tool.</summary>
public sealed record A2aAgentRequest(
    [property: Description("The message for the remote agent: the whole request, as it knows nothing of your task.")]
    string Message);

/// <summary>
/// The remote agent's answer: the state it reported and the text of its reply. It comes from
/// outside the platform, so it is untrusted data whatever the tool is registered with.
/// </summary>
public sealed record A2aAgentResult(string Status, string Text) : IToolOutputTrust
{
    [JsonIgnore]
    public TrustLevel? OutputTrust => TrustLevel.UntrustedExternalData;
}

/// <summary>
/// The A2A *client* side (the inverse of <see cref="A2aServerHandler"/>): a tool that sends the
/// agent's message to one remote A2A agent with JSON-RPC <c>message/send</c> over HTTP and returns
/// the text of its reply. The call's proposal id is the JSON-RPC id and the message id, so a
/// retried call is the same message to a server that deduplicates. A task kept local never
/// leaves the host: with a local-only placement only a loopback endpoint is called.
/// </summary>
public sealed class A2aAgentTool : ToolkitTool<A2aAgentRequest, A2aAgentResult>
{
    /// <summary>The largest reply read, in bytes.</summary>
    public const int MaxResponseBytes = 1_000_000;

    /// <summary>The most reply characters returned.</summary>
    public const int MaxTextChars = 50_000;

    private readonly Uri _endpoint;
    private readonly HttpClient _http;

    /// <param name="name">The tool name the agent calls the remote agent by, e.g. <c>ask-analyst</c>.</param>
    /// <param name="endpoint">The remote agent's JSON-RPC endpoint (absolute http or https URL).</param>
    /// <param name="http">The client the calls go through; its handler decides proxies and redirects.</param>
    /// <param name="description">What the remote agent is good for, for the model; a generic line when null.</param>
    public A2aAgentTool(string name, Uri endpoint, HttpClient http, string? description = null)
        : base(Define(
            name,
            description ?? $"send a message to the remote agent '{name}' and get its reply",
            ToolOperation.Network,
            SideEffectKind.ExternalNetwork,
            RiskTier.SignificantSharedWrite,
            "a2a/" + name,
            120,
            10,
            false))
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        if (!endpoint.IsAbsoluteUri || (endpoint.Scheme != Uri.UriSchemeHttp && endpoint.Scheme != Uri.UriSchemeHttps))
        {
            throw new ArgumentException("an A2A endpoint is an absolute http or https URL", nameof(endpoint));
        }

        (_endpoint, _http) = (endpoint, http);
    }

    /// <summary><c>a2a/&lt;tool name&gt;</c>: one resource per remote agent.</summary>
    public override string ResolveResource(A2aAgentRequest request) => Definition.ResourceScopePattern;

    public override async Task<A2aAgentResult> ExecuteAsync(A2aAgentRequest request, ToolContext context, CancellationToken ct)
    {
        var code = Definition.Name;
        if (string.IsNullOrWhiteSpace(request.Message))
        {
            throw new ToolExecutionException($"{code}.empty_message", "the remote agent needs a message");
        }

        if (context.Placement == DataPlacement.LocalOnly && !_endpoint.IsLoopback)
        {
            throw new ToolExecutionException($"{code}.placement", "this task's data must stay local, and the remote agent is not on this host");
        }

        var id = context.ProposalId.Value.ToString("N");
        var body = new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id,
            ["method"] = "message/send",
            ["params"] = new JsonObject
            {
                ["message"] = new JsonObject
                {
                    ["role"] = "user",
                    ["messageId"] = id,
                    ["parts"] = new JsonArray(new JsonObject { ["kind"] = "text", ["text"] = request.Message }),
                },
            },
        };

        JsonElement response;
        try
        {
            using var content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            using var reply = await _http.PostAsync(_endpoint, content, ct).ConfigureAwait(false);
            if (!reply.IsSuccessStatusCode)
            {
                throw new ToolExecutionException($"{code}.http_error", $"the remote agent answered HTTP {(int)reply.StatusCode}");
            }

            response = await ReadAsync(reply, code, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new ToolExecutionException($"{code}.unreachable", $"the remote agent could not be reached: {ex.Message}");
        }

        if (response.ValueKind != JsonValueKind.Object)
        {
            throw new ToolExecutionException($"{code}.invalid_response", "the remote agent's reply is not a JSON-RPC response");
        }

        if (response.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
        {
            var message = error.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : "no message";
            var number = error.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetRawText() : "?";
            throw new ToolExecutionException($"{code}.remote_error", $"the remote agent refused the message ({number}): {message}");
        }

        if (!response.TryGetProperty("result", out var result) || result.ValueKind != JsonValueKind.Object)
        {
            throw new ToolExecutionException($"{code}.invalid_response", "the remote agent's reply has no result");
        }

        var text = ReplyText(result);
        if (text.Length > MaxTextChars)
        {
            text = text[..MaxTextChars] + "…(truncated)";
        }

        return new A2aAgentResult(Status(result), text);
    }

    /// <summary>
    /// The text of an A2A message's <c>parts</c> array: every part of kind <c>text</c> (or the
    /// older <c>type</c>) with a string <c>text</c>, joined by newlines. Anything else, including
    /// a non-array, gives an empty string.
    /// </summary>
    public static string TextFromParts(JsonElement parts)
    {
        if (parts.ValueKind != JsonValueKind.Array)
            return string.Empty;

        var texts = new List<string>();
        foreach (var part in parts.EnumerateArray())
        {
            if (part.ValueKind == JsonValueKind.Object
                && (IsText(part, "kind") || IsText(part, "type"))
                && part.TryGetProperty("text", out var text)
                && text.ValueKind == JsonValueKind.String)
                texts.Add(text.GetString()!);
        }
        return string.Join("\n", texts);
    }

    private static bool IsText(JsonElement part, string property)
        => part.TryGetProperty(property, out var kind) && kind.ValueKind == JsonValueKind.String && kind.GetString() == "text";

    /// <summary>The reply body, refused when it is larger than <see cref="MaxResponseBytes"/> or not JSON.</summary>
    private static async Task<JsonElement> ReadAsync(HttpResponseMessage reply, string code, CancellationToken ct)
    {
        await using var stream = await reply.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var buffer = new byte[MaxResponseBytes + 1];
        var read = 0;
        int n;
        while (read < buffer.Length && (n = await stream.ReadAsync(buffer.AsMemory(read), ct).ConfigureAwait(false)) > 0)
        {
            read += n;
        }

        if (read > MaxResponseBytes)
        {
            throw new ToolExecutionException($"{code}.response_too_large", $"the remote agent's reply is larger than {MaxResponseBytes} bytes");
        }

        try
        {
            using var document = JsonDocument.Parse(buffer.AsMemory(0, read));
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            throw new ToolExecutionException($"{code}.invalid_response", "the remote agent's reply is not JSON");
        }
    }

    /// <summary>
    /// A message result carries its own <c>parts</c>; a task result carries them in its status
    /// message and its artifacts.
    /// </summary>
    private static string ReplyText(JsonElement result)
    {
        if (result.TryGetProperty("parts", out var parts))
        {
            return TextFromParts(parts);
        }

        var texts = new List<string>();
        if (result.TryGetProperty("status", out var status) && status.ValueKind == JsonValueKind.Object
            && status.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.Object
            && message.TryGetProperty("parts", out var statusParts))
        {
            texts.Add(TextFromParts(statusParts));
        }

        if (result.TryGetProperty("artifacts", out var artifacts) && artifacts.ValueKind == JsonValueKind.Array)
        {
            foreach (var artifact in artifacts.EnumerateArray())
            {
                if (artifact.ValueKind == JsonValueKind.Object && artifact.TryGetProperty("parts", out var artifactParts))
                {
                    texts.Add(TextFromParts(artifactParts));
                }
            }
        }

        return string.Join("\n", texts.Where(t => t.Length > 0));
    }

    /// <summary>The state named by <c>status</c> (a string, or an object's <c>state</c>); <c>unknown</c> when none is.</summary>
    private static string Status(JsonElement result)
    {
        if (result.TryGetProperty("status", out var status))
        {
            if (status.ValueKind == JsonValueKind.String)
            {
                return status.GetString()!;
            }

            if (status.ValueKind == JsonValueKind.Object && status.TryGetProperty("state", out var state) && state.ValueKind == JsonValueKind.String)
            {
                return state.GetString()!;
            }
        }

        return "unknown";
    }
}
