using AgentPlatform.Abstractions;

namespace AgentPlatform.Application;

/// <summary>
/// Deterministic <see cref="IActionVerifier"/> — checks an action's <i>observed</i>
/// outcome against invariants the tool must uphold, without a model. It fails on a
/// reported tool failure, on a successful write that produced no verifiable output,
/// and on output that claims a trust level above what tools may hold. This is
/// universal — it applies to every tool — unlike the effect-specific
/// <see cref="IToolVerifier"/> pipeline, which only probes world state for the
/// built-in file operations.
/// </summary>
public sealed class StructuralPostconditionVerifier : IActionVerifier
{
    public bool CanVerify(string toolName) => true;

    public Task<VerificationResult> VerifyAsync(VerificationRequest request, CancellationToken cancellationToken)
    {
        var failures = new List<string>();
        var passed = new List<string>();

        // Each check name is recorded as passed even when it fails, so the passed list names
        // checks run, not checks met.
        passed.Add("execution-succeeded");
        if (!request.ExecutionResult.Succeeded)
        {
            failures.Add("tool reported failure: " + request.ExecutionResult.ErrorCode);
        }

        passed.Add("output-present");
        // Read operations are exempt, and either inline output or an artifact counts as verifiable
        // output.
        if (request.ExecutionResult.Succeeded
            && request.ExecutionResult.Output is null
            && request.ExecutionResult.OutputArtifact is null
            && request.Proposal.Operation != ToolOperation.Read)
        {
            failures.Add("successful write produced no verifiable output");
        }

        passed.Add("trust-not-elevated");
        // Relies on the TrustLevel ordering, in which any value above AgentObservation ranks as
        // more trusted.
        if (request.ExecutionResult.OutputTrust > TrustLevel.AgentObservation)
        {
            failures.Add("tool output claimed a trust level above AgentObservation, which tools may never do");
        }

        // A failing result carries confidence 0, and failures from several checks are reported
        // together.
        return Task.FromResult(failures.Count == 0
            ? VerificationResult.Pass("StructuralPostconditionVerifier", passed.ToArray())
            : new VerificationResult(false, 0d, "StructuralPostconditionVerifier", passed, failures));
    }
}
