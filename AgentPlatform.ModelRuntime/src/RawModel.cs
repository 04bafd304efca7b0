using AgentPlatform.Abstractions;

namespace AgentPlatform.ModelRuntime;

/// <summary>One provider endpoint: it completes a rendered prompt and reports its token counts.</summary>
public interface IRawModelCompletionClient
{
    ModelDescriptor Descriptor { get; }

    Task<RawModelCompletion> CompleteAsync(RawModelPrompt prompt, CancellationToken cancellationToken);
}

/// <summary>
/// A rendered prompt: system and user text, the JSON schema the reply must meet, the output cap,
/// and the request it came from (for images and routing facts).
/// </summary>
public sealed record RawModelPrompt(
    string System,
    string User,
    string SchemaJson,
    int MaxOutputTokens,
    ModelRequest? Request = null);

/// <summary>The provider's reply text with its token counts and latency.</summary>
public sealed record RawModelCompletion(string Text, int InputTokens, int OutputTokens, TimeSpan Latency);
