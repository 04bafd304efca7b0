namespace AgentPlatform.Abstractions;

/// <summary>
/// Completed, Failed, Cancelled and DeadLettered end a task; AwaitingApproval and Escalated pause
/// it for an outside decision.
/// </summary>
public enum AgentTaskStatus
{
    Pending,
    Running,
    AwaitingApproval,
    Escalated,
    Blocked,
    Completed,
    Failed,
    Cancelled,
    DeadLettered
}

public enum ApprovalStatus
{
    Pending,
    Approved,
    Rejected,
    Expired
}

/// <summary>
/// Members are ordered from narrowest to widest visibility (None: nothing is published), so a scope comparison such as MaxScope
/// depends on this order.
/// </summary>
public enum AccessScope
{
    None,
    Private,
    TaskParticipants,
    Domain,
    Global
}
