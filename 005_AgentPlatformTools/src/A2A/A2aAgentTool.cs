using System.Text.Json;

namespace AgentPlatform.Tools.A2A;

/// <summary>
/// The A2A *client* side (the inverse of <see cref="A2aServerHandler"/>). Only the part-reading
/// helper the server handler shares is written so far.
/// </summary>
public static class A2aAgentTool
{
    /// <summary>
    /// The text of an A2A message's <c>parts</c> array: every part of kind <c>text</c> (or the
    /// older <c>type</c>) with a string <c>text</c>, joined by newlines. Anything else, including
    /// a non-array, gives an empty string.
    /// </summary>
    public static string TextFromParts(JsonElement parts)
    {
        if (parts.ValueKind != JsonValueKind.Array)
            return string.Empty;

        var texts = new List<string>();
        foreach (var part in parts.EnumerateArray())
        {
            if (part.ValueKind == JsonValueKind.Object
                && (IsText(part, "kind") || IsText(part, "type"))
                && part.TryGetProperty("text", out var text)
                && text.ValueKind == JsonValueKind.String)
                texts.Add(text.GetString()!);
        }
        return string.Join("\n", texts);
    }

    private static bool IsText(JsonElement part, string property)
        => part.TryGetProperty(property, out var kind) && kind.ValueKind == JsonValueKind.String && kind.GetString() == "text";
}
