using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using AgentPlatform.Abstractions;
using AgentPlatform.ModelRuntime.Adapters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace AgentPlatform.ModelRuntime;

/// <summary>
/// One endpoint's connection + generation settings. Used for each of a model config's endpoints —
/// local (Ollama) and central (cloud) — and for the global tier- and agent-settings overrides.
/// </summary>
/// <param name="Provider">Which wire protocol / provider this endpoint speaks.</param>
/// <param name="Model">The model id to request.</param>
/// <param name="BaseUrl">Explicit API base URL; falls back to the provider preset.</param>
/// <param name="ApiKey">An API key given inline (prefer <paramref name="ApiKeyEnv"/>).</param>
/// <param name="ApiKeyEnv">Environment variable holding the API key.</param>
/// <param name="SchemaStyle">How the structured-output schema is delivered; defaults per provider.</param>
/// <param name="Temperature">Sampling temperature; defaults per provider.</param>
/// <param name="MaxOutputTokens">Output token cap; defaults per provider.</param>
/// <param name="MaxContextTokens">Declared context window for the agent summary's saturation metric;
/// defaults per provider (262144 on Ollama).</param>
/// <param name="Headers">Additional custom request headers (e.g. <c>{"X-API-Key": "..."}</c> for VerseAI);
/// applied to every outgoing call. Ignored by providers without a generic header contract.</param>
/// <param name="Vision">Whether the endpoint's model accepts image input; the client omits image parts
/// (with a notice) when false.</param>
/// <param name="Effort">Top-level reasoning-effort request; the client demotes an unsupported value once.</param>
/// <param name="ThoughtField">Whether the client adds a "thought" property to object schemas, so the model
/// writes its reasoning before the answer, and strips it from the reply.</param>
public sealed record ModelEndpointConfig(
    [property: JsonRequired] ModelProvider Provider,
    [property: JsonRequired] string Model,
    string? BaseUrl = null,
    string? ApiKey = null,
    string? ApiKeyEnv = null,
    SchemaStyle? SchemaStyle = null,
    double? Temperature = null,
    int? MaxOutputTokens = null,
    int? MaxContextTokens = null,
    IReadOnlyDictionary<string, string>? Headers = null,
    bool Vision = false,
    string? Effort = null,
    bool ThoughtField = false);

/// <summary>A model config file's parsed shape (JSON). See <see cref="ModelConfigLoader"/>.</summary>
/// <param name="Local">Settings for the primary/local endpoint (Ollama by default).</param>
/// <param name="Central">Settings for the optional central/cloud endpoint; required only when
/// <see cref="Bias"/> is set.</param>
/// <param name="Bias">0..100: the fraction of routed model calls that use <paramref name="Central"/> rather than
/// <paramref name="Local"/>.</param>
/// <param name="AgentBias">Per-agent bias overrides keyed by role name (for example <c>{"coder": 30}</c>);
/// a role's value replaces <paramref name="Bias"/> for its calls. Roles not listed fall back to
/// <paramref name="Bias"/>.</param>
/// <param name="CasteSystem">Optional per-agent caste configuration. See <see cref="CasteSystemConfig"/>.</param>
public sealed record ModelConfig(
    [property: JsonRequired] ModelEndpointConfig Local,
    ModelEndpointConfig? Central = null,
    int? Bias = null,
    IReadOnlyDictionary<string, int>? AgentBias = null,
    CasteSystemConfig? CasteSystem = null);

/// <summary>
/// Per-agent caste configuration. <paramref name="Enabled"/> gates whether bias-resolution
/// consults caste at all; <paramref name="DefaultCaste"/> is the bucket used for any role not
/// explicitly listed in <paramref name="Lower"/>, <paramref name="Middle"/>, or
/// <paramref name="Elite"/>.
/// </summary>
/// <param name="Enabled">When false, caste plays no role in bias resolution.</param>
/// <param name="DefaultCaste">Bucket name applied to roles not listed anywhere else. Defaults to
/// <c>"middle"</c>.</param>
/// <param name="Lower">Roles tagged with the lower caste.</param>
/// <param name="Middle">Roles tagged with the middle caste.</param>
/// <param name="Elite">Roles tagged with the elite caste.</param>
public sealed record CasteSystemConfig(
    [property: JsonRequired] bool Enabled,
    string DefaultCaste = "middle",
    IReadOnlyList<string>? Lower = null,
    IReadOnlyList<string>? Middle = null,
    IReadOnlyList<string>? Elite = null);

