namespace AgentPlatform.ModelRuntime.Adapters;

using AgentPlatform.Abstractions;

/// <summary>Settings for a VerseAI endpoint (chat-completions protocol, key sent as X-API-Key).</summary>
public sealed class VerseAiOptions
{
    /// <summary>
    /// Has no default and must be configured before use.
    /// </summary>
    public Uri BaseAddress { get; set; } = null!;

    /// <summary>Sent as the X-API-Key header unless <see cref="Headers"/> already carries one.</summary>
    public string? ApiKey { get; set; }

    /// <summary>
    /// Has no default and must be configured before use.
    /// </summary>
    public string Model { get; set; } = null!;

    public ModelPlacement Placement { get; set; } = ModelPlacement.Central;
    public double Temperature { get; set; }
    public int MaxOutputTokens { get; set; } = 2048;
    public int MaxContextTokens { get; set; } = 131_072;
    public IReadOnlyDictionary<string, string>? Headers { get; set; }

    /// <summary>True when the served model takes image inputs.</summary>
    public bool Vision { get; set; }

    public string? Effort { get; set; }

    /// <summary>
    /// Adds a thought property to object schemas, which is removed from the reply.
    /// </summary>
    public bool ThoughtField { get; set; }
}
