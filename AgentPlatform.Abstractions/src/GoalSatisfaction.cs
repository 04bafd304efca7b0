namespace AgentPlatform.Abstractions;

/// <summary>
/// Did the agent's work, as observed, meet what the task asked.
/// <see cref="Criteria"/> holds each declared criterion's verdict; null leaves
/// it out, so a reason-only caller still compiles.
/// </summary>
public sealed record GoalSatisfaction(
    bool Satisfied,
    double Score,
    IReadOnlyList<string> Reasons,
    IReadOnlyList<CriterionResult>? Criteria = null)
{
    /// <summary>
    /// Both helpers leave Criteria null and fix Score at 1 or 0, so callers needing per-criterion
    /// verdicts use the constructor.
    /// </summary>
    public static GoalSatisfaction Yes(params string[] reasons) =>
        new(true, 1d, reasons, null);

    public static GoalSatisfaction No(params string[] reasons) =>
        new(false, 0d, reasons, null);
}
