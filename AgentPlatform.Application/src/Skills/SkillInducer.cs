/*
 * Turns a successful trajectory into a draft programmatic skill by asking a structured model to
 * extract a reusable procedure. Only completed-action and decision payloads are kept as evidence;
 * they go to the model at observation trust, below the system-policy instruction. The typed draft
 * that comes back is mapped onto a new skill in Draft status with empty schemas, no permissions,
 * no tests and zero usage counts. The method returns null when there is no evidence, when the
 * model marks the draft not reusable or returns no source, or on any failure other than
 * cancellation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AgentPlatform.Abstractions;
using AgentPlatform.Domain;
using Microsoft.Extensions.Logging;

namespace AgentPlatform.Application.Skills;

/// <summary>
/// Induces a candidate <see cref="ProgrammaticSkill"/> from a successful trajectory by asking a
/// strong model to extract the invariant procedure. The candidate enters at
/// <see cref="SkillStatus.Draft"/> and must pass validation before retrieval.
/// Returns <c>null</c> if the trajectory is too task-specific to generalize (the model declines).
/// </summary>
public sealed class SkillInducer : ISkillInducer
{
    private readonly IStructuredModelClient _modelClient;
    /// <summary>
    /// The clock is read once per induced skill, so CreatedAt and LastValidatedAt always get the
    /// same instant.
    /// </summary>
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<SkillInducer> _logger;

    public SkillInducer(IStructuredModelClient modelClient, TimeProvider timeProvider, ILogger<SkillInducer> logger)
    {
        _modelClient = modelClient;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    public async Task<ProgrammaticSkill?> InduceAsync(
        AgentTask task,
        IReadOnlyList<TrajectoryEvent> trajectory,
        CancellationToken ct)
    {
        // Events of any other kind are dropped, so a trajectory made only of other events yields
        // no evidence.
        var evidence = trajectory
            .Where(e => e.Kind == TrajectoryEventKind.ActionCompleted || e.Kind == TrajectoryEventKind.Decision)
            .Select(e => e.PayloadJson)
            .ToList();

        // Returning here avoids a model call when there is nothing to learn from.
        if (evidence.Count == 0) return null;

        // The policy item is SystemPolicy while the trajectory text is only AgentObservation, so tool output in
        // the evidence carries less trust than the instructions.
        var context = new ModelContext(
            new[]
            {
                new ContextItem("inducer-policy",
                    "You are a skill-maker. From the successful trajectory, extract the INVARIANT procedure as a reusable, " +
                    "parameterized function. No hard-coded paths, ids, or secrets. Set isReusable false if the trajectory is " +
                    "too specific to generalize. Runtime is 'python', 'javascript' or 'shell' (prefer 'python' or 'shell'); the " +
                    "program receives its JSON arguments as its last command-line argument and prints one JSON value on stdout.",
                    TrustLevel.SystemPolicy)
            },
            task.Goal,
            new[] { new ContextItem("trajectory", string.Join("\n", evidence), TrustLevel.AgentObservation) },
            Array.Empty<ToolDefinition>(),
            new TokenAllocation(2_000, 0, 0, 4_000, 0));

        try
        {
            // The request asks for quality and deep reasoning, caps output at 2,000 tokens, and
            // names the draft type as its schema so the reply is parsed into InducedSkillDraft.
            var response = await _modelClient.GenerateAsync<InducedSkillDraft>(new ModelRequest(
                Purpose: "skill-induction",
                Phase: TaskPhase.Iterate,
                Context: context,
                SchemaName: nameof(InducedSkillDraft),
                MaxOutputTokens: 2_000,
                Preference: ModelPreference.Quality,
                Depth: ReasoningDepth.Deep,
                Role: new AgentRole("skill-maker")), ct).ConfigureAwait(false);

            var draft = response.Value;
            // Either a decline or blank source code ends induction with an information log rather
            // than a warning, since the model answered as asked.
            if (!draft.IsReusable || string.IsNullOrWhiteSpace(draft.SourceCode))
            {
                _logger.LogInformation("Induction produced no reusable skill for task {TaskId}.", task.Id);
                return null;
            }

            var now = _timeProvider.GetUtcNow();
            // One parsed "{}" root element serves as both the input and the output schema.
            var emptyJson = JsonDocument.Parse("{}").RootElement;
            // The name is slugged; FunctionName falls back to that slug when the draft leaves it
            // blank, and the code hash is computed from the exact source text.
            return new ProgrammaticSkill
            {
                SkillId = SkillId.New(),
                Name = Slug(draft.Name),
                Version = "1.0.0",
                Description = draft.Description,
                RetrievalEmbedding = Array.Empty<float>(),
                Triggers = draft.Triggers,
                FunctionName = string.IsNullOrWhiteSpace(draft.FunctionName) ? Slug(draft.Name) : draft.FunctionName,
                InputSchema = emptyJson,
                OutputSchema = emptyJson,
                Runtime = draft.Runtime,
                SourceCode = draft.SourceCode,
                CodeHash = ContentHash.Compute(draft.SourceCode),
                Preconditions = draft.Preconditions,
                TerminationConditions = draft.TerminationConditions,
                Permissions = SkillPermissions.None,
                Tests = Array.Empty<SkillTest>(),
                SuccessRate = 0,
                ExecutionCount = 0,
                Status = SkillStatus.Draft,
                Provenance = $"induced:{task.Id}",
                CreatedAt = now,
                LastValidatedAt = now
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded from the filter, so it still reaches the caller; every
            // other failure is logged and reported as no skill.
            _logger.LogWarning(ex, "Skill induction failed for task {TaskId}.", task.Id);
            return null;
        }
    }

    /// <summary>
    /// The input is trimmed and lowercased, and each non-letter, non-digit becomes a hyphen. Outer
    /// hyphens are trimmed and runs of hyphens collapsed. For example, "  Fetch Report (CSV)!  "
    /// becomes "fetch-report--csv--", then "fetch-report--csv", then "fetch-report-csv". A name
    /// with no letters or digits yields "induced-skill".
    /// </summary>
    private static string Slug(string name)
    {
        var slug = new string(name.Trim().ToLowerInvariant()
            .Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
        while (slug.Contains("--", StringComparison.Ordinal)) slug = slug.Replace("--", "-", StringComparison.Ordinal);
        return string.IsNullOrEmpty(slug) ? "induced-skill" : slug;
    }
}
