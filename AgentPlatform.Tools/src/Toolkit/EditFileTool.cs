namespace AgentPlatform.Tools.Toolkit;

using System.Text;
using AgentPlatform.Abstractions;

/// <summary>The input of <see cref="EditFileTool"/>.</summary>
/// <param name="Path">File path relative to the workspace root.</param>
/// <param name="OldText">The exact block to replace.</param>
/// <param name="NewText">Its replacement.</param>
/// <param name="ExpectedReplacements">How many occurrences must be found; anything else changes nothing.</param>
public sealed record EditFileRequest(string Path, string OldText, string NewText, int ExpectedReplacements = 1);

/// <summary>
/// <c>edit-file</c> — replace an exact block of text in a workspace file. The edit is all or
/// nothing: when the block occurs another number of times than expected, the file is left as it
/// was; otherwise the new text is written through a temporary file.
/// </summary>
public sealed class EditFileTool : ToolkitTool<EditFileRequest, EditFileResult>
{
    private readonly string workspaceRoot;

    public EditFileTool(string workspaceRoot)
        : base(Define("edit-file", "replace an exact block of text in a workspace file (all or nothing)",
            ToolOperation.Write, SideEffectKind.Local, RiskTier.ReversibleWrite, "workspace/*", 30, 60, false))
        => this.workspaceRoot = workspaceRoot;

    /// <inheritdoc />
    public override string ResolveResource(EditFileRequest request) => WorkspaceResource(request.Path);

    /// <inheritdoc />
    public override async Task<EditFileResult> ExecuteAsync(EditFileRequest request, ToolContext context, CancellationToken ct)
    {
        string path = FileToolPaths.SafePath(workspaceRoot, request.Path);
        if (!File.Exists(path))
        {
            throw new ToolExecutionException("edit-file.not_found", $"'{request.Path}' does not exist");
        }

        if (DocumentFiles.IsProtected(workspaceRoot, path))
        {
            throw new ToolExecutionException("edit-file.protected", $"'{request.Path}' cannot be edited");
        }

        if (request.OldText.Length == 0)
        {
            throw new ToolExecutionException("edit-file.empty_block", "oldText must not be empty");
        }

        string text = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
        int found = 0;
        for (int at = text.IndexOf(request.OldText, StringComparison.Ordinal); at >= 0;
             at = text.IndexOf(request.OldText, at + request.OldText.Length, StringComparison.Ordinal))
        {
            found++;
        }

        if (found != request.ExpectedReplacements)
        {
            throw new ToolExecutionException("edit-file.count_mismatch",
                $"the block occurs {found} time(s) in '{request.Path}', not {request.ExpectedReplacements}; nothing was changed");
        }

        var bytes = Encoding.UTF8.GetBytes(text.Replace(request.OldText, request.NewText, StringComparison.Ordinal));
        string temporary = path + ".tmp-" + context.ProposalId.Value.ToString("N");
        await File.WriteAllBytesAsync(temporary, bytes, ct).ConfigureAwait(false);
        File.Move(temporary, path, overwrite: true);
        return new EditFileResult(request.Path, found, bytes.Length);
    }
}
