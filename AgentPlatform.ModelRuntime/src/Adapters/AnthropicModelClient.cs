namespace AgentPlatform.ModelRuntime.Adapters;

using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using AgentPlatform.Abstractions;
using Microsoft.Extensions.Options;

/// <summary>
/// Anthropic Messages API (IRawModelCompletionClient): the decision's schema goes in as a
/// forced 'emit_result' tool input_schema. AnthropicOptions.BaseAddress is the
/// endpoint base; requests go to its /messages path.
/// Schemas go out strict by default (StrictSchema.ToStrict). Values that were
/// carried as JSON-encoded strings are decoded back before leaving the adapter.
/// A 400 rejecting "tool_choice" demotes the client to tool_choice auto plus a
/// steering line in the system prompt; a 400 rejecting schema/strict demotes
/// to plain schemas. Both retry and stick for the client's lifetime.
/// max_tokens is floored at AnthropicOptions.MaxOutputTokens.
/// </summary>
public sealed class AnthropicModelClient(HttpClient http, IOptions<AnthropicOptions> options) : IRawModelCompletionClient
{
    const string ToolName = "emit_result";
    public const string AutoToolLine = "\n\nAnswer only by calling the emit_result tool, exactly once.";
    /// <summary>
    /// Demotion flags are shared by every call on this instance; once cleared they are never set
    /// back, so later requests start in the demoted mode.
    /// </summary>
    volatile bool _forcedTool = true;
    volatile bool _strict = true;

    public ModelDescriptor Descriptor { get; } = new(
        new ModelId((options.Value.Placement == ModelPlacement.Local ? "local" : "central") + "/" + options.Value.Model),
        "anthropic", options.Value.Placement,
        new HashSet<ModelCapability>
        {
            ModelCapability.StructuredOutput, ModelCapability.ToolUse,
            ModelCapability.Vision, ModelCapability.Streaming,
        }.Where(c => c != ModelCapability.Vision || options.Value.Vision).ToHashSet(),
        options.Value.MaxContextTokens, QuantizationMode.ProviderManaged, null);

