/*
 * Defines the mutable row classes that the EF context maps to tables. They hold only scalar
 * columns, keep ids as Guid, enum values as text and nested objects as JSON strings, and carry no
 * behaviour. Non-nullable string properties default to an empty string and artifact content to an
 * empty array, so a newly constructed row never holds null there. The persistence adapters convert
 * between these rows and the domain records on every read and write.
 */
namespace AgentPlatform.Infrastructure.Persistence;

/// <summary>Entity rows persisted through the shared DbContext.</summary>
public sealed class AgentRow
{
    public Guid Id { get; set; }
    public string Role { get; set; } = "";
    public string CharterJson { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
}

public sealed class TaskRow
{
    public Guid Id { get; set; }
    public Guid AssignedAgent { get; set; }
    /// <summary>
    /// Null for a task with no parent; otherwise it holds the parent task's Guid.
    /// </summary>
    public Guid? ParentTaskId { get; set; }
    /// <summary>
    /// Holds an AgentTaskStatus member name as written by ToString. The resumable-status filter
    /// compares this text directly.
    /// </summary>
    public string Status { get; set; } = "";
    public string GoalJson { get; set; } = "";
    /// <summary>
    /// FindByIdempotencyKeyAsync looks this up together with AssignedAgent. It is null when the
    /// task has no key.
    /// </summary>
    public string? IdempotencyKey { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>
    /// UpdatedAt is reset on every status change and attempt increment, while CreatedAt is copied
    /// from the task.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>Number of execution attempts; survives restart.</summary>
    public int Attempts { get; set; }

    // ---- Governed execution context ----
    /// <summary>Which tenant this task runs under.</summary>
    public string? TenantId { get; set; }

    /// <summary>Where the data may be processed: <see cref="Abstractions.DataPlacement"/>.</summary>
    public string? DataPlacement { get; set; }

    /// <summary>The task's budget ceiling, as JSON.</summary>
    public string? BudgetCeilingJson { get; set; }
}

public sealed class TaskTransitionRow
{
    public long Sequence { get; set; }
    public Guid TaskId { get; set; }
    public string Kind { get; set; } = "";
    public DateTimeOffset At { get; set; }
    /// <summary>
    /// Nullable, so a transition does not have to refer to a proposal.
    /// </summary>
    public Guid? ProposalId { get; set; }
    public string Detail { get; set; } = "";
}

public sealed class AgentStateRow
{
    public Guid TaskId { get; set; }
    public Guid AgentId { get; set; }
    public string Phase { get; set; } = "";
    public long Version { get; set; }
    public int StepCount { get; set; }
    public int ToolCallCount { get; set; }
    public string StateJson { get; set; } = "";
    public DateTimeOffset UpdatedAt { get; set; }
}

public sealed class CapabilityTokenRow
{
    public Guid Id { get; set; }
    public Guid AgentId { get; set; }
    public Guid TaskId { get; set; }
    public string ToolName { get; set; } = "";
    public string ResourcePattern { get; set; } = "";
    public string Operation { get; set; } = "";
    public DateTimeOffset IssuedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public int MaxCalls { get; set; }
    public int CallsUsed { get; set; }
    public Guid? ApprovalReference { get; set; }
}

public sealed class ToolExecutionRow
{
    // ProposalId is the idempotency key.
    public Guid ProposalId { get; set; }
    public Guid TaskId { get; set; }
    public Guid AgentId { get; set; }
    public string ToolName { get; set; } = "";
    public bool Succeeded { get; set; }
    /// <summary>
    /// Holds the whole serialized result and is what GetAsync reads back. ToolName and Succeeded
    /// repeat parts of it as separate columns.
    /// </summary>
    public string ResultJson { get; set; } = "";
    public DateTimeOffset At { get; set; }
}

public sealed class AuthorizationDecisionRow
{
    public long Id { get; set; }
    public Guid TaskId { get; set; }
    public Guid ProposalId { get; set; }
    public string Decision { get; set; } = "";
    public string PolicyId { get; set; } = "";
    public string Reasons { get; set; } = "";
    public DateTimeOffset At { get; set; }
}

public sealed class VerificationResultRow
{
    public long Id { get; set; }
    public Guid ProposalId { get; set; }
    public bool Verified { get; set; }
    public double Score { get; set; }
    public string ResultJson { get; set; } = "";
    public DateTimeOffset At { get; set; }
}

public sealed class WorkspaceItemRow
{
    public Guid Id { get; set; }
    public Guid SourceAgent { get; set; }
    public Guid TaskId { get; set; }
    public string Topic { get; set; } = "";
    public string Scope { get; set; } = "";
    public string ItemJson { get; set; } = "";
    public DateTimeOffset Timestamp { get; set; }
}

public sealed class MemoryRow
{
    public Guid Id { get; set; }
    public Guid? OwnerAgent { get; set; }
    public string Kind { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Status { get; set; } = "";
    public string ContentHash { get; set; } = "";
    public string RecordJson { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>
    /// Nullable, so a memory record may have no expiry time.
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; set; }
}

public sealed class ArtifactRow
{
    public Guid Id { get; set; }
    public string ContentHash { get; set; } = "";
    public string MediaType { get; set; } = "";
    /// <summary>
    /// Set from the content array's length, so for rows written by PutAsync it equals
    /// Content.Length.
    /// </summary>
    public long SizeBytes { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// The bytes live in the row itself, so each artifact read loads the full content.
    /// </summary>
    public byte[] Content { get; set; } = Array.Empty<byte>();
}

public sealed class ApprovalRow
{
    public Guid Id { get; set; }
    public Guid TaskId { get; set; }
    public Guid AgentId { get; set; }
    public Guid ProposalId { get; set; }
    public string Status { get; set; } = "";
    public string RequestJson { get; set; } = "";
    public DateTimeOffset RequestedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
}

public sealed class AuditEventRow
{
    /// <summary>
    /// AppendAsync never assigns Sequence, yet the per-task audit read sorts on it. Id is copied
    /// from the event.
    /// </summary>
    public long Sequence { get; set; }
    public Guid Id { get; set; }
    public DateTimeOffset At { get; set; }
    public string Category { get; set; } = "";
    /// <summary>
    /// Nullable because an audit event need not concern a task or agent; such rows never appear in
    /// per-task reads.
    /// </summary>
    public Guid? TaskId { get; set; }
    public Guid? AgentId { get; set; }
    public string Action { get; set; } = "";
    public string Outcome { get; set; } = "";
    public string Detail { get; set; } = "";
}

public sealed class ModelUsageRow
{
    public long Id { get; set; }
    public Guid TaskId { get; set; }
    public Guid AgentId { get; set; }
    public string? AdapterId { get; set; }
    public string ModelId { get; set; } = "";
    public int InputTokens { get; set; }
    public int OutputTokens { get; set; }
    public double LatencyMs { get; set; }
    public int SchemaRetries { get; set; }
    public DateTimeOffset At { get; set; }
}
