namespace AgentPlatform.Abstractions;

/// <summary>
/// Caps that terminate a run when exceeded. The budget governs <em>the task</em>,
/// not the agent - a healthy agent following a broken instruction must stop instead
/// of looping forever.
/// </summary>
public sealed record ResourceBudget(
    int MaxSteps,
    int MaxToolCalls,
    long MaxTokens,
    TimeSpan MaxWallClock,
    bool CountApprovalWait = true)
{
    /// <summary>
    /// Fallback caps: 20 steps, 15 tool calls, 200,000 tokens and ten minutes of wall clock. Time
    /// spent waiting for approval counts against the ten minutes, since CountApprovalWait keeps its
    /// default of true.
    /// </summary>
    public static ResourceBudget Default { get; } = new(
        MaxSteps: 20,
        MaxToolCalls: 15,
        MaxTokens: 200_000,
        MaxWallClock: TimeSpan.FromMinutes(10));
}