    public async Task<RawModelCompletion> CompleteAsync(RawModelPrompt prompt, CancellationToken cancellationToken)
    {
        // The hosted path carries its own configured output ceiling, which the
        // engine budget never undercuts.
        int maxTokens = Math.Max(prompt.MaxOutputTokens, options.Value.MaxOutputTokens);
        var plainSchema = ParseSchema(prompt.SchemaJson);
        // Strict conversion also returns the paths of subschemas sent as JSON strings; in plain
        // mode the list is empty, so no decoding happens afterwards.
        var (sentSchema, stringPaths) = _strict ? StrictSchema.ToStrict(plainSchema) : (plainSchema, Array.Empty<string[]>());
        var endpoint = new Uri(options.Value.BaseAddress.ToString().TrimEnd('/') + "/messages");
        JsonObject? body = null;
        // At most three attempts: the forced->auto and strict->plain demotion
        // retries can stack.
        for (var attempt = 0; attempt < 3 && body is null; attempt++)
        {
            // The body is rebuilt on each pass because a demotion changes tool_choice, the system
            // text and the strict flag read by BuildBody.
            var payload = BuildBody(prompt, maxTokens, sentSchema).ToJsonString();
            // Transient failures are retried inside SendWithRetriesAsync; this loop only handles
            // the two recognized 400 refusals.
            using var response = await ModelHttp.SendWithRetriesAsync(http, () => NewRequest(endpoint, payload), cancellationToken).ConfigureAwait(false);
            var responsePayload = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                body = JsonNode.Parse(responsePayload) as JsonObject
                    ?? throw new InvalidOperationException("Anthropic returned an empty message response.");
                break;
            }
            // Tool_choice is checked before strict: RejectsStrictSchema returns false for any body
            // naming tool_choice, so one refusal never clears both flags.
            if (response.StatusCode == HttpStatusCode.BadRequest && _forcedTool && RejectsForcedToolChoice(responsePayload))
            {
                // Demote to tool_choice auto plus the steering line in the
                // system prompt; the engine's fail-closed parse stays.
                _forcedTool = false;
                continue;
            }
            if (response.StatusCode == HttpStatusCode.BadRequest && _strict && RejectsStrictSchema(responsePayload))
            {
                // Dropping strict also resets the string paths, because a plain schema sends no
                // string-encoded subschemas to decode.
                _strict = false;
                (sentSchema, stringPaths) = (plainSchema, Array.Empty<string[]>());
                continue;
            }
            // Any other non-success status, or a repeated refusal after its flag is already
            // cleared, ends the call here.
            throw new HttpRequestException(
                $"Response status code does not indicate success: {(int)response.StatusCode} ({response.ReasonPhrase}).",
                null,
                response.StatusCode);
        }
        if (body is null)
        {
            // Reached only when all three attempts ended in a demotion retry without a successful
            // response.
            throw new InvalidOperationException("Anthropic request kept failing after switching tool choice and strict mode.");
        }
        var usage = body["usage"] as JsonObject;
        // Missing or non-integer usage fields count as 0 rather than failing the call.
        var promptTokens = Tokens(usage, "input_tokens");
        var completionTokens = Tokens(usage, "output_tokens");
        if (Text(body["stop_reason"]) == "max_tokens")
        {
            // Budget exhausted mid tool-use: a partial tool_use block is never
            // returned as a decision.
            return new RawModelCompletion(string.Empty, promptTokens, completionTokens, TimeSpan.Zero);
        }
        var content = (body["content"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
        // Only the first emit_result block is used; any other tool_use blocks are ignored.
        var toolUse = content.FirstOrDefault(b => Text(b["type"]) == "tool_use" && Text(b["name"]) == ToolName);
        if (toolUse is null)
        {
            if (!_forcedTool)
            {
                // 'auto' allowed the model to answer in plain text -- the
                // engine parses it the same fail-closed way.
                var plain = string.Concat(content.Where(b => Text(b["type"]) == "text").Select(b => Text(b["text"]) ?? ""));
                return new RawModelCompletion(plain, promptTokens, completionTokens, TimeSpan.Zero);
            }
            // In forced mode a missing tool block fails, so plain text is never mistaken for a
            // decision.
            throw new InvalidOperationException("Anthropic response contained no forced 'emit_result' tool_use block.");
        }
        // Cloned so decoding works on a detached copy and does not change the parsed response.
        var decision = toolUse["input"]?.DeepClone();
        if (stringPaths.Count > 0)
        {
            // Strict subschemas traveled as JSON strings; decode them back so
            // the engine parser sees the declared contract.
            decision = StrictSchema.DecodeJsonStrings(decision, stringPaths);
        }
        return new RawModelCompletion(
            decision?.ToJsonString() ?? "{}",
            promptTokens, completionTokens, TimeSpan.Zero);
    }

    JsonObject BuildBody(RawModelPrompt prompt, int maxTokens, JsonNode schema)
    {
        var tool = new JsonObject
        {
            ["name"] = ToolName,
            ["description"] = "Return the structured result.",
            ["input_schema"] = schema.DeepClone(),
        };
        if (_strict)
        {
            // Sent only while strict; after demotion the tool carries no strict key.
            tool["strict"] = true;
        }
        var body = new JsonObject
        {
            ["model"] = options.Value.Model,
            ["max_tokens"] = maxTokens,
        };
        if (options.Value.Temperature is { } temperature)
        {
            body["temperature"] = temperature;
        }
        body["system"] = new JsonArray(new JsonObject
        {
            ["type"] = "text",
            // Steering rides the system prompt; in auto mode the tool
            // instruction is appended.
            ["text"] = _forcedTool
                ? prompt.System
                : prompt.System + AutoToolLine,
            ["cache_control"] = new JsonObject { ["type"] = "ephemeral" },
        });
        body["messages"] = new JsonArray(new JsonObject
        {
            ["role"] = "user",
            ["content"] = Vision.AnthropicUserContent(prompt.User, prompt.Request?.Images, options.Value.Vision),
        });
        body["tools"] = new JsonArray(tool);
        // Forced tool_choice unless a rejection demoted the client to auto.
        body["tool_choice"] = _forcedTool
            ? new JsonObject { ["type"] = "tool", ["name"] = ToolName }
            : new JsonObject { ["type"] = "auto" };
        if (!string.IsNullOrEmpty(options.Value.Effort))
        {
            // Opt-in only.
            body["output_config"] = new JsonObject { ["effort"] = options.Value.Effort };
        }
        return body;
    }

    HttpRequestMessage NewRequest(Uri endpoint, string payload)
    {
        // Constructed per attempt: one HttpRequestMessage cannot be sent twice.
        var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new StringContent(payload, Encoding.UTF8, "application/json"),
        };
        request.Headers.TryAddWithoutValidation("anthropic-version", options.Value.AnthropicVersion);
        if (!string.IsNullOrEmpty(options.Value.ApiKey))
        {
            request.Headers.TryAddWithoutValidation("x-api-key", options.Value.ApiKey);
        }
        return request;
    }

    // Recognized refusal contracts, never a general error classification
    // (everything else fails closed).

    /// <summary>A 400 that names tool_choice: the forced 'tool' tool_choice was
    /// refused.</summary>
    public static bool RejectsForcedToolChoice(string body) =>
        body.Contains("tool_choice", StringComparison.Ordinal);

    /// <summary>A 400 that names the schema or strict mode; a response that also
    /// names tool_choice belongs to the tool_choice clause first (the two
    /// demotions stack).</summary>
    public static bool RejectsStrictSchema(string body) =>
        !body.Contains("tool_choice", StringComparison.Ordinal) &&
        (body.Contains("schema", StringComparison.OrdinalIgnoreCase) ||
         body.Contains("strict", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns null for missing nodes and for non-string values, so comparisons on it are simply
    /// false.
    /// </summary>
    static string? Text(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    static int Tokens(JsonObject? usage, string name) =>
        usage?[name] is JsonValue value && value.TryGetValue<int>(out var count) ? count : 0;

    /// <summary>
    /// A null, blank, unparsable or JSON-null schema falls back to an unconstrained object schema
    /// instead of failing the request.
    /// </summary>
    static JsonNode ParseSchema(string? schemaJson)
    {
        if (!string.IsNullOrWhiteSpace(schemaJson))
        {
            try { return JsonNode.Parse(schemaJson) ?? new JsonObject { ["type"] = "object" }; }
            catch (JsonException) { }
        }
        return new JsonObject { ["type"] = "object" };
    }
}
