using System.Text.Json;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Application.Trajectory;

/// <summary>
/// An <see cref="IAgentActionGateway"/> that does not call any adapter: it returns the recorded
/// outcome of each action, in order. This is what makes replay deterministic and free — the same
/// actions produce the same results, no external effect is reproduced, and no clock or network is
/// involved.
/// </summary>
public sealed class ReplayActionGateway(IEnumerable<AgentActionResult> results) : IAgentActionGateway
{
    private readonly Queue<AgentActionResult> _results = new(results);

    public Task<AgentActionResult> ExecuteAsync(AgentTask task, AgentState state, AgentDecision decision, CancellationToken cancellationToken)
    {
        if (_results.Count == 0)
        {
            // Means the replayed run asked for more actions than were recorded, so it diverged
            // from the trace.
            throw new InvalidOperationException("Trajectory replay exhausted its recorded action results.");
        }

        // Each call consumes one result regardless of the decision passed in; matching relies on
        // call order alone.
        return Task.FromResult(_results.Dequeue());
    }

    public static ReplayActionGateway FromTrajectory(IReadOnlyList<TrajectoryEvent> events)
    {
        var results = events
            .Where(e => e.Kind == TrajectoryEventKind.ActionCompleted)
            .OrderBy(e => e.Sequence)
            .Select(e => JsonSerializer.Deserialize<AgentActionResult>(e.PayloadJson, PlatformJson.Standard)!)
            .ToList();
        return new ReplayActionGateway(results);
    }
}
