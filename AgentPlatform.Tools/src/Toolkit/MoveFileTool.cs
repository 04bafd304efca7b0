/*
 * Moves or renames a file or directory inside the workspace. Both paths are resolved through
 * FileToolPaths.SafePath. The source must exist, neither end may be protected, and the destination
 * must be absent; only then are the destination's parent folders created and the move run. The
 * resource resolved for the request is the source path only.
 */
namespace AgentPlatform.Tools.Toolkit;

using AgentPlatform.Abstractions;

using System.IO;

/// <summary>The move's answer.</summary>
/// <param name="From">The source path.</param>
/// <param name="To">The destination path.</param>
/// <param name="Type"><c>file</c> or <c>dir</c>.</param>
public sealed record MoveFileResult(string From, string To, string Type);

/// <summary><c>move-file</c> — move a file or directory within the workspace.</summary>
public sealed class MoveFileTool : ToolkitTool<MoveFileRequest, MoveFileResult>
{
    private string workspaceRoot = "";

    public MoveFileTool(string workspaceRoot)
        : base(Define("move-file", "move or rename a file or directory within the workspace; never overwrites",
            ToolOperation.Write, SideEffectKind.Local, RiskTier.ReversibleWrite, "workspace/*", 30, 60, false))
        => this.workspaceRoot = workspaceRoot;

    /// <inheritdoc />
    public override string ResolveResource(MoveFileRequest request) => WorkspaceResource(request.From);

    /// <inheritdoc />
    public override Task<MoveFileResult> ExecuteAsync(
        MoveFileRequest request, ToolContext context, CancellationToken ct)
    {
        string from = FileToolPaths.SafePath(this.workspaceRoot, request.From);
        // Resolving both paths up front means an escaping destination is refused before any
        // existence check runs.
        string to = FileToolPaths.SafePath(this.workspaceRoot, request.To);
        if (!DocumentFiles.Exists(from))
        {
            throw new ToolExecutionException("move-file.not_found", $"'{request.From}' does not exist");
        }

        // Checking both ends stops items from moving out of or into the protected directories, and
        // the error names the path as the caller wrote it.
        foreach ((string display, string path) in new[] { (request.From, from), (request.To, to) })
        {
            if (DocumentFiles.IsProtected(this.workspaceRoot, path))
            {
                throw new ToolExecutionException("move-file.protected", $"'{display}' cannot be moved");
            }
        }

        // An existing destination is never overwritten.
        if (DocumentFiles.Exists(to))
        {
            throw new ToolExecutionException("move-file.exists", $"'{request.To}' already exists");
        }

        // Creates any missing parent folders of the destination, so a move into a new subdirectory
        // succeeds.
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);

        // The type is read before the move, while the source still exists.
        bool isDirectory = Directory.Exists(from);
        if (isDirectory)
        {
            Directory.Move(from, to);
        }
        else
        {
            File.Move(from, to);
        }

        // Reports the request's relative paths, not the resolved absolute ones.
        return Task.FromResult(new MoveFileResult(request.From, request.To, isDirectory ? "dir" : "file"));
    }
}
