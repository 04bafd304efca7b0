/*
 * Creates a new document file in the workspace and never replaces an existing one. ExecuteAsync
 * chooses the format from the path's extension, resolves the path under the root, and refuses
 * protected folders and files that already exist. It then turns the title, blocks and sources into
 * bytes in memory through OfficeDocuments, using the configured page size and the current UTC
 * time. Finally it writes those bytes with FileMode.CreateNew and reports the path, format, size,
 * SHA-256 and any warnings.
 */
using System.Security.Cryptography;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// Builds a new Word, Excel, PowerPoint, PDF, Markdown, CSV or text file in the
/// workspace from the agent's blocks and sources, and never overwrites an
/// existing file.
/// </summary>
public sealed class CreateDocumentTool : ToolkitTool<CreateDocumentRequest, ToolOutputMap>
{
    /// <summary>
    /// Workspace folder that every request path is resolved under and checked against for protected
    /// folders.
    /// </summary>
    private readonly string _root;
    /// <summary>
    /// Page size key, already checked against OfficeDocuments.PageSizes, handed to every Write
    /// call.
    /// </summary>
    private readonly string _page;
    /// <summary>
    /// Clock whose current UTC time goes into each rendered document; it defaults to the system
    /// clock.
    /// </summary>
    private readonly TimeProvider _time;

    public CreateDocumentTool(
        string root,
        string pageSize = "a4",
        TimeProvider? timeProvider = null)
        : base(Define(
            "create-document",
            "create a new Word, Excel, PowerPoint, PDF, Markdown, CSV or text file, by the path's extension; an existing file "
            + "is never overwritten. blocks is an array of {\"type\": \"heading\", \"text\", \"level\": 1-3 (default 1)}, "
            + "{\"type\": \"paragraph\", \"text\"}, {\"type\": \"bullets\", \"items\": [\"...\"]} and "
            + "{\"type\": \"table\", \"rows\": [[header cells], [cells]...]} (cells are strings, numbers, booleans or null); "
            + "text is plain, without markup. sources is an optional array of {\"id\", \"title\", \"url\"?}, listed as "
            + "numbered references in that order; a paragraph, bullets or table block cites them with \"source\": an id or a "
            + "list of ids, shown as [1]. An .xlsx puts each table on a sheet named after the heading above it; a .csv holds "
            + "only the first table",
            ToolOperation.Write,
            SideEffectKind.Local,
            RiskTier.ReversibleWrite,
            "workspace/*",
            60,
            60,
            false,
            null))
    {
        // A bad page size fails here, when the tool is built, rather than on the first document.
        if (!OfficeDocuments.PageSizes.ContainsKey(pageSize))
            throw new ArgumentException("create-document: page size must be a4 or letter");
        (_root, _page, _time) = (root, pageSize, timeProvider ?? TimeProvider.System);
    }

    public override string ResolveResource(CreateDocumentRequest request)
        => WorkspaceResource(request.Path);

    public override async Task<ToolOutputMap> ExecuteAsync(
        CreateDocumentRequest request, ToolContext context, CancellationToken ct)
    {
        // The extension is lowercased first, so "Report.DOCX" finds the same entry as ".docx".
        // This check runs before any path or disk work.
        if (!OfficeDocuments.Formats.TryGetValue(Path.GetExtension(request.Path).ToLowerInvariant(), out var format))
            throw new ToolExecutionException("create-document.unsupported",
                "the file name must end in .docx, .xlsx, .pptx, .pdf, .md, .csv or .txt");

        var path = FileToolPaths.SafePath(_root, request.Path);
        if (DocumentFiles.IsProtected(_root, path))
            throw new ToolExecutionException("create-document.protected",
                $"'{request.Path}' is inside a folder the toolkit keeps for itself");
        if (DocumentFiles.Exists(path))
            throw new ToolExecutionException("create-document.exists",
                $"'{request.Path}' already exists; choose another name");

        // Cleans and trims the title; a title that ends up empty, such as "   ", becomes null
        // through the next line.
        var title = request.Title is { } raw ? OfficeDocuments.Clean(raw).Trim() : null;
        title = title is { Length: > 0 } ? title : null;
        var (blocks, cited) = OfficeDocuments.ParseBlocks(request.Blocks, request.Sources);
        // All rendering finishes in memory before any file or folder exists, so a bad block or
        // source leaves the workspace untouched.
        var (data, warnings) = OfficeDocuments.Write(format, title, blocks, cited, _page, _time.GetUtcNow());

        // Creates any missing parent folders; folders that already exist are left as they are.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var created = false;
        try
        {
            // FileMode.CreateNew refuses to touch a file that appears between
            // the check above and the write.
            await using var stream = new FileStream(
                path, FileMode.CreateNew, FileAccess.Write);
            // Set only after the stream opened, so the two catch filters can tell a failed create
            // from a failed write.
            created = true;
            await stream.WriteAsync(data, ct).ConfigureAwait(false);
        }
        catch (IOException) when (!created && File.Exists(path))
        {
            // Another file created at this path after the Exists check makes CreateNew throw; that
            // case gets the same error as the early check. Other IOExceptions propagate unchanged.
            throw new ToolExecutionException("create-document.exists",
                $"'{request.Path}' already exists; choose another name");
        }
        catch when (created)
        {
            // A write that fails or is cancelled after the file was made leaves no partial file.
            File.Delete(path);
            // Rethrows the original exception, including a cancellation, after the partial file
            // has been removed.
            throw;
        }

        // The digest is over exactly the bytes written, as 64 lowercase hex characters.
        return new()
        {
            ["path"] = request.Path,
            ["format"] = format,
            ["bytes"] = data.Length,
            ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(data)),
            ["warnings"] = warnings,
        };
    }
}
