namespace AgentPlatform.Abstractions;

/// <summary>
/// One immutable audit-log entry.
/// </summary>
public sealed record AuditEvent(
    Guid Id,
    DateTimeOffset At,
    AuditCategory Category,
    TaskId? TaskId,
    AgentId? AgentId,
    string Action,
    string Outcome,
    string Detail);
