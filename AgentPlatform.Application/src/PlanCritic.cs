/*
 * Two plan critics. ModelPlanCritic renders the plan as numbered text, sends it with the critic
 * policy and the charter's constraints to the structured model client, and labels the returned
 * critique "model". Any failure other than cancellation is logged and replaced by an approving
 * "model-skipped" critique. CompositePlanCritic awaits its critics one after another and folds
 * their critiques into one through Merge. In both classes the overload without a placement
 * forwards DataPlacement.LocalOnly.
 */
using AgentPlatform.Abstractions;
using Microsoft.Extensions.Logging;

namespace AgentPlatform.Application;

/// <summary>
/// LLM-backed <see cref="IPlanCritic"/> — a model reviews the plan against the
/// goal and constraints (Draft → Review → Execute). Advisory: a model
/// error degrades to "no model review" rather than blocking the task, since the
/// plan is no less safe for the critic being unavailable — deterministic checks
/// (tool allow-lists, budget) still bound execution.
/// </summary>
public sealed class ModelPlanCritic : IPlanCritic
{
    private readonly IStructuredModelClient _modelClient;
    private readonly ILogger<ModelPlanCritic> _logger;

    public ModelPlanCritic(IStructuredModelClient modelClient, ILogger<ModelPlanCritic> logger)
    {
        _modelClient = modelClient;
        _logger = logger;
    }

    public Task<PlanCritique> CritiqueAsync(
        AgentTask task,
        AgentCharter charter,
        AgentPlan plan,
        IReadOnlyList<ToolDefinition> availableTools,
        CancellationToken cancellationToken) =>
        CritiqueAsync(task, charter, plan, availableTools, DataPlacement.LocalOnly, cancellationToken);

    public async Task<PlanCritique> CritiqueAsync(
        AgentTask task,
        AgentCharter charter,
        AgentPlan plan,
        IReadOnlyList<ToolDefinition> availableTools,
        DataPlacement placement,
        CancellationToken cancellationToken)
    {
        // Steps are numbered from 1, and the tool name is appended only when present. For example,
        // a step "read config" with tool "fs.read" becomes "  1. read config [fs.read]", while a
        // step with a null tool gets no brackets.
        var planText = "Rationale: " + plan.Rationale + "\nSteps:\n" + string.Join(
            "\n",
            plan.Steps.Select((s, i) => $"  {i + 1}. {s.Description}" + (s.ToolName is null ? "" : " [" + s.ToolName + "]")));
        // Allowed tools and forbidden actions are sorted with an ordinal comparer, so the same
        // charter always produces the same constraint text. The plan goes in as evidence at
        // AgentObservation trust, not as an instruction. The model is offered no tools to call.
        var context = new ModelContext(
            instructions:
            [
                new ContextItem(
                    "critic-policy",
                    "You are a plan critic. Review the plan against the goal and constraints and return a structured critique. Approve only if the plan is sound, complete, and within the allowed tools. Be concise; list concrete issues and suggestions.",
                    TrustLevel.SystemPolicy),
                new ContextItem(
                    "constraints",
                    $"Allowed tools: {string.Join(", ", charter.AllowedTools.OrderBy(t => t, StringComparer.Ordinal))}. " +
                    $"Forbidden: {string.Join(", ", charter.ForbiddenActions.OrderBy(t => t, StringComparer.Ordinal))}. " +
                    $"Max steps: {charter.Budget.MaxSteps}.",
                    TrustLevel.SystemPolicy)
            ],
            goal: task.Goal,
            evidence:
            [
                new ContextItem("proposed-plan", planText, TrustLevel.AgentObservation)
            ],
            allowedTools: [],
            tokens: new TokenAllocation(1500, 0, 0, 2000, 0));

        try
        {
            var response = await _modelClient.GenerateAsync<PlanCritique>(
                new ModelRequest(
                    Purpose: "plan-critique",
                    Phase: TaskPhase.Planning,
                    Context: context,
                    SchemaName: nameof(PlanCritique),
                    MaxOutputTokens: 1000,
                    Preference: ModelPreference.Quality,
                    Depth: ReasoningDepth.Normal,
                    Role: charter.Role,
                    Placement: placement),
                cancellationToken).ConfigureAwait(false);

            // The with-expression keeps the model's verdict and fields and only stamps Critic as
            // "model".
            return response.Value with { Critic = "model" };
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter above and reaches the caller. Any other fault
            // yields an approving critique, so a failed review does not block the task.
            _logger.LogWarning(exception, "Model plan critic failed for task {TaskId}; skipping.", task.Id);
            return PlanCritique.Ok("model-skipped");
        }
    }
}

/// <summary>
/// Runs several <see cref="IPlanCritic"/>s and combines them — the deterministic
/// critics (constraint + knowledge) plus the model critic, without them knowing
/// about each other.
/// </summary>
public sealed class CompositePlanCritic : IPlanCritic
{
    /// <summary>
    /// The sequence is enumerated afresh on every call, so a lazily built sequence is re-evaluated
    /// each time.
    /// </summary>
    private readonly IEnumerable<IPlanCritic> _critics;

    public CompositePlanCritic(IEnumerable<IPlanCritic> critics)
    {
        _critics = critics;
    }

    public Task<PlanCritique> CritiqueAsync(
        AgentTask task,
        AgentCharter charter,
        AgentPlan plan,
        IReadOnlyList<ToolDefinition> availableTools,
        CancellationToken cancellationToken) =>
        CritiqueAsync(task, charter, plan, availableTools, DataPlacement.LocalOnly, cancellationToken);

    public async Task<PlanCritique> CritiqueAsync(
        AgentTask task,
        AgentCharter charter,
        AgentPlan plan,
        IReadOnlyList<ToolDefinition> availableTools,
        DataPlacement placement,
        CancellationToken cancellationToken)
    {
        // The first critique seeds the result, and each later one is merged into it in enumeration
        // order. With no critics the result is Ok("none"). A critic that throws is not caught
        // here, so its exception ends the loop and reaches the caller.
        PlanCritique? combined = null;
        foreach (var critic in _critics)
        {
            var critique = await critic.CritiqueAsync(
                    task, charter, plan, availableTools, placement, cancellationToken)
                .ConfigureAwait(false);

            combined = combined is null ? critique : combined.Merge(critique);
        }

        return combined ?? PlanCritique.Ok("none");
    }
}
