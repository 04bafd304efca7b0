namespace AgentPlatform.Api.Desktop;

using AgentPlatform.Abstractions;

/// <summary>
/// The gateway a headless API gets: no desktop to ask, so nodes simply aren't offered.
/// The client reads <see cref="P:AgentPlatform.Api.Desktop.INodeGateway.Enabled" /> rather than catching an error to find out.
/// </summary>
public sealed class NoNodeGateway : INodeGateway
{
    /// <summary>
    /// Lets a client say nodes aren't offered instead of showing an empty menu.
    /// </summary>
    public bool Enabled => false;

    public Task<IReadOnlyList<NodeInfo>> NodesAsync(CancellationToken ct)
    {
        return Task.FromResult<IReadOnlyList<NodeInfo>>([]);
    }

    public Task<Result<string>> StartAsync(string node, string collective, string module, string goal, CancellationToken ct)
    {
        // The failure code matches the one the HTTP gateway uses, so callers handle both the same
        // way.
        return Task.FromResult(Result<string>.Failure("node.unavailable", "no desktop node hub is registered"));
    }

    public Task<NodeRunState> PollAsync(string runId, CancellationToken ct)
    {
        // "idle" rather than "failed", since no run could have been started here to fail.
        return Task.FromResult(new NodeRunState("idle", string.Empty, string.Empty));
    }

    public Task CancelAsync(string runId, CancellationToken ct)
    {
        return Task.CompletedTask;
    }
}
