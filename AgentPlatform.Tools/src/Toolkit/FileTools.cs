namespace AgentPlatform.Tools.Toolkit;

using AgentPlatform.Abstractions;

using System.IO;

/// <summary>The input for <see cref="ReadFileTool"/>.</summary>
/// <param name="Path">File path relative to the workspace root.</param>
public sealed record ReadFileRequest(string Path);

/// <summary>The output of <see cref="ReadFileTool"/>.</summary>
/// <param name="Path">The path that was read.</param>
/// <param name="Content">Up to the first 64 KiB (the tool's limit) of the file, as text.</param>
/// <param name="Truncated">True if the file was larger than the returned prefix.</param>
public sealed record ReadFileResult(string Path, string Content, bool Truncated);

/// <summary>
/// <c>read-file</c> — read a text file inside the workspace. The one question with a non-obvious
/// answer lives here: a missing file is a <see cref="ReadFileResult"/> with empty content, not a
/// failure, because the model cannot learn anything from "tool error".
/// </summary>
public sealed class ReadFileTool : ToolkitTool<ReadFileRequest, ReadFileResult>
{
    private string workspaceRoot = "";
    private readonly int maxBytes;

    public ReadFileTool(string workspaceRoot, int maxBytes = 64 * 1024)
        : base(Define("read-file", "read a text file in the workspace (its first 64 KiB)", ToolOperation.Read,
            SideEffectKind.None, RiskTier.ReadOnly, "workspace/*", 30, 120, true))
        => (this.workspaceRoot, this.maxBytes) = (workspaceRoot, maxBytes);

    /// <inheritdoc />
    public override string ResolveResource(ReadFileRequest request) => WorkspaceResource(request.Path);

    /// <inheritdoc />
    public override Task<ReadFileResult> ExecuteAsync(
        ReadFileRequest request,
        ToolContext context,
        CancellationToken ct)
    {
        string path = FileToolPaths.SafePath(this.workspaceRoot, request.Path);
        if (!File.Exists(path))
        {
            // "" plus truncated=false means "nothing there" — a fact the model can act on.
            return Task.FromResult(new ReadFileResult(request.Path, "", Truncated: false));
        }

        // At most maxBytes (64 KiB by default) is returned; a 100 KiB file gives its first 64 KiB
        // with truncated set.
        using var stream = File.OpenRead(path);
        var buffer = new byte[maxBytes];
        // A single Read may return fewer bytes than requested; read is used so only the bytes
        // actually filled are decoded.
        int read = stream.Read(buffer);
        // Truncation is judged from the file length, not from the bytes read, so a short read does
        // not count as truncation.
        bool truncated = stream.Length > maxBytes;
        return Task.FromResult(new ReadFileResult(
            request.Path,
            System.Text.Encoding.UTF8.GetString(buffer, 0, read),
            truncated));
    }
}
