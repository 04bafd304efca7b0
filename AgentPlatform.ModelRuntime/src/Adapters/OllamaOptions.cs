namespace AgentPlatform.ModelRuntime.Adapters;

using AgentPlatform.Abstractions;

/// <summary>
/// Options for the local Ollama adapter. MaxContextTokens is the weight
/// ceiling; NumCtx is the context size requested per call, and
/// EffectiveContextTokens is the smaller of the two.
/// </summary>
public sealed class OllamaOptions
{
    /// <summary>Local by default.</summary>
    public ModelPlacement Placement { get; set; }

    public Uri BaseAddress { get; set; } = new("http://localhost:11434");

    public string Model { get; set; } = "qwen3:4b-instruct-2507";

    public string KeepAlive { get; set; } = "10m";

    /// <summary>
    /// Defaults to 0.
    /// </summary>
    public double Temperature { get; set; }

    /// <summary>Weight ceiling (runtime-reported context length).</summary>
    public int MaxContextTokens { get; set; } = 262144;

    /// <summary>Requested num_ctx per request; null sends no num_ctx and lets
    /// the runtime pick its own allocation.</summary>
    public int? NumCtx { get; set; } = 16384;

    /// <summary>
    /// False by default.
    /// </summary>
    public bool Think { get; set; }

    public bool ThoughtField { get; set; }

    public bool Vision { get; set; }

    /// <summary>The smaller of what the runtime is asked to allocate (NumCtx)
    /// and the weight ceiling (MaxContextTokens).</summary>
    public int EffectiveContextTokens => Math.Min(NumCtx ?? MaxContextTokens, MaxContextTokens);
}
