namespace AgentPlatform.Tools.Toolkit;

using AgentPlatform.Abstractions;

using System.Collections.Generic;
using System.IO;

using System.Linq;

/// <summary>One set of files with identical content.</summary>
/// <param name="Sha256">The shared content hash.</param>
/// <param name="Bytes">The shared content size.</param>
/// <param name="Paths">The workspace-relative copies.</param>
public sealed record DuplicateGroup(string Sha256, long Bytes, IReadOnlyList<string> Paths);

/// <summary>The duplicate scan's answer.</summary>
/// <param name="Path">The directory that was scanned.</param>
/// <param name="Scanned">How many files were examined.</param>
/// <param name="Groups">The duplicate groups, largest first.</param>
/// <param name="Truncated">Whether the scan hit its file cap.</param>
public sealed record FindDuplicatesResult(
    string Path,
    int Scanned,
    IReadOnlyList<DuplicateGroup> Groups,
    bool Truncated);

/// <summary>
/// <c>find-duplicates</c> — find files with identical content under a directory. Files are first
/// grouped by size, so only same-sized files are hashed; reparse-point files and directories are
/// skipped; the protected <c>.staging</c> and <c>.trash</c> directories are excluded; the result
/// is capped at 10,000 files and flags its own truncation.
/// </summary>
public sealed class FindDuplicatesTool : ToolkitTool<FindDuplicatesRequest, FindDuplicatesResult>
{
    private string workspaceRoot = "";

    public FindDuplicatesTool(string workspaceRoot)
        : base(Define("find-duplicates", "find files with identical content under a directory",
            ToolOperation.Read, SideEffectKind.None, RiskTier.ReadOnly, "workspace/*", 120, 30, true))
        => this.workspaceRoot = workspaceRoot;

    /// <inheritdoc />
    public override string ResolveResource(FindDuplicatesRequest request) =>
        WorkspaceResource(request.Path);

    /// <summary>At most this many files are examined; a large workspace still gets an answer.</summary>
    private const int MaxScanned = 10_000;

    /// <summary>Files larger than this are not hashed and so are left out of the comparison.</summary>
    internal const long MaxHashBytes = 50_000_000L;

    /// <inheritdoc />
    public override Task<FindDuplicatesResult> ExecuteAsync(
        FindDuplicatesRequest request, ToolContext context, CancellationToken ct)
    {
        string directory = FileToolPaths.SafePath(this.workspaceRoot, request.Path);
        if (!Directory.Exists(directory))
        {
            throw new ToolExecutionException(
                "find-duplicates.not_a_directory",
                $"'{request.Path}' is not a directory");
        }

        // Group by size first: two files can only be duplicates if they are the same size, so
        // hashing is confined to files that could actually match.
        var bySize = new Dictionary<long, List<string>>();
        // Scanned counts examined files, including empty or oversized ones that are never hashed,
        // so it can exceed the number of paths grouped.
        int scanned = 0;
        bool truncated = false;
        Visit(directory);

        var groups = new List<DuplicateGroup>();
        // A size bucket with a single file cannot hold a duplicate, so it is never hashed.
        foreach (var (size, candidates) in bySize.Where(pair => pair.Value.Count > 1))
        {
            // Same-sized files can still differ, so each bucket is split again by content hash and
            // only hash groups of two or more are kept.
            foreach (var byHash in candidates.GroupBy(DocumentFiles.Sha256))
            {
                if (byHash.Count() <= 1)
                {
                    continue;
                }

                groups.Add(new DuplicateGroup(
                    byHash.Key,
                    size,
                    byHash.Select(path => DocumentFiles.Relative(this.workspaceRoot, path))
                          .Order(StringComparer.Ordinal)
                          .ToList()));
            }
        }

        // Largest duplicates first — they are the ones worth acting on.
        groups.Sort((a, b) =>
            a.Bytes == b.Bytes ? string.CompareOrdinal(a.Sha256, b.Sha256) : b.Bytes.CompareTo(a.Bytes));

        return Task.FromResult(new FindDuplicatesResult(request.Path, scanned, groups, truncated));

        // An inner function can capture the walk state, so a cap can stop the whole scan.
        void Visit(string current)
        {
            // Ordinal ordering makes the walk, and so which files fall inside the cap, the same on
            // every run.
            foreach (string path in Directory.EnumerateFiles(current).Order(StringComparer.Ordinal))
            {
                ct.ThrowIfCancellationRequested();
                // Truncated is shared with every recursion level; once set, each enclosing loop
                // returns without visiting more.
                if (truncated)
                {
                    return;
                }

                // Reparse-point files are skipped so a link cannot pull content from outside the
                // workspace into a group, or count one file twice.
                if (File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint) ||
                    DocumentFiles.IsProtected(this.workspaceRoot, path))
                {
                    continue;
                }

                // The cap is checked before incrementing, so exactly MaxScanned files are examined
                // and the next eligible file sets the flag.
                if (scanned >= MaxScanned)
                {
                    truncated = true;
                    return;
                }

                scanned++;

                long size = new FileInfo(path).Length;
                // Empty files are left out because every empty file would match every other; files
                // over the hash bound cannot be compared.
                if (size <= 0 || size > MaxHashBytes)
                {
                    continue;
                }

                if (!bySize.TryGetValue(size, out var list))
                {
                    list = bySize[size] = new List<string>();
                }

                list.Add(path);
            }

            foreach (string subdir in Directory.EnumerateDirectories(current).Order(StringComparer.Ordinal))
            {
                if (truncated)
                {
                    return;
                }

                // Linked directories are not descended into, which also keeps a link cycle from
                // recursing forever.
                if (File.GetAttributes(subdir).HasFlag(FileAttributes.ReparsePoint) ||
                    DocumentFiles.IsProtected(this.workspaceRoot, subdir))
                {
                    continue;
                }

                Visit(subdir);
            }
        }
    }
}
