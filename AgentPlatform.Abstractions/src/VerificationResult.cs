namespace AgentPlatform.Abstractions;

/// <summary>
/// Safety verdict on a completed tool call — whether to accept the result.
/// </summary>
public sealed record VerificationResult(
    bool Verified,
    double Score,
    string VerifierName,
    IReadOnlyList<string> ChecksPerformed,
    IReadOnlyList<string> Failures)
{
    /// <summary>
    /// Pass always scores 1 and lists no failures; Fail always scores 0 and lists no checks.
    /// </summary>
    public static VerificationResult Pass(string verifier, params string[] checks) =>
        new(true, 1d, verifier, checks, []);

    public static VerificationResult Fail(string verifier, params string[] failures) =>
        new(false, 0d, verifier, [], failures);
}
