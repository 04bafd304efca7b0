namespace AgentPlatform.Abstractions;

/// <summary>Aggregated consumption for a run/task — the input to the quality/cost dashboard.</summary>
public sealed record ModelUsageTotals(long InputTokens, long OutputTokens, int Calls, int SchemaRetries)
{
    public long TotalTokens => InputTokens + OutputTokens;

    /// <summary>
    /// Shared starting value when folding usages.
    /// </summary>
    public static ModelUsageTotals Zero { get; } = new(0, 0, 0, 0);

    /// <summary>
    /// Returns a new totals record and leaves this one unchanged. Calls grows by one per usage,
    /// however many schema retries it had.
    /// </summary>
    public ModelUsageTotals Add(ModelUsage usage) =>
        new(InputTokens + usage.InputTokens, OutputTokens + usage.OutputTokens,
            Calls + 1, SchemaRetries + usage.SchemaRetries);
}
