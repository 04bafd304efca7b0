namespace AgentPlatform.Tools.Toolkit;

using AgentPlatform.Abstractions;

using System.Globalization;
using System.IO;

/// <summary>The delete's answer.</summary>
/// <param name="Path">What was deleted — now recoverable.</param>
/// <param name="TrashPath">Where it went inside <c>.trash/</c>.</param>
/// <param name="Type"><c>file</c> or <c>dir</c>.</param>
public sealed record DeleteFileResult(string Path, string TrashPath, string Type);

/// <summary>
/// <c>delete-file</c> — remove a file or directory. Nothing is destroyed: the path moves into
/// <c>.trash/</c> under the workspace and the answer names it, so the deletion is undoable.
/// Deleting the <c>.staging</c> or <c>.trash</c> directories themselves is refused.
/// </summary>
public sealed class DeleteFileTool : ToolkitTool<DeleteFileRequest, DeleteFileResult>
{
    private string workspaceRoot = "";
    private TimeProvider timeProvider = TimeProvider.System;

    public DeleteFileTool(string workspaceRoot, TimeProvider? timeProvider = null)
        : base(Define("delete-file", "delete a file or directory by moving it into .trash/, where it can be recovered",
            ToolOperation.Write, SideEffectKind.Local, RiskTier.ReversibleWrite, "workspace/*", 30, 60, false))
        => (this.workspaceRoot, this.timeProvider) = (workspaceRoot, timeProvider ?? TimeProvider.System);

    /// <inheritdoc />
    public override string ResolveResource(DeleteFileRequest request) => WorkspaceResource(request.Path);

    /// <inheritdoc />
    public override Task<DeleteFileResult> ExecuteAsync(
        DeleteFileRequest request, ToolContext context, CancellationToken ct)
    {
        string path = FileToolPaths.SafePath(this.workspaceRoot, request.Path);
        // A missing path fails before any trash folder is created for it.
        if (!DocumentFiles.Exists(path))
        {
            throw new ToolExecutionException("delete-file.not_found", $"'{request.Path}' does not exist");
        }

        if (DocumentFiles.IsProtected(this.workspaceRoot, path))
        {
            throw new ToolExecutionException("delete-file.protected", $"'{request.Path}' cannot be deleted");
        }

        // A timestamped folder per deletion keeps repeated deletions of one path apart.
        string stamp = this.timeProvider.GetUtcNow().UtcDateTime.ToString(
            "yyyyMMdd'T'HHmmssfff", CultureInfo.InvariantCulture) + "Z";
        // The trash path keeps the workspace-relative location; deleting docs/a.txt gives, for
        // example, .trash/20240101T120000123Z/docs/a.txt.
        string trashPath = ".trash/" + stamp + "/" + DocumentFiles.Relative(this.workspaceRoot, path);
        // The root is resolved the same way as tool paths, so the trash lands under the real,
        // link-resolved workspace.
        string root = FileToolPaths.SafePath(this.workspaceRoot, ".");
        // The forward-slash trash path is split and recombined so it uses the platform separator
        // on disk while the answer keeps slashes.
        string trash = Path.Combine([root, .. trashPath.Split('/')]);
        Directory.CreateDirectory(Path.GetDirectoryName(trash)!);

        // The kind is read before the move, since afterwards the original path no longer exists.
        bool isDirectory = Directory.Exists(path);
        if (isDirectory)
        {
            Directory.Move(path, trash);
        }
        else
        {
            File.Move(path, trash);
        }

        return Task.FromResult(new DeleteFileResult(request.Path, trashPath, isDirectory ? "dir" : "file"));
    }
}
