namespace AgentPlatform.Tools.Toolkit;

using AgentPlatform.Abstractions;

using System.IO;

/// <summary>Containment-checked path resolution for the toolkit's file tools.</summary>
internal static class FileToolPaths
{
    // `GetFullPath` normalises the text, so a '..' escape shows up in a prefix check, but a
    // symlink *within* the root that points outside it still slips through — that check is only
    // text-level. So after the textual check, the path is resolved to where it actually lands and
    // checked again. A not-yet-existing tail has no links to follow and is kept as written.
    public static string SafePath(string root, string relative)
    {
        string full = Path.GetFullPath(root);

        // Textual first: an '..' escape is caught before anything touches the filesystem.
        string textual = Path.GetFullPath(Path.Combine(full, relative));
        if (!IsWithin(full, textual))
        {
            throw new ToolExecutionException("file.path_escape", $"path '{relative}' escapes the workspace root");
        }

        // Then where it really lands — a link inside the root can point anywhere, so only the
        // resolved path knows. The root is resolved the same way, so a root that itself sits
        // behind a link still contains its own files.
        string linkFree = RealPath(textual, relative);
        // Both sides are link-resolved before comparing; a root behind a link would otherwise fail
        // to contain its own resolved files.
        if (!IsWithin(RealPath(full, relative), linkFree))
        {
            throw new ToolExecutionException("file.path_escape", $"path '{relative}' resolves outside the workspace root through a link");
        }

        return linkFree;
    }

    private static bool IsWithin(string root, string path)
    {
        // The separator is appended so a root of /work does not contain the sibling /workspace.
        string prefix = Path.EndsInDirectorySeparator(root)
            ? root
            : root + Path.DirectorySeparatorChar;
        return path.Equals(root, StringComparison.Ordinal) || path.StartsWith(prefix, StringComparison.Ordinal);
    }

    /// <summary>
    /// Resolves links a segment at a time, from the root down, so an intermediate directory that
    /// is a link is followed too. Asking for the whole path at once resolves only the last
    /// segment: a directory link in the middle of a path passes a root-prefix check while still
    /// landing outside it.
    /// </summary>
    private static string RealPath(string fullPath, string relative)
    {
        string result = Path.GetFullPath(fullPath);
        const int maxDepth = 40; // far above any sane link chain, but bounds a cycle

        // The depth bound turns a link cycle into an error instead of an endless loop.
        for (int depth = 0; depth <= maxDepth; depth++)
        {
            var resolved = FollowFirstLink(result);
            if (resolved is null)
            {
                return result; // no segment is a link any more
            }

            result = resolved;
        }

        throw new ToolExecutionException("file.path_escape", $"path '{relative}' has too many levels of links");
    }

    /// <summary>
    /// Walks the path from the root; at the first segment that is a link, returns the path with
    /// that link's target substituted in (the remainder resolves again on the next pass).
    /// </summary>
    private static string? FollowFirstLink(string fullPath)
    {
        // The drive or leading separator is kept apart so it is never treated as a segment that
        // could be a link.
        string root = Path.GetPathRoot(fullPath) ?? string.Empty;
        string[] segments = fullPath[root.Length..]
            .Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries);

        string current = root;
        for (int i = 0; i < segments.Length; i++)
        {
            string next = Path.Combine(current, segments[i]);
            // A segment that does not exist yet gives a FileInfo with no link target, so a new
            // tail is kept as written.
            FileSystemInfo info = Directory.Exists(next) ? new DirectoryInfo(next) : new FileInfo(next);
            string? target = info.LinkTarget;
            if (target is not null)
            {
                // A relative target is relative to the directory holding the link, not the root.
                string resolvedTarget = Path.IsPathRooted(target)
                    ? target
                    : Path.Combine(current, target);
                // Only the first link is substituted; the rejoined remainder is searched again on
                // the next pass, so links inside the target are also followed.
                return Path.GetFullPath(Path.Combine([resolvedTarget, .. segments[(i + 1)..]]));
            }

            current = next;
        }

        return null;
    }

    /// <summary>Where a proposal's bytes wait before a committer moves them into place.</summary>
    public static string StagingPath(string root, ProposalId proposalId) =>
        Path.Combine(root, ".staging", proposalId.Value.ToString("N"));
}
