using System;

namespace AgentPlatform.Abstractions;

/// <summary>Measured resource consumption of one model call.</summary>
public sealed record ModelUsage(
    ModelId ModelId,
    AdapterId? AdapterId,
    int InputTokens,
    int OutputTokens,
    TimeSpan Latency,
    int SchemaRetries = 0)
{
    /// <summary>
    /// Input and output counts summed for one call, e.g. 1,200 input plus 300 output gives 1,500.
    /// </summary>
    public long TotalTokens => InputTokens + OutputTokens;
}
