using Microsoft.Extensions.Options;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Domain;

/// <summary>
/// A weighted salience function with linear recency and staleness
/// decay. Only the top-salience slice of the workspace ever reaches a model
/// call, which is how unbounded observations are prevented from ballooning
/// the context window.
/// </summary>
public sealed class SalienceOptions
{
    public double WeightRelevance { get; set; } = 0.25;
    public double WeightUrgency { get; set; } = 0.10;
    public double WeightNovelty { get; set; } = 0.15;
    public double WeightRisk { get; set; } = 0.15;
    public double WeightPredictionError { get; set; } = 0.15;
    public double WeightExpectedValue { get; set; } = 0.20;
    public double UncertaintyPenalty { get; set; } = 0.20;
    public double StalenessPenaltyPerHour { get; set; } = 0.02;
    public double MaxStalenessPenalty { get; set; } = 0.4;
    public double BroadcastThreshold { get; set; } = 0.5;
}

public sealed class DefaultSalienceScorer : ISalienceScorer
{
    private readonly SalienceOptions _options;

    public DefaultSalienceScorer(IOptions<SalienceOptions> options)
    {
        _options = options.Value;
    }

    public double Score(WorkspaceItem item, string? relevanceTopic, DateTimeOffset now)
    {
        // With no topic every item gets a neutral 0.5; a match is a case-insensitive substring
        // test.
        double relevance = relevanceTopic is null
            ? 0.5
            : item.Topic.Contains(relevanceTopic, StringComparison.OrdinalIgnoreCase) ? 1.0 : 0.1;

        double recencyHours = Math.Max(0, (now - item.Timestamp).TotalHours);
        // Urgency falls linearly to zero over one hour; an item 30 minutes old scores 0.5. Future
        // timestamps count as age zero.
        double urgency = Math.Clamp(1.0 - recencyHours, 0, 1);

        double weighted = _options.WeightRelevance * relevance
            + _options.WeightUrgency * urgency
            + _options.WeightNovelty * item.Novelty
            + _options.WeightRisk * item.Risk
            + _options.WeightPredictionError * item.PredictionError
            + _options.WeightExpectedValue * item.ExpectedValue;

        // Staleness is judged against when the underlying fact was last
        // confirmed current, not against the observation record's own
        // timestamp, so a perception that keeps reporting the same unchanged
        // reading keeps decaying regardless of how recently it was re-emitted.
        double stalenessHours = Math.Max(0, (now - item.FreshAsOf).TotalHours);
        // With the defaults the penalty grows 0.02 per hour and caps at 0.4 after 20 hours.
        double staleness = Math.Min(
            _options.MaxStalenessPenalty,
            stalenessHours * _options.StalenessPenaltyPerHour);

        double score = weighted - _options.UncertaintyPenalty * item.Uncertainty - staleness;
        // Clamped because the penalties can push the weighted sum below zero.
        return Math.Clamp(score, 0, 1);
    }

    /// <summary>
    /// Broadcast ignores topic, so relevance is fixed at 0.5 here.
    /// </summary>
    public bool ShouldBroadcast(WorkspaceItem item, DateTimeOffset now) =>
        Score(item, null, now) >= _options.BroadcastThreshold;
}
