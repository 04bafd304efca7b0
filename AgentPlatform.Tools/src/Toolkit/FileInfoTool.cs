namespace AgentPlatform.Tools.Toolkit;

using AgentPlatform.Abstractions;

using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary><c>file-info</c> — a path's type, size, modified time, and (for a file) content hash
/// and, for an image, dimensions. A missing path is an error.</summary>
public sealed class FileInfoTool : ToolkitTool<FileInfoRequest, IReadOnlyDictionary<string, object?>>
{
    private string workspaceRoot = "";

    public FileInfoTool(string workspaceRoot)
        : base(Define("file-info", "a path's type, size, modified time, content hash and image dimensions",
            ToolOperation.Read, SideEffectKind.None, RiskTier.ReadOnly, "workspace/*", 30, 120, true))
        => this.workspaceRoot = workspaceRoot;

    /// <inheritdoc />
    public override string ResolveResource(FileInfoRequest request) => WorkspaceResource(request.Path);

    /// <inheritdoc />
    public override Task<IReadOnlyDictionary<string, object?>> ExecuteAsync(
        FileInfoRequest request, ToolContext context, CancellationToken ct)
    {
        // The path is resolved through links before any check, so the directory and file tests
        // below see where it really lands.
        string path = FileToolPaths.SafePath(this.workspaceRoot, request.Path);
        // A directory is checked first because it has no length or hash; only its immediate
        // entries are counted, not a recursive total.
        if (Directory.Exists(path))
        {
            return Task.FromResult<IReadOnlyDictionary<string, object?>>(new Dictionary<string, object?>
            {
                ["path"] = request.Path,
                ["type"] = "dir",
                ["modified"] = DocumentFiles.Modified(path),
                ["entries"] = Directory.EnumerateFileSystemEntries(path).Count(),
            });
        }

        // Reached for anything that is neither a directory nor a regular file, so a missing path
        // fails here rather than returning an empty answer.
        if (!File.Exists(path))
        {
            throw new ToolExecutionException("file-info.not_found", $"'{request.Path}' does not exist");
        }

        long bytes = new FileInfo(path).Length;
        string mediaType = DocumentFiles.MediaTypes.GetValueOrDefault(Path.GetExtension(path).ToLowerInvariant(), "application/octet-stream");
        (int Width, int Height)? size = null;
        if (mediaType.StartsWith("image/", StringComparison.Ordinal))
        {
            // A header-sized prefix is enough for format sniffing; the file can be large.
            using var stream = File.OpenRead(path);
            // The buffer never exceeds the file, so ReadExactly cannot hit end of stream; a 1 KB
            // image reads 1 KB, a 5 MB one reads 64 KiB.
            var buffer = new byte[Math.Min(64 * 1024L, bytes)];
            stream.ReadExactly(buffer);
            size = ImageFormats.Size(buffer);
        }

        return Task.FromResult<IReadOnlyDictionary<string, object?>>(new Dictionary<string, object?>
        {
            ["path"] = request.Path,
            ["type"] = "file",
            ["bytes"] = bytes,
            ["modified"] = DocumentFiles.Modified(path),
            ["mediaType"] = mediaType,
            // Hashing reads the whole file, so it is bounded; a huge file reports no hash.
            ["sha256"] = bytes <= FindDuplicatesTool.MaxHashBytes ? DocumentFiles.Sha256(path) : null,
            ["width"] = size?.Width,
            ["height"] = size?.Height,
        });
    }
}
