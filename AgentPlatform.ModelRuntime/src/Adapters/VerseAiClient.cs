namespace AgentPlatform.ModelRuntime.Adapters;

using AgentPlatform.Abstractions;
using Microsoft.Extensions.Options;

/// <summary>
/// VerseAI client. VerseAI speaks the chat-completions protocol with a json_schema response
/// format, so calls go through an <see cref="OpenAiCompatibleClient"/>; the differences are the
/// key, sent as an X-API-Key header instead of a bearer token, and the provider name "verseai".
/// </summary>
public sealed class VerseAiClient(HttpClient http, IOptions<VerseAiOptions> options) : IRawModelCompletionClient
{
    const string ApiKeyHeader = "X-API-Key";

    readonly OpenAiCompatibleClient _inner = new(http, Options.Create(new OpenAiCompatibleOptions
    {
        BaseAddress = options.Value.BaseAddress,
        Model = options.Value.Model,
        Placement = options.Value.Placement,
        Temperature = options.Value.Temperature,
        MaxOutputTokens = options.Value.MaxOutputTokens,
        MaxContextTokens = options.Value.MaxContextTokens,
        Provider = "verseai",
        SchemaStyle = SchemaStyle.JsonSchema,
        Headers = WithApiKey(options.Value.Headers, options.Value.ApiKey),
        Vision = options.Value.Vision,
        Effort = options.Value.Effort,
        ThoughtField = options.Value.ThoughtField,
    }));

    public ModelDescriptor Descriptor => _inner.Descriptor;

    public Task<RawModelCompletion> CompleteAsync(RawModelPrompt prompt, CancellationToken cancellationToken) =>
        _inner.CompleteAsync(prompt, cancellationToken);

    /// <summary>
    /// The configured headers plus X-API-Key. A key already set in the headers (the documented
    /// way to configure VerseAI) wins, so the header is never sent twice.
    /// </summary>
    static IReadOnlyDictionary<string, string>? WithApiKey(IReadOnlyDictionary<string, string>? headers, string? apiKey)
    {
        if (string.IsNullOrEmpty(apiKey)
            || headers?.Keys.Any(k => string.Equals(k, ApiKeyHeader, StringComparison.OrdinalIgnoreCase)) == true)
        {
            return headers;
        }

        var merged = headers?.ToDictionary() ?? new Dictionary<string, string>();
        merged[ApiKeyHeader] = apiKey;
        return merged;
    }
}
