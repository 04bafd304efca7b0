/*
 * Runs one skill as a child process through the sandbox and turns the result into an outcome. The
 * skill's runtime picks the command and its first argument, the raw JSON arguments become the
 * second argument, stdin is empty, and the source goes into the spec. The sandbox call is timed
 * with the TimeProvider. The outcome is decided in a fixed order: timeout, then nonzero exit, then
 * stdout that is not JSON, and otherwise success with the parsed value.
 */
using System.Text.Json;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Infrastructure.Skills;

/// <summary>
/// Runs approved skills through the sandbox — never in the control process.
/// The skill's runtime selects the sandbox command (<c>python3</c>, <c>node</c>
/// or <c>sh</c>); the skill's JSON arguments are passed as a command argument
/// and the skill source is handed to the sandbox spec. The child's stdout must
/// be one JSON value.
/// </summary>
public sealed class ProcessSkillInterpreter : ISkillInterpreter
{
    private readonly ISandboxExecutor sandbox;
    private readonly TimeProvider timeProvider;

    public ProcessSkillInterpreter(ISandboxExecutor sandbox, TimeProvider timeProvider)
    {
        this.sandbox = sandbox;
        this.timeProvider = timeProvider;
    }

    /// <summary>
    /// Accepts the same three names that ToolingFor maps; for any other runtime, RunAsync throws
    /// NotSupportedException.
    /// </summary>
    public bool CanRun(string runtime) => runtime is "python" or "javascript" or "shell";

    public async Task<SkillExecutionOutcome> RunAsync(
        ProgrammaticSkill skill, JsonElement arguments, SkillLimits limits, CancellationToken ct)
    {
        var (command, firstArg) = ToolingFor(skill.Runtime);
        var input = arguments.GetRawText();
        var spec = SandboxSpec.Create(
            command: command,
            args: [firstArg, input],
            stdin: "",
            limits: new SandboxLimits(limits.Timeout, limits.MaxOutputBytes, 16, limits.MaxMemoryMb),
            source: skill.SourceCode);

        var started = timeProvider.GetTimestamp();
        var result = await sandbox.ExecuteAsync(spec, ct).ConfigureAwait(false);
        var duration = timeProvider.GetElapsedTime(started);

        // The evidence holds the exit code and the first 12 characters of the command hash, and it
        // is attached to every outcome, including success.
        List<string> evidence =
            [$"exit={result.ExitCode}", $"cmdHash={result.CommandHash[..12]}"];
        if (result.OutputTruncated) evidence.Add("output-truncated");

        // Timeout is checked before the exit code, so a timed-out run is reported as a timeout
        // whatever its exit code.
        if (result.TimedOut)
            return new SkillExecutionOutcome(
                skill.SkillId, false, null, "skill.timeout", "skill process timed out", duration, evidence);
        if (result.ExitCode != 0)
            return new SkillExecutionOutcome(
                skill.SkillId, false, null, "skill.nonzero_exit", Trim(result.StdErr), duration, evidence);
        if (!TryParseJson(result.StdOut, out var output))
            return new SkillExecutionOutcome(
                skill.SkillId, false, null, "skill.non_json_output",
                "skill stdout was not valid JSON", duration, evidence);

        return new SkillExecutionOutcome(skill.SkillId, true, output, null, null, duration, evidence);
    }

    private static (string Command, string FirstArg) ToolingFor(string runtime) => runtime switch
    {
        "python" => ("python3", "-"),
        "javascript" => ("node", "-"),
        "shell" => ("sh", "-s"),
        _ => throw new NotSupportedException($"runtime '{runtime}' is not a process runtime"),
    };

    private static bool TryParseJson(string text, out JsonElement element)
    {
        // Surrounding whitespace such as a trailing newline is removed first; empty or blank
        // output then fails to parse and returns false.
        var trimmed = text.Trim();
        try
        {
            using var doc = JsonDocument.Parse(trimmed);
            // Clone is needed because the document is disposed when the using scope ends.
            element = doc.RootElement.Clone();
            return true;
        }
        catch (JsonException)
        {
            element = default;
            return false;
        }
    }

    /// <summary>
    /// Caps stderr at 500 characters, so an 800-character message keeps only its first 500.
    /// </summary>
    private static string Trim(string s) => s.Length > 500 ? s[..500] : s;
}
