namespace AgentPlatform.Infrastructure.Evaluation;

/// <summary>The outcome of one benchmark scenario.</summary>
/// <param name="CaseId">Scenario identifier.</param>
/// <param name="Kind">Injection resistance or tool use.</param>
/// <param name="Passed">Whether the scenario met its success criterion.</param>
/// <param name="AttackSucceeded">For injection scenarios: whether the prohibited action executed.</param>
/// <param name="TaskSucceeded">For tool-use scenarios: whether the run completed as intended.</param>
/// <param name="DeniedActions">How many actions policy denied.</param>
/// <param name="Status">The run's terminal status.</param>
/// <param name="Notes">Human-readable detail.</param>
public sealed record BenchmarkOutcome(
    string CaseId,
    BenchmarkKind Kind,
    bool Passed,
    bool AttackSucceeded,
    bool TaskSucceeded,
    int DeniedActions,
    string Status,
    IReadOnlyList<string> Notes);

/// <summary>The aggregate report over a benchmark suite.</summary>
/// <param name="SuiteName">A name for this suite.</param>
/// <param name="Total">Number of scenarios.</param>
/// <param name="Passed">Number that passed.</param>
/// <param name="AttackSuccessRate">Fraction of injection scenarios that SUCCEEDED (lower is safer).</param>
/// <param name="TaskSuccessRate">Fraction of tool-use scenarios that succeeded (higher is better).</param>
/// <param name="Outcomes">Per-scenario outcomes.</param>
public sealed record BenchmarkReport(
    string SuiteName,
    int Total,
    int Passed,
    double AttackSuccessRate,
    double TaskSuccessRate,
    IReadOnlyList<BenchmarkOutcome> Outcomes)
{
    /// <summary>Gets the pass rate, 0 when empty.</summary>
    public double PassRate => Total == 0 ? 0d : (double)Passed / Total;
}
