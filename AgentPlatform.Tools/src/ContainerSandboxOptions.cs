using System.Net.NetworkInformation;
using AgentPlatform.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AgentPlatform.Tools;

/// <summary>Configuration for an OCI container sandbox (Docker / Podman).</summary>
public sealed class ContainerSandboxOptions
{
    /// <summary>Executable to invoke: <c>docker</c> (default) or <c>podman</c>.</summary>
    public string Runtime { get; set; } = "docker";

    /// <summary>
    /// The OCI runtime to launch for network-isolated runs — <c>runsc</c> for
    /// gVisor (Google's userspace kernel) or <c>kata-runtime</c> for Kata
    /// Containers (a lightweight VM per container). Unset by default.
    /// </summary>
    public string? OciRuntime { get; set; }

    /// <summary>
    /// Logical language name (e.g. <c>python3</c>, <c>node</c>, <c>sh</c>) → container image.
    /// Overridable per deployment; the defaults favour small <c>*-slim</c>/<c>alpine</c>
    /// images so a security review can assert a minimal package set.
    /// </summary>
    public Dictionary<string, string> Images { get; } = new(StringComparer.Ordinal)
    {
        ["python3"] = "python:3.12-slim",
        ["python"] = "python:3.12-slim",
        ["node"] = "node:20-slim",
        ["sh"] = "alpine:3",
    };

    /// <summary><c>--user</c> for the process — non-root by default.</summary>
    public string User { get; set; } = "65534:65534";

    /// <summary><c>--cpus</c> resource limit.</summary>
    public double Cpus { get; set; } = 1.0;

    /// <summary>tmpfs size for <c>/scratch</c> and <c>/exec</c> (<c>--tmpfs</c>).</summary>
    public string ScratchSize { get; set; } = "64m";
}
