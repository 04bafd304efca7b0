namespace AgentPlatform.Api.Desktop;

using AgentPlatform.Abstractions;

/// <summary>
/// Where the API meets the node hub on this machine. A headless API gets
/// <see cref="T:AgentPlatform.Api.Desktop.NoNodeGateway" /> instead, and the controllers don't branch on which one they have — they
/// ask, and an empty answer is the answer.
/// </summary>
public interface INodeGateway
{
    /// <summary>False for the gateway a headless API gets, so a client says nodes aren't offered instead of showing an empty menu.</summary>
    bool Enabled { get; }

    /// <summary>The nodes the hub has enrolled. Empty when nothing can answer.</summary>
    Task<IReadOnlyList<NodeInfo>> NodesAsync(CancellationToken ct);

    /// <summary>
    /// Asks the hub to run one of its nodes.
    /// A success is the run's id; anything else is a reason the API relays rather than interprets.
    /// </summary>
    Task<Result<string>> StartAsync(string node, string collective, string module, string goal, CancellationToken ct);

    /// <summary>How a node run is going, as the hub last heard it.</summary>
    Task<NodeRunState> PollAsync(string runId, CancellationToken ct);

    /// <summary>Cancels a node run. Cancelling one that has already finished is not an error.</summary>
    Task CancelAsync(string runId, CancellationToken ct);
}
