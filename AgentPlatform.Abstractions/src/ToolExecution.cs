using System.Text.Json;

namespace AgentPlatform.Abstractions;

/// <summary>
/// Outcome of one tool run keyed by its proposal. Output is set on success; ErrorCode and
/// ErrorMessage describe a failure. OutputTrust records how far the output may be relied on.
/// </summary>
public sealed record ToolExecutionResult(
    ProposalId ProposalId,
    string ToolName,
    bool Succeeded,
    JsonElement? Output,
    string? ErrorCode,
    string? ErrorMessage,
    TimeSpan Duration,
    ArtifactReference? OutputArtifact,
    TrustLevel OutputTrust)
{
    /// <summary>
    /// A failure carries no output or artifact and is marked UntrustedExternalData, the same trust
    /// as any external data.
    /// </summary>
    public static ToolExecutionResult Failure(
        ProposalId proposalId,
        string toolName,
        string errorCode,
        string errorMessage,
        TimeSpan duration)
        => new(proposalId, toolName, false, null, errorCode, errorMessage, duration, null, TrustLevel.UntrustedExternalData);
}

/// <summary>
/// An action staged but not yet committed. StagingReference identifies the staged state and
/// Rollback records whether it can be undone.
/// </summary>
public sealed record PreparedAction(
    ProposalId ProposalId,
    string Description,
    string StagingReference,
    RollbackCapability Rollback);

/// <summary>
/// Error is optional and defaults to null.
/// </summary>
public sealed record CommitResult(
    bool Committed,
    string Reference,
    string? Error = null);

/// <summary>
/// A tool agents can call. Validation and execution are separate steps, both given the same request
/// and context.
/// </summary>
public interface IAgentTool<TRequest, TResult>
    where TRequest : class
    where TResult : class
{
    /// <summary>
    /// Static description of the tool; the default ApprovalDetail falls back to its Description.
    /// </summary>
    ToolDefinition Definition { get; }

    Task<ToolValidationResult> ValidateAsync(TRequest request, ToolContext context, CancellationToken cancellationToken);

    Task<TResult> ExecuteAsync(TRequest request, ToolContext context, CancellationToken cancellationToken);

    /// <summary>
    /// The specific resource this invocation targets, for resource-scoped grants.
    /// Tools whose request carries a resource identifier override this. Tools with
    /// no meaningful resource keep the null default: their grants are action-scoped,
    /// with risk and irreversibility as the binding thresholds.
    /// </summary>
    string? ResolveResource(TRequest request) => null;

    /// <summary>
    /// A short human detail rendered in approval prompt headers, e.g. the outbound
    /// recipients or the doc edit's target--old--new substitution. Null means derive
    /// from Definition.Description. Presentation only: whether a proposal requires
    /// human approval is decided before any tool resolves.
    /// </summary>
    string? ApprovalDetail(TRequest request) => null;

    /// <summary>
    /// Reconciles an interrupted consequential action against its target system once
    /// its idempotency token is known: did the ledgered proposalId's effect commit?
    /// Invoked only by the startup recovery reconciler, only when the action's
    /// rollback is None. The proposalId is the idempotency token by construction -- it
    /// is carried into the request and the outbound provider's Idempotency-Key, so the
    /// lookup is against byte-identical tokens. Implement whenever the platform write
    /// has a token-based lookup; the conservative default leaves the action InFlight
    /// for an operator. Never calls Execute.
    /// </summary>
    Task<EffectOutcome> ReconcileEffectAsync(TRequest request, ProposalId proposalId, CancellationToken ct)
        => Task.FromResult(EffectOutcome.Unknown);
}
