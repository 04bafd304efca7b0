namespace AgentPlatform.Abstractions;

/// <summary>
/// The outcome of a sandboxed process invocation. Always populated; <see cref="TimedOut"/>/<see
/// cref="OutputTruncated"/> flag the abnormal cases rather than throwing.
/// </summary>
public sealed record SandboxResult(
    int ExitCode,
    string StdOut,
    string StdErr,
    bool TimedOut,
    bool OutputTruncated,
    TimeSpan Duration,
    string CommandHash);
