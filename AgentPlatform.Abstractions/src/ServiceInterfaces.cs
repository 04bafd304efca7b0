namespace AgentPlatform.Abstractions;

/// <summary>
/// A model client that returns a typed, schema-checked value.
/// </summary>
public interface IStructuredModelClient
{
    /// <summary>
    /// Sends the request to a model and returns its reply parsed as <typeparamref name="T"/>, with the usage.
    /// </summary>
    Task<StructuredModelResponse<T>> GenerateAsync<T>(ModelRequest request, CancellationToken cancellationToken)
        where T : class;
}

/// <summary>
/// A typed model reply and what the call used.
/// </summary>
public sealed record StructuredModelResponse<T>(T Value, ModelUsage Usage);

/// <summary>
/// Stores agent charters, one per agent.
/// </summary>
public interface ICharterStore
{
    /// <summary>
    /// Returns the agent's charter, or null if none is stored.
    /// </summary>
    Task<AgentCharter?> GetAsync(AgentId agentId, CancellationToken ct);

    /// <summary>
    /// Stores the charter, replacing any earlier one for the same agent.
    /// </summary>
    Task PutAsync(AgentCharter charter, CancellationToken ct);
}

/// <summary>
/// Stores the latest agent state per task.
/// </summary>
public interface ICheckpointStore
{
    /// <summary>
    /// Saves the state; throws <c>CheckpointConflictException</c> if its version does not advance the stored one.
    /// </summary>
    Task SaveAsync(AgentState state, CancellationToken ct);

    /// <summary>
    /// Returns the latest saved state of the task, or null if none is saved.
    /// </summary>
    Task<AgentState?> GetLatestAsync(TaskId taskId, CancellationToken ct);
}

/// <summary>
/// Append-only log of a task's lifecycle transitions.
/// </summary>
public interface ITaskTransitionStore
{
    /// <summary>
    /// Appends a transition; the store assigns its sequence number.
    /// </summary>
    Task AppendAsync(TaskTransition transition, CancellationToken ct);

    /// <summary>
    /// Returns the task's transitions in append order.
    /// </summary>
    Task<IReadOnlyList<TaskTransition>> GetAsync(TaskId taskId, CancellationToken ct);
}

/// <summary>
/// The recorded trajectory of a task's run.
/// </summary>
public interface ITrajectoryRecorder
{
    /// <summary>Appends one event to its task's trajectory.</summary>
    Task RecordAsync(TrajectoryEvent trajectoryEvent, CancellationToken ct);

    /// <summary>
    /// Returns the task's trajectory events in recording order.
    /// </summary>
    Task<IReadOnlyList<TrajectoryEvent>> GetAsync(TaskId taskId, CancellationToken ct);
}

/// <summary>
/// Append-only audit log.
/// </summary>
public interface IAuditLog
{
    /// <summary>
    /// Appends an audit event.
    /// </summary>
    Task AppendAsync(AuditEvent auditEvent, CancellationToken ct);

    /// <summary>
    /// Returns the audit events of the task in append order.
    /// </summary>
    Task<IReadOnlyList<AuditEvent>> GetForTaskAsync(TaskId taskId, CancellationToken ct);
}

/// <summary>
/// Human approval of proposed actions.
/// </summary>
public interface IApprovalService
{
    /// <summary>
    /// Opens a pending approval request for the proposal.
    /// </summary>
    Task<ApprovalRequest> RequestAsync(
        TaskId taskId,
        AgentId agentId,
        ProposalId proposalId,
        string summary,
        RiskAssessment risk,
        string snapshotDigest,
        CancellationToken ct);

    /// <summary>
    /// Returns the request, marked Expired if past its expiry, or null if it does not exist.
    /// </summary>
    Task<ApprovalRequest?> GetAsync(ApprovalId id, CancellationToken ct);

    /// <summary>
    /// Returns the newest request for the proposal, or null if there is none.
    /// </summary>
    Task<ApprovalRequest?> FindByProposalAsync(ProposalId proposalId, CancellationToken ct);

    /// <summary>
    /// Approves or rejects a pending request; fails if it does not exist or is no longer pending.
    /// </summary>
    Task<Result<ApprovalRequest>> DecideAsync(ApprovalId id, bool approved, string decidedBy, string? note, CancellationToken ct);

    /// <summary>
    /// Returns the requests still pending.
    /// </summary>
    Task<IReadOnlyList<ApprovalRequest>> GetPendingAsync(CancellationToken ct);
}

/// <summary>
/// Idempotency record of tool executions, keyed by proposal.
/// </summary>
public interface IToolExecutionStore
{
    /// <summary>
    /// Returns the recorded result of the proposal, or null if none is recorded.
    /// </summary>
    Task<ToolExecutionResult?> GetAsync(ProposalId proposalId, CancellationToken ct);

    /// <summary>
    /// Records the result; a proposal already recorded keeps its first result.
    /// </summary>
    Task RecordAsync(TaskId taskId, AgentId agentId, ToolExecutionResult result, CancellationToken ct);
}

/// <summary>
/// Content-addressed store of binary artifacts.
/// </summary>
public interface IArtifactStore
{
    /// <summary>
    /// Stores a copy of the content and returns its reference.
    /// </summary>
    Task<ArtifactReference> PutAsync(ReadOnlyMemory<byte> content, string mediaType, string? description, CancellationToken ct);

    /// <summary>
    /// Returns the artifact's content, or null if it does not exist.
    /// </summary>
    Task<ReadOnlyMemory<byte>?> GetAsync(ArtifactId id, CancellationToken ct);
}

