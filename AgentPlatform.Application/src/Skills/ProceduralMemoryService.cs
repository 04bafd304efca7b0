/*
 * Solves an agent task by first trying stored skills and, failing that, running the agent and
 * trying to turn what it did into a new skill. SolveAsync loads the agent's charter, asks the
 * router for candidate skills limited to the charter's allowed tools, and executes qualifying
 * candidates in the order returned, sending each outcome to the critic. The first success returns
 * early. Otherwise the agent runtime runs the task, and a completed run feeds its recorded
 * trajectory to the inducer, whose draft the critic validates and stores. BuildContextAsync gives
 * each skill execution or validation a freshly issued capability scoped to that skill.
 */
using AgentPlatform.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AgentPlatform.Application.Skills;

public sealed record ProceduralSolveResult(
    bool ReusedSkill,
    SkillId? ReusedSkillId,
    SkillExecutionOutcome? SkillOutcome,
    AgentRunResult? RunResult,
    ProgrammaticSkill? InducedSkill);

/// <summary>The closed-loop orchestrator: retrieve a skill, execute it, critique it, or fall back to
/// the agent run and then try to induce a new skill from what worked.</summary>
public sealed class ProceduralMemoryService
{
    private readonly ISkillRouter _router;
    private readonly ISkillRuntime _runtime;
    private readonly ISkillCritic _critic;
    private readonly ISkillInducer _inducer;
    private readonly ILocalAgentRuntime _agentRuntime;
    private readonly ITrajectoryRecorder _trajectory;
    private readonly ICharterStore _charterStore;
    private readonly ICapabilityTokenService _capabilities;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<ProceduralMemoryService> _logger;
    private readonly ProceduralMemoryOptions _options;

    public ProceduralMemoryService(
        ISkillRouter router,
        ISkillRuntime runtime,
        ISkillCritic critic,
        ISkillInducer inducer,
        ILocalAgentRuntime agentRuntime,
        ITrajectoryRecorder trajectory,
        ICharterStore charterStore,
        ICapabilityTokenService capabilities,
        TimeProvider timeProvider,
        IOptions<ProceduralMemoryOptions> options,
        ILogger<ProceduralMemoryService> logger)
    {
        _router = router;
        _runtime = runtime;
        _critic = critic;
        _inducer = inducer;
        _agentRuntime = agentRuntime;
        _trajectory = trajectory;
        _charterStore = charterStore;
        _capabilities = capabilities;
        _timeProvider = timeProvider;
        _logger = logger;
        _options = options.Value;
    }

    public async Task<ProceduralSolveResult> SolveAsync(AgentTask task, System.Text.Json.JsonElement skillArguments, CancellationToken ct)
    {
        // A missing charter throws before any routing or execution happens, because both the tool
        // filter and every execution context depend on it.
        var charter = await _charterStore.GetAsync(task.AssignedAgent, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"No charter for agent {task.AssignedAgent}.");
        // Ordinal comparison makes tool names match case-sensitively when the router filters
        // candidates by this set.
        var allowed = new HashSet<string>(charter.AllowedTools, StringComparer.Ordinal);

        var matches = await _router.RetrieveAsync(
            new SkillRetrievalQuery(task.Goal.Description, skillArguments, allowed, _options.RetrievalTake), ct).ConfigureAwait(false);

        foreach (var match in matches)
        {
            // Candidates are skipped without running when not activatable or below
            // ReuseSuccessThreshold; for example, with a threshold of 0.7, a skill at 0.65 is
            // passed over.
            if (!match.Activatable || match.Skill.SuccessRate < _options.ReuseSuccessThreshold) continue;

            var ctx = await BuildContextAsync(task, charter, match.Skill, ct).ConfigureAwait(false);
            var outcome = await _runtime.ExecuteAsync(match.Skill, skillArguments, ctx, ct).ConfigureAwait(false);
            // Outcomes are recorded whether the run succeeded or failed, so a failing skill's
            // stored rate and status change before the next candidate is tried.
            await _critic.RecordAndEvolveAsync(match.Skill, outcome, task.Id, ct).ConfigureAwait(false);

            if (outcome.Succeeded)
            {
                _logger.LogInformation("Reused skill {Skill} for task {TaskId}.", match.Skill.Name, task.Id);
                return new ProceduralSolveResult(true, match.Skill.SkillId, outcome, null, null);
            }
            _logger.LogInformation("Skill {Skill} failed on task {TaskId}; falling through.", match.Skill.Name, task.Id);
        }

        // Reached when no candidate qualified or every executed one failed; outcomes from those
        // failed attempts are not part of the result.
        var run = await _agentRuntime.RunAsync(task, ct).ConfigureAwait(false);

        ProgrammaticSkill? induced = null;
        // Only a Completed run is mined for a new skill; any other status returns the run with
        // nothing induced.
        if (run.Status == RunStatus.Completed)
        {
            var trajectory = await _trajectory.GetAsync(task.Id, ct).ConfigureAwait(false);
            var draft = await _inducer.InduceAsync(task, trajectory, ct).ConfigureAwait(false);
            if (draft is not null)
            {
                // The draft is validated under its own freshly issued capability, the same way a
                // reused skill is executed.
                var validationCtx = await BuildContextAsync(task, charter, draft, ct).ConfigureAwait(false);
                induced = await _critic.ValidateAsync(draft, validationCtx, ct).ConfigureAwait(false);
                _logger.LogInformation("Induced skill {Skill} for task {TaskId} → {Status}.", induced.Name, task.Id, induced.Status);
            }
        }

        // The critic may have quarantined the induced skill, but it and its id are still returned.
        return new ProceduralSolveResult(false, induced?.SkillId, null, run, induced);
    }

    private async Task<ToolContext> BuildContextAsync(
        AgentTask task, AgentCharter charter, ProgrammaticSkill skill, CancellationToken ct)
    {
        var capability = await _capabilities.IssueAsync(
            task.AssignedAgent, task.Id, $"skill:{skill.Name}", $"skill/{skill.Name}/*",
            ToolOperation.Execute, _options.SkillCapabilityLifetime, 8, null, ct).ConfigureAwait(false);

        return new ToolContext(task, charter, capability, ProposalId.New(), _timeProvider.GetUtcNow());
    }
}
