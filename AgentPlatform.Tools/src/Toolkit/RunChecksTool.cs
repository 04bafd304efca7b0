using AgentPlatform.Abstractions;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// <c>run-checks</c> — runs an ecosystem's verification command in a workspace folder:
/// <c>dotnet test</c>, <c>npm test</c>, <c>python3 -m pytest</c>, <c>go test ./...</c> or
/// <c>cargo test</c>. A failing check is a result (Passed false); a missing toolchain is
/// <c>run-checks.unavailable</c>.
/// </summary>
public sealed class RunChecksTool : ToolkitTool<ToolchainRequest, ToolchainResult>
{
    internal const string Name = "run-checks";
    private const int MaxOutputChars = 12_000;

    // The process gets a little less than the tool's own timeout, so a slow run comes back as a
    // timed-out result instead of a tool timeout.
    private static readonly SandboxLimits Limits = new(TimeSpan.FromMinutes(10), 4_000_000, 256, 4096);

    private static readonly IReadOnlyDictionary<string, string> Defaults = new Dictionary<string, string>
    {
        ["CI"] = "true",
        ["DOTNET_NOLOGO"] = "1",
        ["DOTNET_CLI_TELEMETRY_OPTOUT"] = "1",
    };

    /// <summary>Per ecosystem: the programs to look for (first found wins) and the arguments.</summary>
    private static readonly Dictionary<string, (string[] Programs, string[] Args)> Commands = new(StringComparer.OrdinalIgnoreCase)
    {
        ["dotnet"] = (["dotnet"], ["test"]),
        ["node"] = (["npm"], ["test"]),
        ["python"] = (["python3", "python"], ["-m", "pytest"]),
        ["go"] = (["go"], ["test", "./..."]),
        ["rust"] = (["cargo"], ["test"]),
    };

    private readonly string _root;
    private readonly ISandboxExecutor _executor;
    private readonly IReadOnlyDictionary<string, string>? _environment;

    /// <param name="environment">Variables added to every run; its PATH is also where the toolchain is looked up.</param>
    public RunChecksTool(string root, ISandboxExecutor executor, IReadOnlyDictionary<string, string>? environment = null)
        : base(Define(Name, "run the project's tests in a workspace folder: ecosystem dotnet (dotnet test), node (npm test), python (python3 -m pytest), go (go test ./...) or rust (cargo test); returns pass/fail and the end of the output",
            ToolOperation.Execute, SideEffectKind.ProcessExecution, RiskTier.ReversibleWrite, "workspace/*", 630, 10, true))
    {
        ArgumentNullException.ThrowIfNull(executor);
        (_root, _executor, _environment) = (root, executor, environment);
    }

    public override string ResolveResource(ToolchainRequest request) => WorkspaceResource(request.Path);

    public override async Task<ToolchainResult> ExecuteAsync(ToolchainRequest request, ToolContext context, CancellationToken cancellationToken)
    {
        var ecosystem = (request.Ecosystem ?? string.Empty).Trim().ToLowerInvariant();
        if (!Commands.TryGetValue(ecosystem, out var command))
        {
            throw new ToolExecutionException($"{Name}.unsupported_ecosystem",
                $"unknown ecosystem '{request.Ecosystem}'; use one of {string.Join(", ", Commands.Keys)}");
        }

        var folder = DevProcess.Folder(Name, _root, request.Path);
        var program = DevProcess.Program(Name, command.Programs, _environment);
        var result = await DevProcess.RunAsync(_executor, program, command.Args, folder, Defaults, _environment, Limits, cancellationToken)
            .ConfigureAwait(false);
        return new ToolchainResult(ecosystem, DevProcess.Display(Path.GetFileNameWithoutExtension(program), command.Args),
            result.ExitCode, result.ExitCode == 0 && !result.TimedOut, result.TimedOut,
            DevProcess.Output(result, MaxOutputChars, keepTail: true));
    }
}
