/*
 * Validates new skills and tracks executed ones, moving each between TestedDraft, Trusted and
 * Quarantined and persisting every change through the skill store. ValidateAsync first runs static
 * analysis, then executes each of the skill's tests through the runtime and sets status and an
 * initial success rate from the pass count. RecordAndEvolveAsync stores one execution record,
 * folds the outcome into an exponential moving average of the success rate and applies the
 * demotion or promotion thresholds from SkillCriticOptions. Both paths end in Save, which upserts
 * the changed copy and hands it back.
 */
using System.Text.Json;
using AgentPlatform.Abstractions;
using AgentPlatform.Domain;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AgentPlatform.Application.Skills;

/// <summary>
/// Thresholds that move a skill between TestedDraft, Trusted and Quarantined after validation and each
/// execution.
/// </summary>
public sealed class SkillCriticOptions
{
    /// <summary>Success-rate below which a skill is demoted to <see cref="SkillStatus.Quarantined"/>.</summary>
    public double DemotionThreshold { get; set; } = 0.5;

    /// <summary>Minimum executions before a skill can be promoted to <see cref="SkillStatus.Trusted"/>.</summary>
    public int TrustPromotionExecutions { get; set; } = 20;

    /// <summary>Minimum success rate for trust promotion.</summary>
    public double TrustPromotionSuccessRate { get; set; } = 0.9;

    /// <summary>EMA smoothing factor for success-rate updates (higher = faster adaptation).</summary>
    public double SmoothingFactor { get; set; } = 0.15;
}

public sealed class SkillCritic : ISkillCritic
{
    private readonly ISkillRuntime _runtime;
    private readonly ISkillStore _store;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<SkillCritic> _logger;
    private readonly SkillCriticOptions _options;

    public SkillCritic(
        ISkillRuntime runtime,
        ISkillStore store,
        TimeProvider timeProvider,
        IOptions<SkillCriticOptions> options,
        ILogger<SkillCritic> logger)
    {
        _runtime = runtime;
        _store = store;
        _timeProvider = timeProvider;
        _logger = logger;
        _options = options.Value;
    }

    public async Task<ProgrammaticSkill> ValidateAsync(ProgrammaticSkill skill, ToolContext context, CancellationToken ct)
    {
        // Any finding at all quarantines the skill without running a single test; only the finding
        // categories are logged.
        var findings = SkillStaticAnalysis.Analyze(skill);
        if (findings.Count > 0)
        {
            _logger.LogWarning("Skill {Skill} quarantined by static analysis: {Findings}",
                skill.Name, string.Join("; ", findings.Select(f => f.Category)));
            return await Save(skill with { Status = SkillStatus.Quarantined }, ct).ConfigureAwait(false);
        }

        var passed = 0;
        foreach (var test in skill.Tests)
        {
            var outcome = await _runtime.ExecuteAsync(skill, test.Input, context, ct).ConfigureAwait(false);
            // A test passes when success matches ShouldSucceed and, if ExpectedOutputContains is
            // set, the raw JSON output contains it case-sensitively; a missing output then fails
            // the test.
            var matched = outcome.Succeeded == test.ShouldSucceed &&
                          (string.IsNullOrEmpty(test.ExpectedOutputContains) ||
                           (outcome.Output.HasValue && outcome.Output.Value.GetRawText()
                               .Contains(test.ExpectedOutputContains, StringComparison.Ordinal)));
            if (matched) passed++;
        }

        // All tests must pass. For example, 2 of 3 passing gives Quarantined with a rate of 0.667,
        // while a skill with no tests becomes TestedDraft.
        var status = skill.Tests.Count == 0 || passed == skill.Tests.Count ? SkillStatus.TestedDraft : SkillStatus.Quarantined;
        var updated = skill with
        {
            Status = status,
            SuccessRate = skill.Tests.Count == 0 ? (skill.SuccessRate > 0 ? skill.SuccessRate : 0.5)
                : (double)passed / skill.Tests.Count,
            LastValidatedAt = _timeProvider.GetUtcNow()
        };
        _logger.LogInformation("Skill {Skill} validation: {Passed}/{Total} tests → {Status}",
            skill.Name, passed, skill.Tests.Count, updated.Status);
        return await Save(updated, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Every call appends an execution record before touching the rate, so history is kept even for
    /// quarantined skills, whose status this method never changes.
    /// </summary>
    public async Task<ProgrammaticSkill> RecordAndEvolveAsync(ProgrammaticSkill skill, SkillExecutionOutcome outcome, TaskId taskId, CancellationToken ct)
    {
        await _store.RecordExecutionAsync(new SkillExecutionRecord(
            skill.SkillId,
            taskId,
            outcome.Succeeded,
            outcome.Succeeded ? "ok" : $"{outcome.ErrorCode}: {outcome.ErrorMessage}",
            outcome.Duration,
            _timeProvider.GetUtcNow()), ct).ConfigureAwait(false);

        var observed = outcome.Succeeded ? 1.0 : 0.0;
        // Exponential moving average. With a factor of 0.15 and a rate of 0.9, a failure gives
        // 0.85 × 0.9 = 0.765 and a success gives 0.15 + 0.765 = 0.915.
        var newRate = (_options.SmoothingFactor * observed) + ((1 - _options.SmoothingFactor) * skill.SuccessRate);
        var newExecutions = skill.ExecutionCount + 1;
        var newStatus = skill.Status;

        // Demotion is checked first and only applies to TestedDraft or Trusted skills; a Quarantined
        // skill is never promoted here, since promotion requires TestedDraft.
        if (newRate < _options.DemotionThreshold && skill.Status is SkillStatus.TestedDraft or SkillStatus.Trusted)
        {
            newStatus = SkillStatus.Quarantined;
            _logger.LogWarning("Skill {Skill} demoted to Quarantined (success rate {Rate:F2})", skill.Name, newRate);
        }
        else if (skill.Status == SkillStatus.TestedDraft &&
                 newExecutions >= _options.TrustPromotionExecutions &&
                 newRate >= _options.TrustPromotionSuccessRate)
        {
            newStatus = SkillStatus.Trusted;
            _logger.LogInformation("Skill {Skill} promoted to Trusted", skill.Name);
        }

        // The clamp keeps the rate within 0–1 even if a factor outside that range is configured.
        var updated = skill with { SuccessRate = Math.Clamp(newRate, 0, 1), ExecutionCount = newExecutions, Status = newStatus };
        return await Save(updated, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Upserts and returns the same instance, so callers receive exactly what was stored.
    /// </summary>
    private async Task<ProgrammaticSkill> Save(ProgrammaticSkill skill, CancellationToken ct)
    {
        await _store.UpsertAsync(skill, ct).ConfigureAwait(false);
        return skill;
    }
}
