using System.Text;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>One check of check-document: what was asked (mustContain, mustNotContain, minWords, maxWords), for what value, and whether it held.</summary>
public sealed record DocumentCheck(string Check, string Value, bool Passed);

/// <summary>The outcome of check-document: the document's word count and each check; Passed when all of them hold.</summary>
public sealed record CheckDocumentResult(string Path, string Format, int Words, bool Passed, IReadOnlyList<DocumentCheck> Checks);

/// <summary>
/// <c>check-document</c> — reads the text of a Word, Excel, PowerPoint, PDF, Markdown, CSV or text
/// file and checks it for phrases that must or must not appear and for a word-count range.
/// </summary>
public sealed class CheckDocumentTool : ToolkitTool<CheckDocumentRequest, CheckDocumentResult>
{
    private readonly string _root;

    public CheckDocumentTool(string root)
        : base(Define(
            "check-document",
            "check the text of a .docx, .xlsx, .pptx, .pdf, .md, .csv or .txt file in the workspace: phrases it must contain "
            + "(mustContain) or must not contain (mustNotContain), matched ignoring case and line breaks, and its word count "
            + "(minWords, maxWords); reports each check and the word count",
            ToolOperation.Read,
            SideEffectKind.None,
            RiskTier.ReadOnly,
            "workspace/*",
            60,
            60,
            true))
        => _root = root;

    public override string ResolveResource(CheckDocumentRequest request) => WorkspaceResource(request.Path);

    public override Task<CheckDocumentResult> ExecuteAsync(CheckDocumentRequest request, ToolContext context, CancellationToken ct)
    {
        if (!OfficeDocuments.Formats.TryGetValue(Path.GetExtension(request.Path).ToLowerInvariant(), out var format))
        {
            throw new ToolExecutionException("check-document.unsupported", "check-document reads .docx, .xlsx, .pptx, .pdf, .md, .csv and .txt files");
        }

        if (request.MinWords < 0 || request.MaxWords < 0
            || (request.MustContain ?? []).Concat(request.MustNotContain ?? []).Any(string.IsNullOrWhiteSpace))
        {
            throw new ToolExecutionException("check-document.invalid_check", "phrases must not be blank and word limits must not be negative");
        }

        var path = FileToolPaths.SafePath(_root, request.Path);
        if (DocumentFiles.IsProtected(_root, path))
        {
            throw new ToolExecutionException("check-document.protected", $"'{request.Path}' is inside a folder the toolkit keeps for itself");
        }

        if (!File.Exists(path))
        {
            throw new ToolExecutionException("check-document.not_found", $"'{request.Path}' does not exist");
        }

        if (new FileInfo(path).Length > TableFiles.MaxBytes)
        {
            throw new ToolExecutionException("check-document.too_large", $"'{request.Path}' is larger than {TableFiles.MaxBytes / 1_000_000} MB");
        }

        string text;
        try
        {
            text = Normalize(OfficeDocuments.Text(path, format));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new ToolExecutionException("check-document.unreadable", $"'{request.Path}' could not be read as {format}: {ex.Message}");
        }

        // A word is a run of non-space characters with a letter or digit in it, so table rules and
        // markdown symbols do not count.
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Count(w => w.Any(char.IsLetterOrDigit));
        var checks = new List<DocumentCheck>();
        checks.AddRange((request.MustContain ?? []).Select(p => new DocumentCheck("mustContain", p, Contains(text, p))));
        checks.AddRange((request.MustNotContain ?? []).Select(p => new DocumentCheck("mustNotContain", p, !Contains(text, p))));
        if (request.MinWords is { } min)
        {
            checks.Add(new DocumentCheck("minWords", min.ToString(System.Globalization.CultureInfo.InvariantCulture), words >= min));
        }

        if (request.MaxWords is { } max)
        {
            checks.Add(new DocumentCheck("maxWords", max.ToString(System.Globalization.CultureInfo.InvariantCulture), words <= max));
        }

        return Task.FromResult(new CheckDocumentResult(request.Path, format, words, checks.All(c => c.Passed), checks));
    }

    private static bool Contains(string text, string phrase) => text.Contains(Normalize(phrase).Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Composed Unicode with every run of white space made one space, so a phrase matches across line breaks.</summary>
    private static string Normalize(string text)
    {
        var result = new StringBuilder(text.Length);
        foreach (var c in text.Normalize(NormalizationForm.FormC))
        {
            if (!char.IsWhiteSpace(c))
            {
                result.Append(c);
            }
            else if (result.Length > 0 && result[^1] != ' ')
            {
                result.Append(' ');
            }
        }

        return result.ToString();
    }
}
