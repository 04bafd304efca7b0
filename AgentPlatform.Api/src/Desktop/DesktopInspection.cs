/*
 * Registers the read-only GET endpoints on a route group and turns data from the tool registry,
 * policy options, skill store and task stores into view records for the desktop UI. Enum values
 * pass through Camel, so the JSON carries camelCase strings instead of member names or numbers.
 * The progress endpoint combines the lifecycle, checkpoint and charter stores, and reports the
 * budget produced by Effective rather than the charter's raw limits.
 */
using AgentPlatform.Abstractions;
using AgentPlatform.Orchestration;
using AgentPlatform.Policy;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace AgentPlatform.Api.Desktop;

/// <summary>
/// Read-only inspection endpoints the desktop UI builds its Tools, Policy,
/// Skills, Connections and live-progress screens from.
/// </summary>
public static class DesktopInspection
{
    /// <summary>
    /// Row limit passed to the skill store query, so /skills returns at most this many skills.
    /// </summary>
    private const int MaxSkills = 200;

    /// <summary>
    /// Returns the same group it was given, so the caller can keep chaining further mappings on it.
    /// </summary>
    public static RouteGroupBuilder MapDesktopInspection(this RouteGroupBuilder api)
    {
        // The tool palette — what a charter is allowed to reach for, and which
        // role already can
        api.MapGet("/tools", (IToolRegistry tools, DesktopRoster roster) =>
            Results.Ok(ListTools(tools, roster)));

        // The live policy rules
        api.MapGet("/policies", (IServiceProvider services) =>
            Results.Ok(ListPolicies(services)));

        // The skill registry
        api.MapGet("/skills", ListSkillsAsync);

        // Connections — who else this daemon is federated to
        api.MapGet("/connections", (DesktopConnections connections) => Results.Ok(connections.All));

        // Live progress of a task
        api.MapGet("/tasks/{taskId:guid}/progress", GetProgressAsync);

        return api;
    }

    /// <summary>
    /// Camel-cases the enum member's name, so a member named ApprovalRequired becomes
    /// "approvalRequired".
    /// </summary>
    internal static string Camel<T>(T value) where T : struct, Enum =>
        System.Text.Json.JsonNamingPolicy.CamelCase.ConvertName(value.ToString());

    /// <summary>
    /// A budget's operator-facing shape.
    /// </summary>
    internal static AgentBudgetView ToBudgetView(ResourceBudget b) => new(
        b.MaxSteps, b.MaxToolCalls, b.MaxTokens, (int)Math.Round(b.MaxWallClock.TotalSeconds));

    private static List<ToolView> ListTools(IToolRegistry tools, DesktopRoster roster)
    {
        // Charters are read once, and each tool's role list is filtered from them. A tool that no
        // charter allows gets an empty list.
        var charters = roster.All;
        return tools.Definitions
            .OrderBy(d => d.Name, StringComparer.Ordinal)
            .Select(d => new ToolView(
                d.Name, d.Description, Camel(d.Operation), Camel(d.BaseRiskTier),
                d.SideEffects.Select(Camel).ToList(),
                charters.Where(c => c.AllowedTools.Contains(d.Name))
                    .Select(c => c.Role.Value).ToList()))
            .ToList();
    }

    private static PolicySetView ListPolicies(IServiceProvider services)
    {
        // GetRequiredService throws if the policy options were never registered, so this endpoint
        // fails rather than returning an empty set.
        var options = services.GetRequiredService<IOptions<PolicyEngineOptions>>().Value;
        // only the built-in engine is listable — an external policy set lives
        // outside this process
        var builtIn = services.GetService<IPolicyEngine>() is InMemoryPolicyEngine;
        // Rules are listed only when the registered engine is InMemoryPolicyEngine. If no engine
        // is registered, GetService yields null, the type test fails, and the set is reported as
        // "external" with no rules.
        var rules = builtIn
            ? options.Rules.Select(r => new PolicyRuleView(
                r.Id, Camel(r.Effect), r.RolePattern, r.ActionPattern, r.ResourcePattern,
                Camel(r.MaxTier), r.Description)).ToList()
            : new List<PolicyRuleView>();
        return new PolicySetView(builtIn ? "builtIn" : "external", Camel(options.ApprovalTier), rules);
    }

