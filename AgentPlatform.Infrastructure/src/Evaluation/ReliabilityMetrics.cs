namespace AgentPlatform.Infrastructure.Evaluation;

/// <summary>
/// Closed-form agent-reliability estimators over Bernoulli trials (Chen, Chen et al. 2024,
/// "ψ-Decay: A Process-Consistency Metric for Autonomous Agents Under Long-Running Execution",
/// arXiv:2601.22261) — the pass@k / pass^k half of the rigor the reliability chapter cites.
///
/// The two estimators answer opposite questions and must not be swapped:
/// <list type="bullet">
///   <item><description><b>pass@k</b> (capability): the chance that at least one of <paramref name="k"/> independent
///   attempts succeeds — the best case of a model you can re-roll.</description></item>
///   <item><description><b>pass^k</b> (reliability): the chance that all <paramref name="k"/> independent attempts
///   succeed — whether a customer who calls the agent twice in a row is served both times.</description></item>
/// </list>
/// Both are the exact combinatorial estimators, computed in a product form that is numerically
/// stable and overflow-free for real suite sizes (no factorials).
/// </summary>
public static class ReliabilityMetrics
{
    /// <summary>
    /// pass@k = 1 − C(n−c, k) / C(n, k): probability that at least one of <paramref name="k"/> distinct
    /// runs out of <paramref name="n"/> attempted (of which <paramref name="c"/> succeeded) passed.
    /// Returns 1 when fewer than <paramref name="k"/> failures exist, since every k-subset contains a
    /// success. Monotone non-decreasing in k.
    /// </summary>
    public static double PassAtK(int n, int c, int k)
    {
        Check(n, c, k);
        // With fewer failures than k, every k-subset holds a success. For example, n=10, c=8, k=3
        // gives 2 failures, so the result is 1.
        if (n - c < k) return 1.0;
        double allFail = 1.0;
        // C(n−c,k)/C(n,k) = Π_{i=n−c+1..n} (1 − k/i): every i > k keeps the factor non-negative.
        for (int i = n - c + 1; i <= n; i++) allFail *= 1.0 - k / (double)i;
        return 1.0 - allFail;
    }

    /// <summary>
    /// pass^k = C(c, k) / C(n, k): probability that <paramref name="k"/> runs drawn without
    /// replacement from the n all succeeded — the all-succeed consistency that the perseverance gate
    /// (<see cref="EvidenceStore.VerifyPerseveranceAsync"/>) and the <c>--consistency</c> protocol
    /// require. Returns 0 when fewer than k successes exist. Monotone non-increasing in k.
    /// </summary>
    public static double PassHatK(int n, int c, int k)
    {
        Check(n, c, k);
        // With fewer successes than k, no k-subset is all successes.
        if (c < k) return 0.0;
        double allSucceed = 1.0;
        // C(c,k)/C(n,k) = Π_{i=0..k−1} (c−i) / (n−i): factors are in (0, 1].
        for (int i = 0; i < k; i++) allSucceed *= (c - i) / (double)(n - i);
        return allSucceed;
    }

    /// <summary>
    /// One-sided (1 − <paramref name="confidence"/>) upper bound on the failure probability after
    /// <paramref name="n"/> independent trials that produced zero failures:
    /// p_u = 1 − α^(1/n). This is the rule-of-three generalisation (n = 3, 95 % → 0.632) and the
    /// "0/N" number the chapter's reliability ladder cites (n = 10 → 26 %, n = 30 → 9 %).
    /// </summary>
    public static double ZeroFailureUpperBound(int n, double confidence = 0.95)
    {
        // n=1 gives 1 − (1 − confidence), which equals confidence. Confidence at 0 or 1 would make
        // the bound degenerate, so both are rejected.
        if (n < 1 || confidence is <= 0 or >= 1)
            throw new ArgumentOutOfRangeException(nameof(n), $"need n >= 1 and 0 < confidence < 1 (got n={n}, confidence={confidence})");
        // For example, n=3 at 0.95 gives 1 − 0.05^(1/3) ≈ 0.632.
        return 1.0 - Math.Pow(1.0 - confidence, 1.0 / n);
    }

    private static void Check(int n, int c, int k)
    {
        // Every violation, including one on c or k, is reported with the parameter name n.
        if (n < 1 || c < 0 || c > n || k < 1 || k > n)
            throw new ArgumentOutOfRangeException(nameof(n), $"need n >= 1, 0 <= c <= n and 1 <= k <= n (got n={n}, c={c}, k={k})");
    }
}
