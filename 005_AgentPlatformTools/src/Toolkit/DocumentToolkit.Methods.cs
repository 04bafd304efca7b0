using System.Text.Json;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// Argument records for the document tools.
/// </summary>
public sealed record CreateDocumentRequest(
    string Path,
    JsonElement Blocks,
    string? Title = null,
    JsonElement? Sources = null);

/// <summary>
/// Null lists and null word limits leave that check unset; the document is still matched on Path.
/// </summary>
public sealed record CheckDocumentRequest(
    string Path,
    IReadOnlyList<string>? MustContain = null,
    IReadOnlyList<string>? MustNotContain = null,
    int? MinWords = null,
    int? MaxWords = null);
