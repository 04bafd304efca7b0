using System.Security.Cryptography;
using System.Text;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Application;

/// <summary>
/// The sandbox of a host that has not configured one: every run is refused without starting a
/// process, as a result with a non-zero exit code (126, "cannot execute") and the reason on
/// standard error, so callers treat it as a failed run rather than a fault.
/// </summary>
public sealed class DenyAllSandboxExecutor : ISandboxExecutor
{
    private const int RefusedExitCode = 126;

    public Task<SandboxResult> ExecuteAsync(SandboxSpec spec, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(spec);
        return Task.FromResult(new SandboxResult(
            RefusedExitCode,
            string.Empty,
            $"sandbox.disabled: no sandbox executor is configured on this host; '{spec.Command}' was not run",
            TimedOut: false,
            OutputTruncated: false,
            TimeSpan.Zero,
            CommandHash(spec)));
    }

    /// <summary>A SHA-256 over the command, its arguments and source, so refused runs can still be told apart in logs.</summary>
    private static string CommandHash(SandboxSpec spec)
    {
        var text = new StringBuilder();
        foreach (var part in (string[])[spec.Command ?? string.Empty, .. spec.Args ?? []])
        {
            text.Append(part.Length).Append(':').Append(part).Append('\n');
        }

        text.Append("source ").Append(spec.Source?.Length ?? -1).Append(':').Append(spec.Source);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }
}
