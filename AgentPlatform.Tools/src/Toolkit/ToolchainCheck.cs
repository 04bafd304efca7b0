namespace AgentPlatform.Tools.Toolkit;

/// <summary>The project-specific verification command to run.</summary>
/// <param name="Ecosystem"><c>dotnet</c>, <c>node</c>, <c>python</c>, <c>go</c>, or <c>rust</c>
/// (case-insensitive).</param>
/// <param name="Path">Sandbox-relative working directory.</param>
public sealed record ToolchainRequest(string Ecosystem, string Path);

/// <summary>Pass/fail of a toolchain check with trimmed output.</summary>
public sealed record ToolchainResult(string Ecosystem, string Command, int ExitCode,
    bool Passed, bool TimedOut, string Output);
