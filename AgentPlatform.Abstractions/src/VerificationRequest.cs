namespace AgentPlatform.Abstractions;

/// <summary>
/// Everything the loop has on hand at the moment it would consider a
/// tool's result.
/// </summary>
public sealed record VerificationRequest(
    ProposalId ProposalId,
    AgentTask Task,
    AgentActionProposal Proposal,
    ToolExecutionResult ExecutionResult,
    PreparedAction Prepared);
