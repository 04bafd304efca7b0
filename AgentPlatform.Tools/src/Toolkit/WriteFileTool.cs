namespace AgentPlatform.Tools.Toolkit;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AgentPlatform.Abstractions;

/// <summary>The input of <see cref="WriteFileTool"/>.</summary>
/// <param name="Path">File path relative to the workspace root.</param>
/// <param name="Content">The whole new text of the file.</param>
/// <param name="Overwrite">Whether an existing file may be replaced.</param>
public sealed record WriteFileRequest(string Path, string Content, bool Overwrite = false);

/// <summary>The answer of <see cref="WriteFileTool"/>.</summary>
/// <param name="Path">The path written.</param>
/// <param name="Bytes">The UTF-8 size of the content.</param>
/// <param name="Sha256">The hash of the content.</param>
/// <param name="Staged">True while the bytes wait in staging for a commit.</param>
public sealed record WriteFileResult(string Path, long Bytes, string Sha256, bool Staged);

/// <summary>
/// <c>write-file</c> — write a text file in the workspace. Run plainly, the file is written at once
/// (through a temporary file, so a reader never sees half of it). Run transactionally, the bytes
/// go to <c>.staging/&lt;proposal&gt;</c> first, the verification compares their hash with the
/// request, and the commit moves them into place; a rollback deletes the staging copy.
/// </summary>
public sealed class WriteFileTool : ToolkitTool<WriteFileRequest, WriteFileResult>, ITransactionalAgentTool<WriteFileRequest, WriteFileResult>
{
    private const string StagedName = "content";
    private const string TargetName = "target.json";
    private readonly string workspaceRoot;

    public WriteFileTool(string workspaceRoot)
        : base(Define("write-file", "write a text file in the workspace (set overwrite to replace an existing one)",
            ToolOperation.Write, SideEffectKind.Local, RiskTier.ReversibleWrite, "workspace/*", 30, 60, true))
        => this.workspaceRoot = workspaceRoot;

    /// <inheritdoc />
    public override string ResolveResource(WriteFileRequest request) => WorkspaceResource(request.Path);

    /// <inheritdoc />
    public override async Task<WriteFileResult> ExecuteAsync(WriteFileRequest request, ToolContext context, CancellationToken ct)
    {
        string target = Target(request);
        var bytes = Encoding.UTF8.GetBytes(request.Content);
        // A prepared (transactional) call writes into its staging folder; the commit moves it.
        string staging = FileToolPaths.StagingPath(FileToolPaths.SafePath(workspaceRoot, "."), context.ProposalId);
        bool staged = Directory.Exists(staging);
        string destination = staged ? Path.Combine(staging, StagedName) : target;
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        string temporary = destination + ".tmp-" + context.ProposalId.Value.ToString("N");
        await File.WriteAllBytesAsync(temporary, bytes, ct).ConfigureAwait(false);
        File.Move(temporary, destination, overwrite: true);
        return new WriteFileResult(request.Path, bytes.Length, Convert.ToHexStringLower(SHA256.HashData(bytes)), staged);
    }

    public async Task<PreparedAction> PrepareAsync(WriteFileRequest request, ToolContext context, CancellationToken cancellationToken)
    {
        _ = Target(request);
        string staging = FileToolPaths.StagingPath(FileToolPaths.SafePath(workspaceRoot, "."), context.ProposalId);
        Directory.CreateDirectory(staging);
        // The commit learns where the staged bytes go from the staging folder itself.
        await File.WriteAllTextAsync(Path.Combine(staging, TargetName), JsonSerializer.Serialize(request, PlatformJson.Standard), cancellationToken)
            .ConfigureAwait(false);
        return new PreparedAction(context.ProposalId, $"write {request.Path}", staging, RollbackCapability.Full);
    }

    public async Task<VerificationResult> VerifyAsync(WriteFileRequest request, WriteFileResult result, PreparedAction prepared, ToolContext context, CancellationToken cancellationToken)
    {
        string staged = Path.Combine(prepared.StagingReference, StagedName);
        if (!File.Exists(staged))
        {
            return VerificationResult.Fail(Definition.Name, "nothing was staged");
        }

        var expected = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(request.Content)));
        var actual = Convert.ToHexStringLower(SHA256.HashData(await File.ReadAllBytesAsync(staged, cancellationToken).ConfigureAwait(false)));
        return actual == expected
            ? VerificationResult.Pass(Definition.Name, "staged-hash-matches-request")
            : VerificationResult.Fail(Definition.Name, "staged bytes differ from the requested content");
    }

    public async Task<CommitResult> CommitAsync(PreparedAction prepared, ToolContext context, CancellationToken cancellationToken)
    {
        string staged = Path.Combine(prepared.StagingReference, StagedName);
        string target = Path.Combine(prepared.StagingReference, TargetName);
        if (!File.Exists(staged) || !File.Exists(target))
        {
            return new CommitResult(false, prepared.StagingReference, "nothing staged to commit");
        }

        var request = JsonSerializer.Deserialize<WriteFileRequest>(
            await File.ReadAllTextAsync(target, cancellationToken).ConfigureAwait(false), PlatformJson.Standard)!;
        string destination = Target(request);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.Move(staged, destination, overwrite: true);
        Directory.Delete(prepared.StagingReference, recursive: true);
        return new CommitResult(true, request.Path);
    }

    public Task RollbackAsync(PreparedAction prepared, ToolContext context, CancellationToken cancellationToken)
    {
        if (Directory.Exists(prepared.StagingReference))
        {
            Directory.Delete(prepared.StagingReference, recursive: true);
        }

        return Task.CompletedTask;
    }

    /// <summary>The resolved target, refused when protected or when it exists and may not be replaced.</summary>
    private string Target(WriteFileRequest request)
    {
        string target = FileToolPaths.SafePath(workspaceRoot, request.Path);
        if (DocumentFiles.IsProtected(workspaceRoot, target))
        {
            throw new ToolExecutionException("write-file.protected", $"'{request.Path}' is inside a folder the toolkit keeps for itself");
        }

        if (Directory.Exists(target) || (File.Exists(target) && !request.Overwrite))
        {
            throw new ToolExecutionException("write-file.exists", $"'{request.Path}' already exists; set overwrite to replace it");
        }

        return target;
    }
}
