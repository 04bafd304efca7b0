namespace AgentPlatform.Infrastructure.DependencyInjection;

/// <summary>The selectable reasoning providers.</summary>
public enum ModelProviderKind
{
    /// <summary>Deterministic, network‑free. The default.</summary>
    Scripted,

    /// <summary>Local open‑weight model via Ollama.</summary>
    Ollama,

    /// <summary>Hosted open‑weight model via HuggingFace TGI/Inference Endpoints.</summary>
    HuggingFace,
}
