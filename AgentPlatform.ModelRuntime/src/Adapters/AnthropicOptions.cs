using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using AgentPlatform.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AgentPlatform.ModelRuntime.Adapters;

public sealed class AnthropicOptions
{
    public string? ApiKey { get; set; }

    public Uri BaseAddress { get; set; } = new("https://api.anthropic.com/v1");
    public string Model { get; set; } = "claude-sonnet-4-5";
    public ModelPlacement Placement { get; set; } = ModelPlacement.Central;

    /// <summary>
    /// Defaults to 0; null is allowed by the type.
    /// </summary>
    public double? Temperature { get; set; } = 0;

    /// <summary>
    /// Caps the output tokens of each response.
    /// </summary>
    public int MaxOutputTokens { get; set; } = 2048;

    /// <summary>Optional reasoning effort; null leaves the request unchanged.</summary>
    public string? Effort { get; set; }

    /// <summary>
    /// Sent as the API version value on each request.
    /// </summary>
    public string AnthropicVersion { get; set; } = "2023-06-01";

    /// <summary>Declared context window of the configured model.</summary>
    public int MaxContextTokens { get; set; } = 200_000;

    /// <summary>Whether the configured model accepts images.</summary>
    public bool Vision { get; set; }
}
