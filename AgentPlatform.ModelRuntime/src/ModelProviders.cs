using AgentPlatform.ModelRuntime.Adapters;

namespace AgentPlatform.ModelRuntime;

/// <summary>The wire protocol an endpoint speaks. OpenAi and HuggingFace use the OpenAI-compatible client.</summary>
public enum ModelProvider
{
    Scripted,
    Ollama,
    Anthropic,
    OpenAi,
    HuggingFace,
    VerseAi,
}

/// <summary>
/// A provider's defaults: where it lives, the environment variable with its key, whether a key is
/// required, how schemas are sent, and its token-limit and temperature conventions.
/// </summary>
public sealed record ModelProviderPreset(
    Uri? BaseAddress,
    string? ApiKeyEnv,
    bool RequiresApiKey,
    SchemaStyle SchemaStyle = SchemaStyle.JsonSchema,
    bool MaxCompletionTokens = false,
    bool OmitDefaultTemperature = false);

public static class ModelProviderPresets
{
    public static ModelProviderPreset For(ModelProvider provider) => provider switch
    {
        ModelProvider.Ollama => new(new Uri("http://localhost:11434"), null, false),
        ModelProvider.Anthropic => new(new Uri("https://api.anthropic.com/v1"), "ANTHROPIC_API_KEY", true),
        ModelProvider.OpenAi => new(new Uri("https://api.openai.com/v1"), "OPENAI_API_KEY", true,
            MaxCompletionTokens: true, OmitDefaultTemperature: true),
        ModelProvider.HuggingFace => new(new Uri("http://localhost:8080/v1"), "HF_TOKEN", false),
        ModelProvider.VerseAi => new(null, "VERSEAI_API_KEY", true),
        _ => new(null, null, false),
    };
}

/// <summary>Turns a model config's bias settings into a <see cref="BiasResolver"/>.</summary>
public static class ModelBias
{
    /// <summary>
    /// A role's agentBias entry wins; else, with the caste system on, lower-caste roles stay local
    /// (0), elite ones go central (100) and middle ones take the global bias; else the global bias.
    /// Null when the config sets no bias at all.
    /// </summary>
    public static BiasResolver? MakeResolver(ModelConfig config)
    {
        var caste = config.CasteSystem is { Enabled: true } c ? c : null;
        if (config.Bias is null && config.AgentBias is not { Count: > 0 } && caste is null)
        {
            return null;
        }

        return role =>
        {
            if (config.AgentBias is { } agentBias && agentBias.TryGetValue(role, out var own))
            {
                return Math.Clamp(own, 0, 100);
            }

            return caste is null ? Clamp(config.Bias) : CasteOf(caste, role) switch
            {
                "lower" => 0,
                "elite" => 100,
                _ => Clamp(config.Bias),
            };
        };
    }

    /// <summary>The highest bias any role can resolve to.</summary>
    public static int MaxResolvableBias(ModelConfig config)
    {
        var max = Clamp(config.Bias) ?? 0;
        foreach (var value in config.AgentBias?.Values ?? [])
        {
            max = Math.Max(max, Math.Clamp(value, 0, 100));
        }

        if (config.CasteSystem is { Enabled: true } caste
            && (caste.Elite is { Count: > 0 } || string.Equals(caste.DefaultCaste, "elite", StringComparison.OrdinalIgnoreCase)))
        {
            max = 100;
        }

        return max;
    }

    private static int? Clamp(int? bias) => bias is { } b ? Math.Clamp(b, 0, 100) : null;

    private static string CasteOf(CasteSystemConfig caste, string role) =>
        caste.Lower?.Contains(role) == true ? "lower"
        : caste.Elite?.Contains(role) == true ? "elite"
        : caste.Middle?.Contains(role) == true ? "middle"
        : caste.DefaultCaste.ToLowerInvariant();
}
