/*
 * Adapts an Ollama chat endpoint to the raw completion interface. The constructor settles the base
 * address and builds a descriptor whose capability set gains Vision only when the options enable
 * it. CompleteAsync turns the prompt into one non-streaming chat request, converting the schema
 * text into a format node and optionally adding a thought field to it. It posts the request
 * through the ModelHttp retry helper and maps the response into reply text, token counts and
 * latency. A reply truncated by length comes back empty.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using AgentPlatform.Abstractions;
using Microsoft.Extensions.Options;

namespace AgentPlatform.ModelRuntime.Adapters;

public sealed class OllamaModelClient : IRawModelCompletionClient
{
    /// <summary>
    /// Null properties are left out when writing, so a null format or num_ctx is absent from the
    /// request body. The same options are used to read the response.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly HttpClient _http;
    private readonly OllamaOptions _options;

    public OllamaModelClient(HttpClient http, IOptions<OllamaOptions> options)
    {
        _http = http;
        _options = options.Value;
        // Sets the address only when the injected client has none, so an address already
        // configured on the client takes precedence.
        _http.BaseAddress ??= _options.BaseAddress;
        var capabilities = new HashSet<ModelCapability>
        {
            ModelCapability.ToolUse,
            ModelCapability.StructuredOutput,
            ModelCapability.StructuredReasoning,
        };
        // Image input is advertised only when the endpoint is configured for it; otherwise the
        // request drops the images.
        if (_options.Vision)
        {
            capabilities.Add(ModelCapability.Vision);
        }

        // The id is prefixed by placement: with Model "m", Local gives "local/m" and every other
        // placement gives "central/m". Quantization is fixed at Q4_K_M whatever the model is.
        Descriptor = new(
            new((_options.Placement == ModelPlacement.Local ? "local" : "central") + "/" + _options.Model),
            "ollama",
            _options.Placement,
            capabilities,
            MaxContextTokens: _options.EffectiveContextTokens,
            Quantization: QuantizationMode.Q4_K_M,
            Device: null);
    }

    public ModelDescriptor Descriptor { get; }

    public async Task<RawModelCompletion> CompleteAsync(RawModelPrompt prompt, CancellationToken cancellationToken)
    {
        // num_ctx is sent only when NumCtx is configured, but the value sent is
        // EffectiveContextTokens. The images go to the user message together with the Vision flag.
        var request = new ChatRequest(
            _options.Model,
            [
                new JsonObject
                {
                    ["role"] = "system",
                    ["content"] = prompt.System
                },
                Vision.OllamaUserMessage(prompt.User, prompt.Request?.Images, _options.Vision)
            ],
            Stream: false,
            Think: _options.Think,
            Format: WithThought(ParseSchema(prompt.SchemaJson)),
            KeepAlive: _options.KeepAlive,
            new ChatOptions(
                _options.Temperature,
                prompt.MaxOutputTokens,
                CachePrompt: true,
                _options.NumCtx is null ? null : _options.EffectiveContextTokens));

        // The body is serialized once. The factory below builds a new HttpRequestMessage for each
        // attempt, because one request message cannot be sent twice.
        var payload = JsonSerializer.Serialize(request, SerializerOptions);
        var uri = ChatUri(_http.BaseAddress ?? _options.BaseAddress);
        using var response = await ModelHttp.SendWithRetriesAsync(
            _http,
            () => new HttpRequestMessage(HttpMethod.Post, uri)
            {
                Content = new StringContent(payload, Encoding.UTF8, "application/json")
            },
            cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var result = await response.Content.ReadFromJsonAsync<ChatResponse>(SerializerOptions, cancellationToken)
            .ConfigureAwait(false) ?? throw new InvalidOperationException("Ollama returned an empty chat response.");
        // total_duration is in nanoseconds, and there are 100 per tick. For example, 2,500,000,000
        // ns becomes 25,000,000 ticks, which is 2.5 s. Zero or a negative value gives zero
        // latency.
        var latency = result.TotalDuration > 0
            ? TimeSpan.FromTicks(result.TotalDuration / TimeSpan.NanosecondsPerTick)
            : TimeSpan.Zero;
        var reply = result.Message?.Content ?? string.Empty;
        // done_reason "length" means generation stopped at num_predict, so the partial text is
        // discarded. Otherwise StrictSchema is told whether a thought field was added, which
        // happens only when ThoughtField is set and the format is a JSON object rather than the
        // "json" string.
        reply = result.DoneReason == "length" ? string.Empty : StrictSchema.RewriteReply(reply, [], _options.ThoughtField && request.Format is JsonObject);
        return new(reply, result.PromptEvalCount, result.EvalCount, latency);
    }

    private JsonNode? WithThought(JsonNode? format) =>
        _options.ThoughtField && format is JsonObject ? StrictSchema.AddThoughtField(format) : format;

    public static Uri ChatUri(Uri baseAddress)
    {
        var root = baseAddress.ToString().TrimEnd('/');
        return new(root + "/api/chat");
    }

    /// <summary>
    /// A blank or unparsable schema falls back to the plain "json" format so the reply is still
    /// JSON. The literal text "null" parses to null, and format is then omitted.
    /// </summary>
    private static JsonNode? ParseSchema(string schemaJson)
    {
        if (string.IsNullOrWhiteSpace(schemaJson)) return JsonValue.Create("json");
        try { return JsonNode.Parse(schemaJson); }
        catch (JsonException) { return JsonValue.Create("json"); }
    }

    private sealed record ChatRequest(
        [property: JsonPropertyName("model")] string Model,
        [property: JsonPropertyName("messages")] IReadOnlyList<JsonObject> Messages,
        [property: JsonPropertyName("stream")] bool Stream,
        [property: JsonPropertyName("think")] bool Think,
        [property: JsonPropertyName("format")] JsonNode? Format,
        [property: JsonPropertyName("keep_alive")] string KeepAlive,
        [property: JsonPropertyName("options")] ChatOptions Options);

    private sealed record ChatOptions(
        [property: JsonPropertyName("temperature")] double Temperature,
        [property: JsonPropertyName("num_predict")] int NumPredict,
        [property: JsonPropertyName("cache_prompt")] bool CachePrompt,
        [property: JsonPropertyName("num_ctx")] int? NumCtx);

    private sealed record ChatMessage(
        [property: JsonPropertyName("role")] string Role,
        [property: JsonPropertyName("content")] string Content);

    /// <summary>
    /// Counts and duration read as zero when the response lacks them.
    /// </summary>
    private sealed record ChatResponse(
        [property: JsonPropertyName("message")] ChatMessage? Message,
        [property: JsonPropertyName("prompt_eval_count")] int PromptEvalCount,
        [property: JsonPropertyName("eval_count")] int EvalCount,
        [property: JsonPropertyName("total_duration")] long TotalDuration,
        [property: JsonPropertyName("done")] bool Done,
        [property: JsonPropertyName("done_reason")] string? DoneReason = null);
}
