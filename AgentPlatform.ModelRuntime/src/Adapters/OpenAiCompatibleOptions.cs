/*
 * Holds the settings for an OpenAI-compatible model client: the model name and placement, sampling
 * and token limits, the endpoint, key and extra headers, and the switches for schema style,
 * vision, effort and a thought field.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using AgentPlatform.Abstractions;
using AgentPlatform.Domain;
using Microsoft.Extensions.Options;

namespace AgentPlatform.ModelRuntime.Adapters;

public sealed class OpenAiCompatibleOptions
{
    public string Model { get; set; } = "gpt-4o-mini";
    public ModelPlacement Placement { get; set; } = ModelPlacement.Central;
    public double? Temperature { get; set; } = 0.0;
    public int MaxOutputTokens { get; set; } = 2048;
    public int MaxContextTokens { get; set; } = 131_072;
    /// <summary>
    /// Declared non-null but starts as null, so configuration must supply it. Nothing here checks
    /// that it was set.
    /// </summary>
    public Uri BaseAddress { get; set; } = null!;
    public string? ApiKey { get; set; }
    public string Provider { get; set; } = "openai-compatible";

    /// <summary>
    /// A boolean switch, not a count; the numeric output limit is MaxOutputTokens.
    /// </summary>
    public bool MaxCompletionTokens { get; set; }
    public SchemaStyle SchemaStyle { get; set; } = SchemaStyle.JsonSchema;
    public IReadOnlyDictionary<string, string>? Headers { get; set; }

    /// <summary>True when the served model takes image inputs.</summary>
    public bool Vision { get; set; }

    public string? Effort { get; set; }

    public bool ThoughtField { get; set; }
}
