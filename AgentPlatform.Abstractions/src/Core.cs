/*
 * Immutable records describing a proposed tool action's outcome, an agent's escalation on a task,
 * and a scored memory lookup, plus a strongly typed agent identifier.
 */
namespace AgentPlatform.Abstractions;

public sealed record AgentActionResult(
    ProposalId ProposalId,
    string ToolName,
    bool Succeeded,
    string Summary,
    AuthorizationDecision PolicyDecision,
    VerificationResult? Verification,
    bool RolledBack,
    ArtifactReference? Output,
    TrustLevel OutputTrust,
    TimeSpan Duration,
    ApprovalId? PendingApproval = null,
    string? ErrorCode = null,
    DataPlacement OutputPlacement = DataPlacement.Any);

public readonly record struct AgentId(Guid Value) : IEntityId<AgentId>
{
    public static AgentId From(Guid value) => new(value);
    /// <summary>
    /// Guid.CreateVersion7 embeds a timestamp, so newly created identifiers sort roughly by
    /// creation time.
    /// </summary>
    public static AgentId New() => new(Guid.CreateVersion7());
    /// <summary>
    /// The N format writes 32 hex digits without hyphens after the agent: prefix.
    /// </summary>
    public override string ToString() => $"agent:{Value:N}";
}

public sealed record AgentEscalation(
    TaskId TaskId,
    AgentId AgentId,
    EscalationTrigger Trigger,
    string Reason,
    CognitivePacket? Packet,
    DateTimeOffset At,
    DataPlacement Placement = DataPlacement.Any);

public sealed record SemanticMemoryHit(MemoryRecord Record, double Score);