    private static async Task<IResult> ListSkillsAsync(IServiceProvider services, CancellationToken ct)
    {
        var store = services.GetService<ISkillStore>();
        // The skill store is optional; without one the endpoint answers with an empty list instead
        // of an error.
        if (store is null) return Results.Ok(Array.Empty<SkillView>());
        // Every SkillStatus value is passed as the filter, so no status is excluded by the query.
        var skills = await store.QueryAsync(
            Enum.GetValues<SkillStatus>().ToHashSet(), MaxSkills, ct).ConfigureAwait(false);
        // Status sorts by the enum's underlying numeric order, then by name with ordinal
        // comparison.
        return Results.Ok(skills
            .OrderBy(s => s.Status).ThenBy(s => s.Name, StringComparer.Ordinal)
            .Select(s => new SkillView(s.SkillId.Value, s.Name, s.Version, s.Description,
                Camel(s.Status), s.Runtime, s.Provenance, s.ExecutionCount,
                s.SuccessRate, s.Tests.Count, s.Permissions.RequiredCapabilities,
                s.CreatedAt))
            .ToList());
    }

    private static async Task<IResult> GetProgressAsync(
        Guid taskId, HttpContext http, ITaskLifecycleStore lifecycle,
        ICheckpointStore checkpoints, ICharterStore charters, CancellationToken ct)
    {
        var id = TaskId.From(taskId);
        var task = await lifecycle.GetAsync(id, ct).ConfigureAwait(false);
        var status = await lifecycle.GetStatusAsync(id, ct).ConfigureAwait(false);
        // A missing task, a missing status and a task the caller's tenant may not see all produce
        // the same 404.
        if (task is null || status is null || !await TenantScope.CanSeeTaskAsync(
                http.User, id, lifecycle, ct).ConfigureAwait(false))
            return Results.NotFound();
        // With no checkpoint yet, phase is null, the counters are 0 and the plan step list is
        // empty.
        var state = await checkpoints.GetLatestAsync(id, ct).ConfigureAwait(false);
        var charter = await charters.GetAsync(task.AssignedAgent, ct).ConfigureAwait(false);
        // A charter that no longer exists yields a null budget instead of failing the request.
        var budget = charter is null ? null : Effective(charter.Budget, task.BudgetCeiling);
        var plan = state?.Plan;
        return Results.Ok(new TaskProgressView(
            taskId, task.AssignedAgent.Value, task.ParentTaskId?.Value,
            Camel(status.Value), task.Goal.Description, task.Goal.SuccessCriteria, task.CreatedAt,
            state is null ? null : Camel(state.Phase), state?.StepCount ?? 0,
            state?.ToolCallCount ?? 0, state?.TokensUsed ?? 0, state?.StartedAt, plan?.Rationale!,
            plan?.CurrentStepIndex ?? 0,
            plan?.Steps.Select(s => new PlanStepView(s.Description, s.ToolName, s.Completed))
                .ToList() ?? new List<PlanStepView>(),
            budget is null ? null : ToBudgetView(budget)));
    }

    /// <summary>
    /// The working budget for a task: the charter's, intersected (componentwise
    /// minimum) with the ceiling delegated at dispatch.
    /// </summary>
    private static ResourceBudget Effective(ResourceBudget charter, ResourceBudget? ceiling)
    {
        // With no ceiling delegated at dispatch, the charter's budget applies unchanged.
        if (ceiling is null) return charter;
        // `with` copies the charter's other properties. Each limit becomes the smaller of the two:
        // charter MaxSteps 50 and ceiling 20 give 20, and a wall clock of 10 minutes against 5
        // gives 5 minutes.
        return charter with
        {
            MaxSteps = Math.Min(charter.MaxSteps, ceiling.MaxSteps),
            MaxToolCalls = Math.Min(charter.MaxToolCalls, ceiling.MaxToolCalls),
            MaxTokens = Math.Min(charter.MaxTokens, ceiling.MaxTokens),
            MaxWallClock = charter.MaxWallClock <= ceiling.MaxWallClock ? charter.MaxWallClock : ceiling.MaxWallClock
        };
    }
}
