namespace AgentPlatform.Abstractions;

/// <summary>
/// The platform's executor for isolated code/command work.
/// </summary>
public interface ISandboxExecutor
{
    /// <summary>
    /// Isolation level of the executor; defaults to <see cref="SandboxIsolation.ProcessOnly"/>.
    /// </summary>
    SandboxIsolation Isolation => SandboxIsolation.ProcessOnly;

    /// <summary>
    /// Timeouts and truncated output come back as flags on the result, not as exceptions.
    /// </summary>
    Task<SandboxResult> ExecuteAsync(SandboxSpec spec, CancellationToken cancellationToken);
}
