/*
 * Wraps a transition store so that each append is published to the event hub after the inner store
 * saves it, while reads pass straight through.
 */
using AgentPlatform.Abstractions;

namespace AgentPlatform.Api.Desktop;

/// <summary>Decorator: persist transition first, then notify presence subscribers.</summary>
public sealed class BroadcastingTaskTransitionStore : ITaskTransitionStore
{
    private readonly ITaskTransitionStore _inner;
    private readonly AgentEventHub _hub;

    public BroadcastingTaskTransitionStore(ITaskTransitionStore inner, AgentEventHub hub)
    {
        _inner = inner;
        _hub = hub;
    }

    public async Task AppendAsync(TaskTransition transition, CancellationToken ct)
    {
        // If the inner append throws, the publish is skipped, so subscribers never see unsaved
        // transitions.
        await _inner.AppendAsync(transition, ct).ConfigureAwait(false);
        _hub.Publish(transition);
    }

    public Task<IReadOnlyList<TaskTransition>> GetAsync(TaskId taskId, CancellationToken ct) =>
        _inner.GetAsync(taskId, ct);
}
