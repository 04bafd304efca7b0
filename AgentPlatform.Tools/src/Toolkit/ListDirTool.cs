namespace AgentPlatform.Tools.Toolkit;

using AgentPlatform.Abstractions;

/// <summary>The input of <see cref="ListDirTool"/>.</summary>
/// <param name="Path">Directory relative to the workspace root; "." is the root.</param>
/// <param name="Recursive">Whether subdirectories are listed too.</param>
public sealed record ListDirRequest(string Path = ".", bool Recursive = false);

/// <summary>One directory entry: its workspace-relative path, <c>file</c> or <c>dir</c>, and a file's size.</summary>
public sealed record DirEntry(string Path, string Type, long? Bytes);

/// <summary>The listing, capped at 1,000 entries.</summary>
public sealed record ListDirResult(string Path, IReadOnlyList<DirEntry> Entries, bool Truncated);

/// <summary>
/// <c>list-dir</c> — list a workspace directory, in ordinal order. The toolkit's own
/// <c>.staging</c> and <c>.trash</c> folders and linked directories are not listed.
/// </summary>
public sealed class ListDirTool : ToolkitTool<ListDirRequest, ListDirResult>
{
    private const int MaxEntries = 1_000;
    private readonly string workspaceRoot;

    public ListDirTool(string workspaceRoot)
        : base(Define("list-dir", "list the files and folders of a workspace directory",
            ToolOperation.Read, SideEffectKind.None, RiskTier.ReadOnly, "workspace/*", 30, 120, true))
        => this.workspaceRoot = workspaceRoot;

    /// <inheritdoc />
    public override string ResolveResource(ListDirRequest request) => WorkspaceResource(request.Path);

    /// <inheritdoc />
    public override Task<ListDirResult> ExecuteAsync(ListDirRequest request, ToolContext context, CancellationToken ct)
    {
        string directory = FileToolPaths.SafePath(workspaceRoot, request.Path);
        if (!Directory.Exists(directory))
        {
            throw new ToolExecutionException("list-dir.not_a_directory", $"'{request.Path}' is not a directory");
        }

        var entries = new List<DirEntry>();
        bool truncated = false;
        Visit(directory);
        return Task.FromResult(new ListDirResult(request.Path, entries, truncated));

        void Visit(string current)
        {
            foreach (string path in Directory.EnumerateFileSystemEntries(current).Order(StringComparer.Ordinal))
            {
                ct.ThrowIfCancellationRequested();
                if (DocumentFiles.IsProtected(workspaceRoot, path))
                {
                    continue;
                }

                if (entries.Count >= MaxEntries)
                {
                    truncated = true;
                    return;
                }

                bool isDirectory = Directory.Exists(path);
                entries.Add(new DirEntry(DocumentFiles.Relative(workspaceRoot, path), isDirectory ? "dir" : "file",
                    isDirectory ? null : new FileInfo(path).Length));
                if (isDirectory && request.Recursive && !File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
                {
                    Visit(path);
                }
            }
        }
    }
}
