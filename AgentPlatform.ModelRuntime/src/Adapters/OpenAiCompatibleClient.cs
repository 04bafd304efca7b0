namespace AgentPlatform.ModelRuntime.Adapters;

using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using AgentPlatform.Abstractions;
using Microsoft.Extensions.Options;

/// <summary>
/// Chat-completions client for servers that speak the OpenAI protocol (OpenAI, Hugging Face
/// TGI, vLLM, llama.cpp, ...): one non-streaming POST to {BaseAddress}/chat/completions per call.
/// With <see cref="SchemaStyle.JsonSchema"/> the schema goes out strict (StrictSchema.ToStrict)
/// and string-encoded values are decoded from the reply; with <see cref="SchemaStyle.JsonObject"/>
/// the server only enforces JSON and the schema rides in the system prompt. A reply cut by the
/// length limit comes back as empty text. A 400 naming reasoning_effort drops the effort and
/// retries; the drop sticks for the client's lifetime.
/// </summary>
public sealed class OpenAiCompatibleClient : IRawModelCompletionClient
{
    readonly HttpClient _http;
    readonly OpenAiCompatibleOptions _options;
    readonly Uri _endpoint;
    volatile bool _effort;

    public OpenAiCompatibleClient(HttpClient http, IOptions<OpenAiCompatibleOptions> options)
    {
        _http = http;
        _options = options.Value;
        var baseAddress = _options.BaseAddress
            ?? throw new InvalidOperationException("OpenAiCompatibleOptions.BaseAddress must be set.");
        _endpoint = new Uri(baseAddress.ToString().TrimEnd('/') + "/chat/completions");
        _effort = !string.IsNullOrEmpty(_options.Effort);
        var capabilities = new HashSet<ModelCapability> { ModelCapability.StructuredOutput, ModelCapability.ToolUse };
        if (_options.Vision)
        {
            capabilities.Add(ModelCapability.Vision);
        }

        Descriptor = new(
            new ModelId((_options.Placement == ModelPlacement.Local ? "local" : "central") + "/" + _options.Model),
            _options.Provider, _options.Placement, capabilities,
            _options.MaxContextTokens, QuantizationMode.ProviderManaged, null);
    }

    public ModelDescriptor Descriptor { get; }

    public async Task<RawModelCompletion> CompleteAsync(RawModelPrompt prompt, CancellationToken cancellationToken)
    {
        var schema = ParseSchema(prompt.SchemaJson);
        if (_options.ThoughtField && schema is JsonObject objectSchema)
        {
            schema = StrictSchema.AddThoughtField(objectSchema);
        }

        var stripThought = _options.ThoughtField && schema is JsonObject;

        IReadOnlyList<string[]> stringPaths = [];
        JsonObject responseFormat;
        var system = prompt.System;
        if (_options.SchemaStyle == SchemaStyle.JsonSchema && schema is not null)
        {
            (var strict, stringPaths) = StrictSchema.ToStrict(schema);
            responseFormat = new JsonObject
            {
                ["type"] = "json_schema",
                ["json_schema"] = new JsonObject { ["name"] = "result", ["schema"] = strict, ["strict"] = true },
            };
        }
        else
        {
            // json_object mode constrains only the syntax, and OpenAI refuses it unless the
            // messages mention JSON; the schema in the system prompt covers both.
            responseFormat = new JsonObject { ["type"] = "json_object" };
            system += schema is null
                ? "\n\nReply with one JSON object."
                : "\n\nReply with one JSON object matching this JSON Schema:\n" + schema.ToJsonString();
        }

        // The hosted path carries its own configured output ceiling, which the engine budget
        // never undercuts (as in AnthropicModelClient).
        var maxTokens = Math.Max(prompt.MaxOutputTokens, _options.MaxOutputTokens);
        // Loops at most twice: only the effort demotion retries, and it happens once.
        while (true)
        {
            var payload = BuildBody(prompt, system, maxTokens, responseFormat).ToJsonString();
            using var response = await ModelHttp.SendWithRetriesAsync(_http, () => NewRequest(payload), cancellationToken)
                .ConfigureAwait(false);
            var responsePayload = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return ParseReply(responsePayload, stringPaths, stripThought);
            }

            if (response.StatusCode == HttpStatusCode.BadRequest && _effort
                && responsePayload.Contains("reasoning_effort", StringComparison.Ordinal))
            {
                _effort = false;
                continue;
            }

            throw new HttpRequestException(
                $"Response status code does not indicate success: {(int)response.StatusCode} ({response.ReasonPhrase}): " +
                responsePayload[..Math.Min(responsePayload.Length, 500)],
                null,
                response.StatusCode);
        }
    }

    JsonObject BuildBody(RawModelPrompt prompt, string system, int maxTokens, JsonObject responseFormat)
    {
        var body = new JsonObject
        {
            ["model"] = _options.Model,
            ["messages"] = new JsonArray(
                new JsonObject { ["role"] = "system", ["content"] = system },
                new JsonObject
                {
                    ["role"] = "user",
                    ["content"] = Vision.OpenAiUserContent(prompt.User, prompt.Request?.Images, _options.Vision),
                }),
        };
        if (_options.Temperature is { } temperature)
        {
            body["temperature"] = temperature;
        }

        body[_options.MaxCompletionTokens ? "max_completion_tokens" : "max_tokens"] = maxTokens;
        body["response_format"] = responseFormat.DeepClone();
        if (_effort)
        {
            body["reasoning_effort"] = _options.Effort;
        }

        return body;
    }

    HttpRequestMessage NewRequest(string payload)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, _endpoint)
        {
            Content = new StringContent(payload, Encoding.UTF8, "application/json"),
        };
        if (!string.IsNullOrEmpty(_options.ApiKey))
        {
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _options.ApiKey);
        }

        foreach (var (name, value) in _options.Headers ?? Enumerable.Empty<KeyValuePair<string, string>>())
        {
            request.Headers.TryAddWithoutValidation(name, value);
        }

        return request;
    }

    static RawModelCompletion ParseReply(string payload, IReadOnlyList<string[]> stringPaths, bool stripThought)
    {
        var body = JsonNode.Parse(payload) as JsonObject
            ?? throw new InvalidOperationException("The server returned an empty chat completion.");
        var choice = (body["choices"] as JsonArray)?.FirstOrDefault() as JsonObject
            ?? throw new InvalidOperationException("The chat completion contained no choices.");
        var usage = body["usage"] as JsonObject;
        var promptTokens = Tokens(usage, "prompt_tokens");
        var completionTokens = Tokens(usage, "completion_tokens");
        // A reply cut off by the length limit is dropped to empty instead of passing on
        // truncated JSON; a missing content (e.g. a refusal) is empty too.
        var content = Text(choice["finish_reason"]) == "length"
            ? string.Empty
            : Text((choice["message"] as JsonObject)?["content"]) ?? string.Empty;
        return new RawModelCompletion(
            StrictSchema.RewriteReply(content, stringPaths, stripThought), promptTokens, completionTokens, TimeSpan.Zero);
    }

    static string? Text(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    static int Tokens(JsonObject? usage, string name) =>
        usage?[name] is JsonValue value && value.TryGetValue<int>(out var count) ? count : 0;

    /// <summary>
    /// A blank, unparsable or JSON-null schema gives null, which is sent as json_object mode
    /// instead of failing the request.
    /// </summary>
    static JsonNode? ParseSchema(string? schemaJson)
    {
        if (string.IsNullOrWhiteSpace(schemaJson))
        {
            return null;
        }

        try { return JsonNode.Parse(schemaJson); }
        catch (JsonException) { return null; }
    }
}
