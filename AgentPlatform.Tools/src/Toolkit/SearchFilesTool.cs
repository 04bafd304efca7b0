/*
 * Finds the lines of workspace files that contain a query, ignoring case, and reports each with
 * its path and line number. ExecuteAsync rejects a blank query and a path that is not a directory.
 * It then walks the folder's files in ordinal path order, skips protected, oversized and
 * NUL-holding files, and scans each remaining file line by line. Scanning stops at 200 matches,
 * and the Truncated flag tells whether another match was left.
 */
namespace AgentPlatform.Tools.Toolkit;

using AgentPlatform.Abstractions;

/// <summary>The input of <see cref="SearchFilesTool"/>.</summary>
/// <param name="Query">Text to find, compared without regard to case.</param>
/// <param name="Path">Directory to search under; "." is the workspace root.</param>
public sealed record SearchFilesRequest(string Query, string Path = ".");

/// <summary>One matching line.</summary>
public sealed record SearchMatch(string Path, int Line, string Text);

/// <summary>The matches, capped at 200.</summary>
public sealed record SearchFilesResult(string Query, IReadOnlyList<SearchMatch> Matches, bool Truncated);

/// <summary>
/// <c>search-files</c> — find the lines of workspace text files that contain a text. Files over
/// 1 MB, files with NUL bytes (binary), linked entries and the toolkit's own folders are skipped.
/// </summary>
public sealed class SearchFilesTool : ToolkitTool<SearchFilesRequest, SearchFilesResult>
{
    private const int MaxMatches = 200;
    private const long MaxFileBytes = 1_000_000;
    private const int MaxLineChars = 300;
    private readonly string workspaceRoot;

    public SearchFilesTool(string workspaceRoot)
        : base(Define("search-files", "find lines containing a text in the workspace's text files",
            ToolOperation.Read, SideEffectKind.None, RiskTier.ReadOnly, "workspace/*", 60, 60, true))
        => this.workspaceRoot = workspaceRoot;

    /// <inheritdoc />
    public override string ResolveResource(SearchFilesRequest request) => WorkspaceResource(request.Path);

    /// <inheritdoc />
    public override async Task<SearchFilesResult> ExecuteAsync(SearchFilesRequest request, ToolContext context, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.Query))
        {
            throw new ToolExecutionException("search-files.empty_query", "query must not be empty");
        }

        string directory = FileToolPaths.SafePath(workspaceRoot, request.Path);
        if (!Directory.Exists(directory))
        {
            throw new ToolExecutionException("search-files.not_a_directory", $"'{request.Path}' is not a directory");
        }

        var matches = new List<SearchMatch>();
        // Skipping reparse points keeps linked files and folders out of the recursive walk.
        var options = new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint };
        // Sorting by ordinal path keeps the scan order the same from run to run, and so also which
        // 200 matches are kept.
        foreach (string path in Directory.EnumerateFiles(directory, "*", options).Order(StringComparer.Ordinal))
        {
            // The size check uses bytes on disk: a file of exactly 1,000,000 bytes is read, and
            // one a byte larger is skipped.
            if (DocumentFiles.IsProtected(workspaceRoot, path) || new FileInfo(path).Length > MaxFileBytes)
            {
                continue;
            }

            string text = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
            // A NUL character marks the file as binary, and the whole file is dropped after
            // reading.
            if (text.Contains('\0'))
            {
                continue;
            }

            var lines = text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                if (!lines[i].Contains(request.Query, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // This check runs only when another match turns up, so exactly 200 matches returns
                // Truncated false; it becomes true only when a 201st match exists.
                if (matches.Count >= MaxMatches)
                {
                    return new SearchFilesResult(request.Query, matches, true);
                }

                // Splitting on '\n' leaves a '\r' on CRLF lines, so it is trimmed before the text
                // is kept.
                string line = lines[i].TrimEnd('\r');
                // Line numbers are 1-based. Text longer than 300 characters is cut to its first
                // 300, so the matched text may fall outside what is kept.
                matches.Add(new SearchMatch(DocumentFiles.Relative(workspaceRoot, path), i + 1,
                    line.Length > MaxLineChars ? line[..MaxLineChars] : line));
            }
        }

        return new SearchFilesResult(request.Query, matches, false);
    }
}