/// <summary>
/// Stores memory records.
/// </summary>
public interface IMemoryStore
{
    /// <summary>
    /// Returns the record, marked Expired if past its expiry, or null if it does not exist.
    /// </summary>
    Task<MemoryRecord?> GetAsync(MemoryId id, CancellationToken ct);

    /// <summary>
    /// Returns the records that match the query and that the requesting agent may read.
    /// </summary>
    Task<IReadOnlyList<MemoryRecord>> QueryAsync(MemoryQuery query, CancellationToken ct);

    /// <summary>
    /// Stores the record, replacing any record with the same id.
    /// </summary>
    Task UpsertAsync(MemoryRecord record, CancellationToken ct);
}

/// <summary>
/// Shared blackboard that agents publish items to.
/// </summary>
public interface IGlobalWorkspace
{
    /// <summary>
    /// Adds the item to the workspace; an item with the same id replaces the earlier one.
    /// </summary>
    Task PublishAsync(WorkspaceItem item, CancellationToken cancellationToken);

    /// <summary>
    /// Returns the items visible to the requester that match the query, most salient first.
    /// </summary>
    Task<IReadOnlyList<WorkspaceItem>> QueryAsync(WorkspaceQuery query, CancellationToken cancellationToken);
}

/// <summary>
/// Queue of tasks waiting for a worker.
/// </summary>
public interface ITaskQueue
{
    /// <summary>
    /// Adds the task to the queue.
    /// </summary>
    Task EnqueueAsync(AgentTask task, CancellationToken ct);

    /// <summary>
    /// Waits for and removes the next task; returns null when cancelled.
    /// </summary>
    Task<AgentTask?> DequeueAsync(CancellationToken ct);
}

/// <summary>
/// Exclusive locks on named resources.
/// </summary>
public interface IResourceLockService
{
    /// <summary>
    /// Takes the lock without waiting; returns a handle that releases it, or null if it is held.
    /// </summary>
    Task<IAsyncDisposable?> TryAcquireAsync(string resource, TaskId holder, CancellationToken ct);
}

/// <summary>
/// Records what model calls used.
/// </summary>
public interface IModelUsageRecorder
{
    /// <summary>
    /// Records the usage of one model call made for the task and agent.
    /// </summary>
    Task RecordAsync(TaskId taskId, AgentId agentId, ModelUsage usage, CancellationToken ct);
}

/// <summary>
/// Ranks memory records by semantic similarity to a query.
/// </summary>
public interface ISemanticMemoryIndex
{
    /// <summary>
    /// Returns at most <paramref name="topK"/> candidates scoring at least <paramref name="minScore"/>, best first.
    /// </summary>
    Task<IReadOnlyList<SemanticMemoryHit>> RankAsync(
        string query,
        IReadOnlyList<MemoryRecord> candidates,
        int topK,
        double minScore,
        CancellationToken cancellationToken);
}

/// <summary>
/// Turns text into embedding vectors.
/// </summary>
public interface IEmbeddingGenerator
{
    /// <summary>
    /// Returns the embedding vector of the text.
    /// </summary>
    Task<ReadOnlyMemory<float>> EmbedAsync(string text, CancellationToken cancellationToken);
}

/// <summary>
/// Scores how salient a workspace item is.
/// </summary>
public interface ISalienceScorer
{
    /// <summary>
    /// Returns the item's salience in [0, 1] at the given time, relative to the topic if one is given.
    /// </summary>
    double Score(WorkspaceItem item, string? relevanceTopic, DateTimeOffset now);
}

/// <summary>
/// Admits candidate memories into the memory store.
/// </summary>
public interface IMemoryIngestionPipeline
{
    /// <summary>
    /// Checks, deduplicates and stores the candidate; returns the stored (or existing) record.
    /// </summary>
    Task<Result<MemoryRecord>> IngestAsync(MemoryRecord candidate, CancellationToken ct);
}

/// <summary>
/// Decides which memories become trusted.
/// </summary>
public interface IMemoryPromotionAuthority
{
    /// <summary>
    /// Promotes the memory to Verified; an agent cannot promote its own memory.
    /// </summary>
    Task<Result<MemoryRecord>> PromoteAsync(MemoryId id, string promotedBy, CancellationToken ct);

    /// <summary>
    /// Rejects the memory and expires it; an agent cannot reject its own memory.
    /// </summary>
    Task<Result<MemoryRecord>> RejectAsync(MemoryId id, string rejectedBy, CancellationToken ct);
}

/// <summary>
/// Assesses the risk of a proposed action.
/// </summary>
public interface IRiskEngine
{
    /// <summary>
    /// Returns the risk score, tier and required controls for the proposal.
    /// </summary>
    RiskAssessment Assess(
        AgentCharter charter,
        AgentActionProposal proposal,
        ToolDefinition tool,
        AgentDecision decision,
        double agentCompetence);
}

/// <summary>
/// A tool's staged execution: prepare, verify, then commit or roll back.
/// </summary>
public interface ITransactionalExecution
{
    /// <summary>
    /// Stages the action without making it final.
    /// </summary>
    Task<PreparedAction> PrepareAsync(ToolRequest request, ToolContext context, CancellationToken ct);

    /// <summary>
    /// Checks the staged result before it is committed.
    /// </summary>
    Task<VerificationResult> VerifyAsync(ToolRequest request, ToolExecutionResult result, PreparedAction prepared, ToolContext context, CancellationToken ct);

    /// <summary>
    /// Makes the staged action final.
    /// </summary>
    Task<CommitResult> CommitAsync(PreparedAction prepared, ToolContext context, CancellationToken ct);

    /// <summary>
    /// Undoes the staged action.
    /// </summary>
    Task RollbackAsync(PreparedAction prepared, ToolContext context, CancellationToken ct);
}
