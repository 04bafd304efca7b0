using AgentPlatform.Abstractions;
using System.Text.Json;

namespace AgentPlatform.Application.Trajectory;

/// <summary>
/// An <see cref="IStructuredModelClient"/> that returns a previously recorded
/// sequence of <see cref="AgentDecision"/>s instead of calling a model. Feeding
/// it back into the same <see cref="LocalAgentRuntime"/> reproduces a past run's
/// decision sequence exactly, without a network round-trip — the basis of
/// trajectory replay. Strictly decision-shaped: any other output
/// type is a caller error, not a replayable case.
/// </summary>
public sealed class ReplayModelClient : IStructuredModelClient
{
    private readonly Queue<AgentDecision> _decisions;

    public ReplayModelClient(IEnumerable<AgentDecision> decisions)
    {
        _decisions = new Queue<AgentDecision>(decisions);
    }

    public Task<StructuredModelResponse<T>> GenerateAsync<T>(
        ModelRequest request,
        CancellationToken cancellationToken)
        where T : class
    {
        // Only AgentDecision can be replayed; any other T is rejected before a recorded decision
        // is consumed.
        if (typeof(T) != typeof(AgentDecision))
        {
            throw new NotSupportedException("Replay only reproduces AgentDecision outputs.");
        }

        // Running past the recording throws instead of producing a decision, so a diverging run
        // fails loudly.
        if (_decisions.Count == 0)
        {
            throw new InvalidOperationException("Trajectory replay exhausted its recorded decisions.");
        }

        var decision = _decisions.Dequeue();
        // Usage is zeroed because no model was called; the id "replay" marks these responses.
        var usage = new ModelUsage(new ModelId("replay"), null, 0, 0, TimeSpan.Zero, 0);

        // The double cast is sound because the type check above ensures T is AgentDecision.
        return Task.FromResult(new StructuredModelResponse<T>((T)(object)decision, usage));
    }

    /// <summary>
    /// Builds a replay client from a recorded trajectory's
    /// <see cref="TrajectoryEventKind.Decision"/> events, in their original
    /// append order.
    /// </summary>
    public static ReplayModelClient FromTrajectory(IReadOnlyList<TrajectoryEvent> events)
    {
        // Events are ordered by Sequence, not list position, so an out-of-order event list still
        // replays in append order.
        var decisions = events
            .Where(evt => evt.Kind == TrajectoryEventKind.Decision)
            .OrderBy(evt => evt.Sequence)
            .Select(evt => JsonSerializer.Deserialize<AgentDecision>(evt.PayloadJson, PlatformJson.Standard)!)
            .ToList();

        return new ReplayModelClient(decisions);
    }
}
