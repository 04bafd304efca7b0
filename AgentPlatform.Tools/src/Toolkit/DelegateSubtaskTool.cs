using System.ComponentModel;
using AgentPlatform.Abstractions;
using AgentPlatform.Domain;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>Arguments of delegate-subtask.</summary>
public sealed record DelegateSubtaskRequest(
    [property: Description("The role of the agent to hand the subtask to.")]
    string AgentRole,
    [property: Description("The subtask, complete enough for that agent to do it without your context.")]
    string Description);

/// <summary>The queued child task: its id, the agent and role it went to, and the budget ceiling it runs under.</summary>
public sealed record DelegateSubtaskResult(TaskId TaskId, AgentId AgentId, string AgentRole, ResourceBudget BudgetCeiling);

/// <summary>
/// <c>delegate-subtask</c> — queues a child task for the agent that holds a role. The child is
/// bound by its parent: it is the parent's child (<see cref="AgentTask.ParentTaskId"/>), keeps the
/// parent's tenant and its most restrictive data placement, and gets half of what is left of the
/// parent's budget as its ceiling — always strictly less, so delegation cannot multiply a budget.
/// The call's proposal is the child's idempotency key, so a retried call is not queued twice by an
/// orchestrator that honours it.
/// </summary>
public sealed class DelegateSubtaskTool : ToolkitTool<DelegateSubtaskRequest, DelegateSubtaskResult>,
    IAgentTool<DelegateSubtaskRequest, DelegateSubtaskResult>
{
    private const string Name = "delegate-subtask";
    private readonly ITaskQueue _queue;
    private readonly IReadOnlyDictionary<string, AgentId> _agentsByRole;
    private readonly ICharterStore? _charters;
    private readonly TimeProvider _time;

    /// <param name="queue">Where child tasks are queued.</param>
    /// <param name="agentsByRole">The agent that takes subtasks of each role (exact, ordinal role names).</param>
    /// <param name="charters">When given, the agent must hold a charter of that role and, if it is bound to a
    /// tenant, of the parent's tenant.</param>
    /// <param name="timeProvider">The clock of the child's creation time.</param>
    public DelegateSubtaskTool(
        ITaskQueue queue,
        IReadOnlyDictionary<string, AgentId> agentsByRole,
        ICharterStore? charters = null,
        TimeProvider? timeProvider = null)
        : base(Define(
            Name,
            "hand a subtask to the agent of another role: it is queued as a child of your task with a share of your "
            + "remaining budget and runs on its own; returns the child's task id",
            ToolOperation.Write,
            SideEffectKind.Local,
            RiskTier.SignificantSharedWrite,
            "tasks/*",
            30,
            10,
            false))
        => (_queue, _agentsByRole, _charters, _time) = (queue, agentsByRole, charters, timeProvider ?? TimeProvider.System);

    /// <summary><c>tasks/&lt;role&gt;</c>.</summary>
    public override string ResolveResource(DelegateSubtaskRequest request) => "tasks/" + (request.AgentRole?.Trim() ?? string.Empty);

    /// <summary>The role and the subtask, for the approver.</summary>
    string? IAgentTool<DelegateSubtaskRequest, DelegateSubtaskResult>.ApprovalDetail(DelegateSubtaskRequest request) =>
        $"delegate to '{request.AgentRole}': {request.Description}";

    public override async Task<DelegateSubtaskResult> ExecuteAsync(DelegateSubtaskRequest request, ToolContext context, CancellationToken ct)
    {
        var role = request.AgentRole?.Trim() ?? string.Empty;
        if (!_agentsByRole.TryGetValue(role, out var agent))
        {
            throw new ToolExecutionException($"{Name}.unknown_role", $"no agent takes subtasks of role '{role}'");
        }

        var description = ServiceToolSupport.Required(request.Description, 4_000, Name, "description");
        var parent = context.Task;
        if (_charters is not null)
        {
            var charter = await _charters.GetAsync(agent, ct).ConfigureAwait(false);
            if (charter is null || charter.Role.Value != role)
            {
                throw new ToolExecutionException($"{Name}.unknown_agent", $"the agent for role '{role}' has no charter of that role");
            }

            if (charter.TenantId is not null && parent.TenantId is not null && charter.TenantId != parent.TenantId)
            {
                throw new ToolExecutionException($"{Name}.tenant_mismatch", $"the agent for role '{role}' serves another tenant");
            }
        }

        var left = context.Remaining ?? Budgets.Effective(context.Charter.Budget, parent.BudgetCeiling);
        var ceiling = left with
        {
            MaxSteps = left.MaxSteps / 2,
            MaxToolCalls = left.MaxToolCalls / 2,
            MaxTokens = left.MaxTokens / 2,
            MaxWallClock = left.MaxWallClock / 2,
        };
        if (ceiling.MaxSteps < 1)
        {
            throw new ToolExecutionException($"{Name}.budget_exhausted", "too little of this task's budget is left to share with a subtask");
        }

        var child = new AgentTask(
            TaskId.New(),
            agent,
            AgentGoal.Simple(description),
            parent.Id,
            _time.GetUtcNow(),
            IdempotencyKey: $"{Name}:{context.ProposalId.Value:N}",
            DataPlacement: DataPlacements.MostRestrictive(context.Placement, parent.DataPlacement, context.Charter.DataPlacement),
            TenantId: parent.TenantId,
            BudgetCeiling: ceiling);
        await _queue.EnqueueAsync(child, ct).ConfigureAwait(false);
        return new DelegateSubtaskResult(child.Id, agent, role, ceiling);
    }
}
