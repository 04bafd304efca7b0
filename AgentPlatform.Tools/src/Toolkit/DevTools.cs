using System.Text;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// The developer tools: <c>run-checks</c> (the project's test command) and the git tools, each run
/// through one sandbox executor in a workspace folder.
/// </summary>
public static class DevTools
{
    /// <summary>The toolchain tools.</summary>
    public static readonly IReadOnlyList<string> ToolchainToolNames = [RunChecksTool.Name];

    /// <summary>The git tools: three reads and the commit.</summary>
    public static readonly IReadOnlyList<string> GitToolNames =
        [GitStatusTool.Name, GitDiffTool.Name, GitLogTool.Name, GitCommitTool.Name];

    /// <summary>
    /// Every developer tool over the workspace <paramref name="root"/>, wrapped with Local trust.
    /// <paramref name="environment"/> is added to the environment of every run (its PATH, if any,
    /// is also where the programs are looked up).
    /// </summary>
    public static IReadOnlyList<IExecutableTool> Create(string root, ISandboxExecutor executor,
        IReadOnlyDictionary<string, string>? environment = null, TimeProvider? timeProvider = null)
    {
        var time = timeProvider ?? TimeProvider.System;
        return
        [
            new TypedToolAdapter<ToolchainRequest, ToolchainResult>(new RunChecksTool(root, executor, environment), TrustLevel.Local, time),
            new TypedToolAdapter<GitStatusRequest, GitResult>(new GitStatusTool(root, executor, environment), TrustLevel.Local, time),
            new TypedToolAdapter<GitDiffRequest, GitResult>(new GitDiffTool(root, executor, environment), TrustLevel.Local, time),
            new TypedToolAdapter<GitLogRequest, GitResult>(new GitLogTool(root, executor, environment), TrustLevel.Local, time),
            new TypedToolAdapter<GitCommitRequest, GitResult>(new GitCommitTool(root, executor, environment), TrustLevel.Local, time),
        ];
    }
}

/// <summary>What the developer tools share: folders, program lookup, runs and output.</summary>
internal static class DevProcess
{
    /// <summary>
    /// The existing workspace folder at <paramref name="relative"/>; <c>&lt;tool&gt;.path_escape</c>
    /// when it leaves the workspace, <c>&lt;tool&gt;.not_a_directory</c> when it is no folder.
    /// </summary>
    public static string Folder(string tool, string root, string relative)
    {
        var path = Safe(tool, root, string.IsNullOrWhiteSpace(relative) ? "." : relative);
        return Directory.Exists(path)
            ? path
            : throw new ToolExecutionException($"{tool}.not_a_directory", $"'{relative}' is not a folder in the workspace");
    }

    /// <summary>A contained workspace path, with the tool's own escape code.</summary>
    public static string Safe(string tool, string root, string relative)
    {
        try
        {
            return FileToolPaths.SafePath(root, relative);
        }
        catch (ToolExecutionException e) when (e.Code == "file.path_escape")
        {
            throw new ToolExecutionException($"{tool}.path_escape", e.Message);
        }
    }

    /// <summary>
    /// The full path of the first of <paramref name="programs"/> found on the run's PATH (the
    /// configured one, else the host's); <c>&lt;tool&gt;.unavailable</c> when none is.
    /// </summary>
    public static string Program(string tool, IReadOnlyList<string> programs, IReadOnlyDictionary<string, string>? environment)
    {
        var searchPath = environment?.FirstOrDefault(pair => pair.Key.Equals("PATH", StringComparison.OrdinalIgnoreCase)).Value;
        foreach (var program in programs)
        {
            var resolved = LocalProcessSandboxExecutor.ResolveExecutable(program, searchPath);
            if (Path.IsPathRooted(resolved))
            {
                return resolved;
            }
        }

        throw new ToolExecutionException($"{tool}.unavailable", $"{programs[0]} is not installed on this host (not found on PATH)");
    }

    /// <summary>Runs <paramref name="program"/> in <paramref name="folder"/> with the defaults overlaid by the configured variables.</summary>
    public static Task<SandboxResult> RunAsync(ISandboxExecutor executor, string program, IReadOnlyList<string> args, string folder,
        IReadOnlyDictionary<string, string> defaults, IReadOnlyDictionary<string, string>? environment, SandboxLimits limits,
        CancellationToken cancellationToken)
    {
        var variables = new Dictionary<string, string>(defaults);
        foreach (var (name, value) in environment ?? new Dictionary<string, string>())
        {
            variables[name] = value;
        }

        var spec = SandboxSpec.Create(program, args, string.Empty, limits) with { WorkingDirectory = folder, Environment = variables };
        return executor.ExecuteAsync(spec, cancellationToken);
    }

    /// <summary>Stdout then stderr, cut to <paramref name="maxChars"/> from the start or (<paramref name="keepTail"/>) the end.</summary>
    public static string Output(SandboxResult result, int maxChars, bool keepTail)
    {
        var text = new StringBuilder(result.StdOut.TrimEnd());
        if (result.StdErr.Trim().Length > 0)
        {
            text.Append(text.Length > 0 ? "\n" : string.Empty).Append(result.StdErr.TrimEnd());
        }

        var output = text.ToString();
        if (output.Length > maxChars)
        {
            output = keepTail
                ? $"…({output.Length - maxChars} characters trimmed)\n" + output[^maxChars..]
                : output[..maxChars] + $"\n…({output.Length - maxChars} characters trimmed)";
        }

        return result.OutputTruncated ? output + "\n…(output over the sandbox limit was dropped)" : output;
    }

    /// <summary>A command as shown to the agent: the program name and its arguments, quoted where needed.</summary>
    public static string Display(string program, IEnumerable<string> args) =>
        string.Join(' ', args.Prepend(program).Select(arg => arg.Length == 0 || arg.Any(char.IsWhiteSpace) || arg.Contains('"')
            ? "\"" + arg.Replace("\"", "\\\"") + "\""
            : arg));
}
