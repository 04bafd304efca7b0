using AgentPlatform.Abstractions;
using System.Text.Json;

namespace AgentPlatform.Application.Skills;

/// <summary>
/// An <see cref="ISkillInterpreter"/> for skills whose runtime is "builtin":
/// resolves the skill's function name through <see cref="DeveloperSkillProvider"/>
/// instead of <c>ProcessSkillInterpreter</c> — these are trusted,
/// in-process C# delegates (not LLM-authored), enforced by the registry
/// operator-only-write rule.
/// </summary>
public sealed class BuiltinSkillInterpreter : ISkillInterpreter
{
    private readonly DeveloperSkillProvider _developerSkills;
    private readonly TimeProvider _timeProvider;

    public BuiltinSkillInterpreter(DeveloperSkillProvider developerSkills, TimeProvider timeProvider)
    {
        _developerSkills = developerSkills;
        _timeProvider = timeProvider;
    }

    public bool CanRun(string runtime) => runtime == "builtin";

    public async Task<SkillExecutionOutcome> RunAsync(
        ProgrammaticSkill skill,
        JsonElement arguments,
        SkillLimits limits,
        CancellationToken ct)
    {
        // An unregistered name is reported as a failed outcome, not thrown.
        if (!_developerSkills.TryGetDelegate(skill.FunctionName, out var body))
        {
            return Fail(skill, "skill.builtin_missing", "no registered delegate named '" + skill.FunctionName + "'");
        }

        var started = _timeProvider.GetTimestamp();
        // The linked source fires on either the caller's token or the skill timeout, and it is
        // disposed when the method exits.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(limits.Timeout);
        try
        {
            var result = await body!(arguments, timeoutCts.Token).ConfigureAwait(false);
            return new SkillExecutionOutcome(
                skill.SkillId,
                Succeeded: true,
                Output: result,
                ErrorCode: null,
                ErrorMessage: null,
                Duration: _timeProvider.GetElapsedTime(started),
                Observations: ["builtin delegate executed"]);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return Fail(skill, "skill.timeout", $"builtin skill exceeded {limits.Timeout}", _timeProvider.GetElapsedTime(started));
        }
        catch (Exception exception) when (!(exception is OperationCanceledException && ct.IsCancellationRequested))
        {
            // Any other fault, including a cancellation the delegate raises while the caller's
            // token is unset, is reported with its message, and the elapsed time is kept. The
            // caller's own cancellation is left to reach the caller.
            return Fail(skill, "skill.builtin_error", exception.Message, _timeProvider.GetElapsedTime(started));
        }
    }

    private static SkillExecutionOutcome Fail(ProgrammaticSkill skill, string code, string message, TimeSpan duration = default) =>
        new(
            skill.SkillId,
            Succeeded: false,
            Output: null,
            ErrorCode: code,
            ErrorMessage: message,
            Duration: duration,
            Observations: []);
}
