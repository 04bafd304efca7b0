using System.Text.Json;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Application.Skills;

/// <summary>What a skill search is for: the goal text, the arguments at hand, the capabilities granted and how many to return.</summary>
public sealed record SkillRetrievalQuery(string Description, JsonElement Arguments, IReadOnlySet<string> GrantedCapabilities, int Take);

/// <summary>Finds the stored skills that fit a goal, best first.</summary>
public interface ISkillRouter
{
    Task<IReadOnlyList<SkillMatch>> RetrieveAsync(SkillRetrievalQuery query, CancellationToken ct);
}

/// <summary>Validates new skills and evolves their status from their track record.</summary>
public interface ISkillCritic
{
    Task<ProgrammaticSkill> ValidateAsync(ProgrammaticSkill skill, ToolContext context, CancellationToken ct);

    Task<ProgrammaticSkill> RecordAndEvolveAsync(ProgrammaticSkill skill, SkillExecutionOutcome outcome, TaskId taskId, CancellationToken ct);
}

/// <summary>Draws a reusable skill out of a successful run, or nothing.</summary>
public interface ISkillInducer
{
    Task<ProgrammaticSkill?> InduceAsync(AgentTask task, IReadOnlyList<TrajectoryEvent> trajectory, CancellationToken ct);
}

/// <summary>The host's own C# skills: their records and their delegates.</summary>
public interface IDeveloperSkillProvider
{
    IReadOnlyList<ProgrammaticSkill> GetSkills();

    bool TryGetDelegate(string functionName, out Func<JsonElement, CancellationToken, Task<JsonElement>>? body);
}
