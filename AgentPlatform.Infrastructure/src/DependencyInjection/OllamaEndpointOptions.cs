namespace AgentPlatform.Infrastructure.DependencyInjection;

/// <summary>Connection settings for an Ollama serving runtime.</summary>
public sealed class OllamaEndpointOptions
{
    /// <summary>Default local Ollama address.</summary>
    public Uri BaseAddress { get; set; } = new("http://localhost:11434");

    /// <summary>
    /// Defaults to 0 when not set.
    /// </summary>
    public double Temperature { get; set; }

    /// <summary>Off by default: thinking mode is disabled.</summary>
    public bool Think { get; set; } = false;
}
