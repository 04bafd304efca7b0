using System.Globalization;
using AgentPlatform.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace AgentPlatform.Tools;

/// <summary>
/// Runs a sandbox spec in a throwaway OCI container through the <c>docker</c> or <c>podman</c>
/// command line (<see cref="ContainerSandboxOptions.Runtime"/>): no network, a read-only root
/// filesystem, a non-root user, CPU, memory and process caps, no capabilities, and writable tmpfs
/// only at <c>/scratch</c> (the working folder) and <c>/exec</c>. No host folder is mounted, except
/// a working directory the spec names, which is mounted at <c>/work</c>. The image is the one
/// <see cref="ContainerSandboxOptions.Images"/> gives the spec's command; a command without an
/// image is refused (exit code 126) without starting anything. The client process runs through
/// <see cref="LocalProcessSandboxExecutor"/>, which feeds stdin (or the spec's source), caps the
/// output and enforces the wall clock; a container that outlives its client is removed by name.
/// </summary>
public sealed class ContainerSandboxExecutor(
    IOptions<ContainerSandboxOptions> options, TimeProvider timeProvider, ILogger<ContainerSandboxExecutor> logger) : ISandboxExecutor
{
    private readonly LocalProcessSandboxExecutor _client = new(timeProvider, NullLogger<LocalProcessSandboxExecutor>.Instance);

    public SandboxIsolation Isolation => SandboxIsolation.Container;

    /// <summary>Whether <paramref name="runtime"/> (docker, podman or a path to one) answers <c>info</c>.</summary>
    public static async Task<bool> IsAvailableAsync(string runtime)
    {
        var probe = new LocalProcessSandboxExecutor(TimeProvider.System, NullLogger<LocalProcessSandboxExecutor>.Instance);
        var result = await probe.ExecuteAsync(SandboxSpec.Create(runtime, ["info"], "",
            SandboxLimits.Default with { MaxWallClock = TimeSpan.FromSeconds(15) }), CancellationToken.None).ConfigureAwait(false);
        return result is { ExitCode: 0, TimedOut: false };
    }

    public async Task<SandboxResult> ExecuteAsync(SandboxSpec spec, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(spec);
        var settings = options.Value;
        var hash = LocalProcessSandboxExecutor.CommandHash(spec);
        if (!settings.Images.TryGetValue(spec.Command, out var image))
        {
            return new SandboxResult(126, string.Empty,
                $"sandbox.no_image: no container image is configured for '{spec.Command}'", false, false, TimeSpan.Zero, hash);
        }

        var name = "agentplatform-" + Guid.NewGuid().ToString("N")[..16];
        var run = SandboxSpec.Create(settings.Runtime, Arguments(settings, spec, image, name), spec.Stdin, spec.Limits, spec.Source);
        logger.LogDebug("sandbox {Hash}: {Runtime} run {Image} {Command} as {Name}", hash[..12], settings.Runtime, image, spec.Command, name);
        SandboxResult result;
        try
        {
            result = await _client.ExecuteAsync(run, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            await RemoveAsync(settings.Runtime, name).ConfigureAwait(false);
            throw;
        }

        if (result.TimedOut)
        {
            await RemoveAsync(settings.Runtime, name).ConfigureAwait(false);
        }

        return result with { CommandHash = hash };
    }

    /// <summary>Killing the client does not stop its container; removing the container by name does.</summary>
    private Task<SandboxResult> RemoveAsync(string runtime, string name) =>
        _client.ExecuteAsync(SandboxSpec.Create(runtime, ["rm", "-f", name], "",
            SandboxLimits.Default with { MaxWallClock = TimeSpan.FromSeconds(20) }), CancellationToken.None);

    /// <summary>The <c>run</c> command line for <paramref name="spec"/> in <paramref name="image"/>.</summary>
    public static IReadOnlyList<string> Arguments(ContainerSandboxOptions settings, SandboxSpec spec, string image, string name)
    {
        var memory = $"{spec.Limits.MaxMemoryMb}m";
        List<string> args =
        [
            "run", "--rm", "--interactive", "--name", name, "--network", "none", "--read-only",
            "--user", settings.User, "--cpus", settings.Cpus.ToString(CultureInfo.InvariantCulture),
            "--memory", memory, "--memory-swap", memory, "--pids-limit", spec.Limits.MaxProcesses.ToString(CultureInfo.InvariantCulture),
            "--cap-drop", "ALL", "--security-opt", "no-new-privileges",
            "--tmpfs", $"/scratch:rw,noexec,nosuid,size={settings.ScratchSize}",
            "--tmpfs", $"/exec:rw,exec,nosuid,size={settings.ScratchSize}",
        ];
        if (settings.OciRuntime is { Length: > 0 } oci)
        {
            args.AddRange(["--runtime", oci]);
        }

        args.AddRange(spec.WorkingDirectory is { } folder
            ? ["--volume", Path.GetFullPath(folder) + ":/work", "--workdir", "/work"]
            : ["--workdir", "/scratch"]);
        foreach (var (key, value) in spec.Environment ?? new Dictionary<string, string>())
        {
            args.AddRange(["--env", key + "=" + value]);
        }

        return [.. args, image, spec.Command, .. spec.Args];
    }
}
