using AgentPlatform.Abstractions;
using AgentPlatform.Domain;

namespace AgentPlatform.ModelRuntime;

/// <summary>A prompt too large for the model's context window; thrown before the model is called.</summary>
public sealed class ContextOverflowException(ModelId modelId, int estimatedTokens, int maxContextTokens)
    : InvalidOperationException($"request of ~{estimatedTokens} tokens exceeds the {maxContextTokens}-token context window of model '{modelId}'")
{
    public ModelId ModelId { get; } = modelId;

    public int EstimatedTokens { get; } = estimatedTokens;

    public int MaxContextTokens { get; } = maxContextTokens;

    /// <summary>The estimated input size of a prompt: system text, user text and schema.</summary>
    public static int EstimateRequestTokens(RawModelPrompt prompt) =>
        TokenEstimator.Estimate(prompt.System) + TokenEstimator.Estimate(prompt.User) + TokenEstimator.Estimate(prompt.SchemaJson);
}

/// <summary>The model's output did not meet the schema, even after the repair attempts.</summary>
public sealed class SchemaValidationException(string schemaName, string message)
    : InvalidOperationException($"model output failed schema '{schemaName}': {message}")
{
    public string SchemaName { get; } = schemaName;
}

/// <summary>A request whose data may not go where it would have to go (LocalOnly data and a central model).</summary>
public sealed class DataPlacementException(string message) : InvalidOperationException(message);