/// <summary>Loads <see cref="ModelConfig"/> from a JSON file and builds endpoint clients.</summary>
public static class ModelConfigLoader
{
    /// <summary>
    /// Matching is case-insensitive, and enums are read from their names, so "ollama" binds to
    /// ModelProvider.Ollama. An unknown enum name makes deserialization throw.
    /// </summary>
    public static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Reasoning-effort request levels accepted in model-config <c>effort</c> fields; the
    /// single source shared by the loader check and the clients' capability-demotion logic.</summary>
    public static readonly IReadOnlySet<string> EffortLevels =
        new HashSet<string>(["low", "medium", "high", "xhigh", "max"], StringComparer.Ordinal);

    /// <summary>Reads and deserializes a model config file. Fails fast on a missing file
    /// (<see cref="FileNotFoundException"/>) or one that does not parse into <see cref="ModelConfig"/>.</summary>
    public static ModelConfig Load(string path)
    {
        // An empty or whitespace path is rejected here as an argument error, before any file
        // access is attempted.
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Model config path must be provided.", nameof(path));
        }

        // Checking existence up front gives a FileNotFoundException that carries the path. The
        // file can still disappear before the read below, which would then throw from ReadAllText.
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"Model config file not found: {path}", path);
        }

        return Parse(File.ReadAllText(path));
    }

    /// <summary>
    /// Deserializes model config JSON. Requires a <c>local</c> endpoint; an invalid enum value
    /// fails fast at load.
    /// </summary>
    public static ModelConfig Parse(string json)
    {
        // Deserialize returns null for the JSON literal null, and that case is reported as an
        // error rather than passed on.
        var config = JsonSerializer.Deserialize<ModelConfig>(json, SerializerOptions)
            ?? throw new InvalidOperationException("Model config JSON deserialized to null.");

        // JsonRequired rejects a missing "local" key, but an explicit "local": null still
        // deserializes. This check catches that case.
        if (config.Local is null)
        {
            throw new InvalidOperationException("Model config must contain a 'local' endpoint block.");
        }

        return config;
    }

    /// <summary>
    /// Builds the raw protocol client for one endpoint: resolves the base URL (explicit, else the
    /// provider preset), resolves the API key (inline value, else the named environment variable,
    /// else the provider preset's variable), fails fast when a key-requiring provider has none,
    /// and fills generation defaults from the preset.
    /// </summary>
    public static IRawModelCompletionClient BuildRawClient(
        ModelEndpointConfig config,
        HttpClient http,
        TimeProvider timeProvider,
        ModelPlacement placement = ModelPlacement.Local)
    {
        // The preset supplies the fallbacks for base URL, key variable, schema style and
        // completion-token settings. An explicit config value always overrides it.
        var preset = ModelProviderPresets.For(config.Provider);

        // The base URL is resolved before the key check, so a provider that has neither a baseUrl
        // nor a preset address fails here first.
        var baseUrl = ResolveBaseUrl(config, preset);

        // The variable name is resolved before the key so that the error message can name the
        // variable that was actually consulted. When neither the config nor the preset names one,
        // the message shows an empty name.
        var apiKeyEnv = config.ApiKeyEnv ?? preset.ApiKeyEnv;
        // An inline ApiKey wins even when it is empty or whitespace, so the environment variable
        // is then never read. In that case a key-requiring provider fails the check below.
        var apiKey = config.ApiKey ?? (apiKeyEnv is null ? null : Environment.GetEnvironmentVariable(apiKeyEnv));
        // This check runs before the provider switch, so a missing key fails at build time rather
        // than on the first request. Providers that do not require a key pass through with a null
        // key.
        if (preset.RequiresApiKey && string.IsNullOrWhiteSpace(apiKey))
        {
            throw new InvalidOperationException(
                $"Provider '{config.Provider}' requires an API key but none was found. " +
                $"Set 'apiKey' in the config or the '{apiKeyEnv}' environment variable.");
        }

        // The effort check is ordinal and case-sensitive, so "High" is rejected. A null effort is
        // allowed and means no effort is requested.
        if (config.Effort is not null && !EffortLevels.Contains(config.Effort))
        {
            throw new InvalidOperationException(
                "effort must be one of low, medium, high, xhigh, max");
        }

        // When the config gives no temperature, presets flagged OmitDefaultTemperature leave it
        // null so the request carries none; every other preset gets 0. Only the Anthropic and
        // OpenAI-compatible branches use this value, while Ollama and VerseAi apply their own
        // fallback of 0.
        var temperature = config.Temperature ?? (preset.OmitDefaultTemperature ? null : (double?)0d);

        // Any provider not matched explicitly falls through to the OpenAI-compatible client.
        // Adding a provider with a different wire protocol therefore needs its own arm here.
        return config.Provider switch
        {
            ModelProvider.Scripted => throw new NotSupportedException(
                "The 'scripted' provider has no raw HTTP client; register it via AddScriptedModelRuntime."),

            ModelProvider.Anthropic => new AnthropicModelClient(
                http,
                Options.Create(new AnthropicOptions
                {
                    BaseAddress = baseUrl,
                    ApiKey = apiKey,
                    Model = config.Model,
                    Placement = placement,
                    Temperature = temperature,
                    MaxOutputTokens = config.MaxOutputTokens ?? 2048,
                    MaxContextTokens = config.MaxContextTokens ?? 200000,
                    Vision = config.Vision,
                    Effort = config.Effort,
                })),

            ModelProvider.Ollama => new OllamaModelClient(
                http,
                Options.Create(new OllamaOptions
                {
                    BaseAddress = baseUrl,
                    Model = config.Model,
                    Placement = placement,
                    Temperature = config.Temperature ?? 0d,
                    MaxContextTokens = config.MaxContextTokens ?? 262144,
                    Vision = config.Vision,
                    ThoughtField = config.ThoughtField,
                })),

            ModelProvider.VerseAi => new VerseAiClient(
                http,
                Options.Create(new VerseAiOptions
                {
                    BaseAddress = baseUrl,
                    ApiKey = apiKey,
                    Model = config.Model,
                    Placement = placement,
                    Temperature = config.Temperature ?? 0d,
                    MaxOutputTokens = config.MaxOutputTokens ?? 2048,
                    MaxContextTokens = config.MaxContextTokens ?? 131072,
                    Headers = config.Headers,
                    Vision = config.Vision,
                    Effort = config.Effort,
                    ThoughtField = config.ThoughtField,
                })),

            _ => new OpenAiCompatibleClient(
                http,
                Options.Create(new OpenAiCompatibleOptions
                {
                    BaseAddress = baseUrl,
                    ApiKey = apiKey,
                    Model = config.Model,
                    Placement = placement,
                    SchemaStyle = config.SchemaStyle ?? preset.SchemaStyle,
                    Temperature = temperature,
                    MaxOutputTokens = config.MaxOutputTokens ?? 2048,
                    MaxCompletionTokens = preset.MaxCompletionTokens,
                    MaxContextTokens = config.MaxContextTokens ?? 131072,
                    Provider = config.Provider.ToString().ToLowerInvariant(),
                    Headers = config.Headers,
                    Vision = config.Vision,
                    Effort = config.Effort,
                    ThoughtField = config.ThoughtField,
                })),
        };
    }

    private static Uri ResolveBaseUrl(ModelEndpointConfig config, ModelProviderPreset preset)
    {
        if (!string.IsNullOrWhiteSpace(config.BaseUrl))
        {
            // A malformed or relative baseUrl throws from the Uri constructor here instead of
            // being replaced by the preset. A whitespace-only value counts as absent and falls
            // through to the preset.
            return new Uri(config.BaseUrl!);
        }

        if (preset.BaseAddress is not null)
        {
            return preset.BaseAddress;
        }

        // This is reached only when both the config and the preset lack an address.
        throw new InvalidOperationException(
            $"Provider '{config.Provider}' has no preset base URL; supply 'baseUrl' in the config.");
    }
}
