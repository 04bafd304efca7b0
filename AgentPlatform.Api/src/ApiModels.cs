// =============================================================================
// File: ApiModels.cs
// Project: AgentPlatform.Api
// Description: Request/response DTOs for the HTTP surface. Translate HTTP shape
//              to/from Abstractions models. Kept here (not in Abstractions) so the
//              public domain types stay independent of any HTTP contract.
// =============================================================================

using AgentPlatform.Abstractions;

namespace AgentPlatform.Api;

/// <summary>Body of <c>POST /agents/{id}/tasks</c>.</summary>
public sealed record SubmitTaskRequest(
    Guid AgentId,
    string GoalDescription,
    string[] SuccessCriteria,
    string[] Constraints,
    Guid? ParentTaskId,
    string IdempotencyKey,
    GoalCriterion[] Criteria = null,
    string DataPlacement = null
    );

/// <summary>Returned on submit: the task id and its initial status.</summary>
public sealed record SubmitTaskResponse(Guid TaskId, string Status);

/// <summary>Returned by <c>GET /agents/{id}/tasks/{taskId}</c>.</summary>
public sealed record TaskStatusResponse(
    Guid TaskId,
    string Status,
    int Transitions,
    string LatestDetail);

/// <summary>Body of the approval decision endpoint.</summary>
public sealed record ApprovalDecisionRequest(bool Approved, string DecidedBy, string Note);

/// <summary>Response view for an approval.</summary>
public sealed record ApprovalView(
    Guid ApprovalId,
    Guid TaskId,
    Guid AgentId,
    string Summary,
    string Status,
    int RiskTier,
    DateTimeOffset RequestedAt,
    DateTimeOffset ExpiresAt);
