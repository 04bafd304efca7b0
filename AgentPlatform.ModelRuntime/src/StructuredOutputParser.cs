using System.Text.Json;
using AgentPlatform.Abstractions;

namespace AgentPlatform.ModelRuntime;

/// <summary>
/// Parses a model reply into its contract type with <see cref="PlatformJson.Strict"/>: a reply
/// with a repeated key, an unknown property, a missing required one or a null where none is
/// allowed fails rather than being read leniently. A reply wrapped in a Markdown code fence is
/// unwrapped first.
/// </summary>
public static class StructuredOutputParser
{
    public static Result<T> Parse<T>(string text) where T : class
    {
        var json = Unfence(text.Trim());
        if (json.Length == 0)
        {
            return Result<T>.Failure("model.empty_output", "the model returned no output");
        }

        try
        {
            return JsonSerializer.Deserialize<T>(json, PlatformJson.Strict) is { } value
                ? Result<T>.Success(value)
                : Result<T>.Failure("model.null_output", "the model returned null");
        }
        catch (JsonException ex)
        {
            return Result<T>.Failure("model.invalid_output", ex.Message);
        }
    }

    private static string Unfence(string text)
    {
        if (!text.StartsWith("```", StringComparison.Ordinal) || !text.EndsWith("```", StringComparison.Ordinal) || text.Length < 6)
        {
            return text;
        }

        var firstLineEnd = text.IndexOf('\n');
        return firstLineEnd < 0 ? string.Empty : text[(firstLineEnd + 1)..^3].Trim();
    }
}
