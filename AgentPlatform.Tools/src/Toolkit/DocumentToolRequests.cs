/*
 * Holds the arguments for two document tools as immutable records: one creates a new file from an
 * ordered JSON list of content blocks, with an optional title and cited sources, and the other
 * checks an existing file's text against required and forbidden phrases and word-count limits.
 * Each property carries a Description attribute from System.ComponentModel that explains its
 * argument.
 */
using System.ComponentModel;
using System.Text.Json;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// Argument records for the document tools.
/// </summary>
public sealed record CreateDocumentRequest(
    [property: Description("The new file: .docx, .xlsx, .pptx, .pdf, .md, .csv or .txt; it must not exist yet.")]
    string Path,
    [property: Description("The content, in order: heading, paragraph, bullets and table blocks as the tool description shows.")]
    JsonElement Blocks,
    [property: Description("The document title, shown at the top.")]
    string? Title = null,
    [property: Description("Sources the blocks cite: [{\"id\", \"title\", \"url\"}], listed as numbered references.")]
    JsonElement? Sources = null);

/// <summary>
/// Only Path is required here; every check defaults to null, so a request naming just Path sets no
/// phrase or word-count condition.
/// </summary>
public sealed record CheckDocumentRequest(
    [property: Description("The document in the workspace: .docx, .xlsx, .pptx, .pdf, .md, .csv or .txt.")]
    string Path,
    [property: Description("Phrases the text must contain, ignoring case and line breaks.")]
    IReadOnlyList<string>? MustContain = null,
    [property: Description("Phrases the text must not contain, ignoring case and line breaks.")]
    IReadOnlyList<string>? MustNotContain = null,
    [property: Description("The fewest words the text may have.")]
    int? MinWords = null,
    [property: Description("The most words the text may have.")]
    int? MaxWords = null);
