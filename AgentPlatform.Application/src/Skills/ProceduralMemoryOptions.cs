namespace AgentPlatform.Application.Skills;

public sealed class ProceduralMemoryOptions
{
    /// <summary>Minimum historical success rate before a matching skill is suggested during planning.</summary>
    public double ReuseSuccessThreshold { get; set; } = 0.7;

    /// <summary>
    /// Upper bound on the number of skills fetched per retrieval.
    /// </summary>
    public int RetrievalTake { get; set; } = 5;

    /// <summary>
    /// How long a suggested skill's capability token stays valid. Scoped to a
    /// fixed window rather than the task's remaining budget window so a planner
    /// never needs a per-suggestion expiry — bounded authority expires the same
    /// way through the same broker/store expiry plumbing.
    /// </summary>
    public TimeSpan SkillCapabilityLifetime { get; set; } = TimeSpan.FromMinutes(5);
}
