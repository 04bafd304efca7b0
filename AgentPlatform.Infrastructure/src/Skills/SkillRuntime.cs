using System.Security.Cryptography;
using System.Text.Json;
using AgentPlatform.Abstractions;
using Microsoft.Extensions.Logging;

namespace AgentPlatform.Infrastructure.Skills;

/// <summary>The implementation of the <see cref="ISkillRuntime"/> port.</summary>
public sealed class SkillRuntime : ISkillRuntime
{
    private readonly IEnumerable<ISkillInterpreter> _interpreters;
    private readonly ILogger<SkillRuntime> _logger;

    public SkillRuntime(IEnumerable<ISkillInterpreter> interpreters, ILogger<SkillRuntime> logger)
    {
        _interpreters = interpreters;
        _logger = logger;
    }

    public async Task<SkillExecutionOutcome> ExecuteAsync(
        ProgrammaticSkill skill,
        JsonElement arguments,
        ToolContext context,
        CancellationToken ct)
    {
        // Rejected, Deprecated and Quarantined skills are refused before any capability check or
        // interpreter lookup, so their status alone stops them; every other status falls through.
        if (skill.Status is SkillStatus.Rejected or SkillStatus.Deprecated or SkillStatus.Quarantined)
        {
            return Refuse(skill, "skill.not_runnable", $"skill status {skill.Status} is not executable");
        }

        // The skill's required capability(ies) must be covered by the grant the enclosing tool already has —
        // a skill never escalates past its container. The grant the tool portal already holds names the tool
        // (`context.Capability.ToolName`); a skill is runnable through a tool grant on the tool itself, or on
        // the skill by name (`skill:<name>`).
        var available = new HashSet<string>(StringComparer.Ordinal) { context.Capability.ToolName, $"skill:{skill.Name}" };
        // An empty RequiredCapabilities list passes; the first requirement not in the available
        // set refuses the whole run, so there is no partial grant.
        foreach (var required in skill.Permissions.RequiredCapabilities)
        {
            if (!available.Contains(required))
            {
                return Refuse(skill, "skill.capability_denied", $"skill requires capability '{required}' which was not granted");
            }
        }

        // The first registered interpreter whose CanRun accepts the runtime wins, so registration
        // order decides when two interpreters claim the same runtime.
        var interpreter = _interpreters.FirstOrDefault(i => i.CanRun(skill.Runtime));
        if (interpreter is null)
        {
            return Refuse(skill, "skill.no_interpreter", $"no interpreter registered for runtime '{skill.Runtime}'");
        }

        _logger.LogInformation("Executing skill {Skill}@{Version} via {Runtime}", skill.Name, skill.Version, skill.Runtime);
        // Limits are always SkillLimits.Default here; the skill cannot raise its own limits
        // through this path.
        return await interpreter.RunAsync(skill, arguments, SkillLimits.Default, ct).ConfigureAwait(false);
    }

    /// <summary>A refused run is an outcome, not an exception — the system stayed correct by doing nothing.</summary>
    private static SkillExecutionOutcome Refuse(ProgrammaticSkill skill, string code, string message)
        => new(skill.SkillId, Succeeded: false, Output: null, code, message, TimeSpan.Zero, Array.Empty<string>());
}
