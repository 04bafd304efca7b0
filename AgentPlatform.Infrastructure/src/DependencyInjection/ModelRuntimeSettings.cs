namespace AgentPlatform.Infrastructure.DependencyInjection;

/// <summary>Selects the local serving runtime and which catalog size it serves.</summary>
public sealed class ModelRuntimeSettings
{
    /// <summary>
    /// Uses the enum's default member when not configured.
    /// </summary>
    public ModelProviderKind Provider { get; set; }

    /// <summary>The default local model to warm/serve.</summary>
    public string? Size { get; set; }

    /// <summary>The central routing tier.</summary>
    public string? CentralSize { get; set; }

    /// <summary>Optional path to a JSON file replacing the bundled catalog at startup.</summary>
    public string? CatalogPath { get; set; }

    /// <summary>
    /// Both endpoint blocks are optional and may be null; presumably only the one matching Provider
    /// is read.
    /// </summary>
    public OllamaEndpointOptions? Ollama { get; set; }
    public HuggingFaceEndpointOptions? HuggingFace { get; set; }
}
