/*
 * Immutable record tying one proposal's task and agent to its risk, expiry window and status; the
 * three decision fields default to null.
 */
namespace AgentPlatform.Abstractions;

public sealed record ApprovalRequest(
    ApprovalId Id,
    TaskId TaskId,
    AgentId AgentId,
    ProposalId ProposalId,
    string Summary,
    RiskAssessment Risk,
    DateTimeOffset RequestedAt,
    DateTimeOffset ExpiresAt,
    ApprovalStatus Status,
    string? DecidedBy = null,
    string? DecisionNote = null,
    string? SnapshotDigest = null);
