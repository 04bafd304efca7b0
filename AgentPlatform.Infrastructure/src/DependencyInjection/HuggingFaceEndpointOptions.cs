using AgentPlatform.ModelRuntime.Adapters;
namespace AgentPlatform.Infrastructure.DependencyInjection;

/// <summary>Connection / schema settings for a hosted Hugging Face server.</summary>
public sealed class HuggingFaceEndpointOptions
{
    /// <summary>Default local TGI / llama.cpp address.</summary>
    public Uri BaseAddress { get; set; } = new("http://localhost:8080/v1");

    /// <summary>
    /// Null means requests are sent without an API key.
    /// </summary>
    public string? ApiKey { get; set; }
    /// <summary>
    /// Uses the enum default unless set.
    /// </summary>
    public SchemaStyle SchemaStyle { get; set; }
}
