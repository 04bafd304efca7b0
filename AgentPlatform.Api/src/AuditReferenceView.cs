/*
 * Immutable record holding one audit entry's id, time, category, action and outcome.
 */
namespace AgentPlatform.Api;

public sealed record AuditReferenceView(
    Guid Id,
    DateTimeOffset At,
    string Category,
    string Action,
    string Outcome);
