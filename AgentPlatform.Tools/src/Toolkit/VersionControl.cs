namespace AgentPlatform.Tools.Toolkit;

/// <summary>Working-tree status, read-only.</summary>
/// <param name="Path">Sandbox-relative repository folder.</param>
public sealed record GitStatusRequest(string Path);

/// <summary>Working-tree diff, read-only.</summary>
public sealed record GitDiffRequest(string Path, bool Staged = false);

/// <summary>Recent commit log, read-only.</summary>
public sealed record GitLogRequest(string Path, int MaxCount = 10);

/// <summary>
/// Stages and commits the listed sandbox-relative files — or everything when no
/// file is listed.
/// </summary>
public sealed record GitCommitRequest(string Path, string Message,
    IReadOnlyList<string>? Files = null);

/// <summary>Outcome of a <c>git</c> query or commit.</summary>
public sealed record GitResult(string Command, int ExitCode, bool Passed,
    bool TimedOut, string Output);
