namespace AgentPlatform.Api.Desktop;

//
// Live reasoning/progress for one task: the plan, the final shape of every
// step (even ones that have not executed), and the wall-clock timing the
// desktop needs to show a running "spinner · mm:ss".
//

/// <summary>
/// One plan step as rendered in the task trace.
/// </summary>
public sealed record PlanStepView(
    string Description,
    string? Tool,
    bool Completed);

/// <summary>
/// GET /api/v1/tasks/{taskId}/progress: live progress for one task, beyond the
/// cost and trace that <see cref="DesktopTask"/> already carries.
///
/// <see cref="StartedAt"/> is the wall-clock moment the task started — the
/// desktop ticks "mm:ss" against it; for a queued task it is null (nothing
/// has started yet, so there is nothing to time). <see cref="Plan"/> lists
/// every step, executed or not, in order; steps past
/// <see cref="CurrentPlanStep"/> are the remaining work.
/// </summary>
public sealed record TaskProgressView(
    Guid TaskId,
    Guid AgentId,
    Guid? ParentTaskId,
    string Status,
    string Goal,
    IReadOnlyList<string> SuccessCriteria,
    DateTimeOffset CreatedAt,
    string? Phase,
    int Steps,
    int ToolCalls,
    long TokensUsed,
    DateTimeOffset? StartedAt,
    string? PlanRationale,
    int CurrentPlanStep,
    IReadOnlyList<PlanStepView> Plan,
    AgentBudgetView Budget);
