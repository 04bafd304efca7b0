using AgentPlatform.Abstractions;

namespace AgentPlatform.Api.Desktop;

/// One machine in the desktop fleet: its name, prompt, whether it's online, the agent kinds it runs and its OS name.
public sealed record NodeInfo(string Name, string Prompt, bool Online, IReadOnlyList<string> Agents, string Os);
/// A node run: where it is now, and the reply when it's finished.
public sealed record NodeRunState(string Status, string Summary, string Reply);

/// <summary>
/// Gateway for when no fleet is available: Enabled is false, no nodes are listed and every start
/// fails.
/// </summary>
public sealed class NoNodeGateway : INodeGateway
{
    public bool Enabled => false;
    public Task<IReadOnlyList<NodeInfo>> NodesAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<NodeInfo>>([]);
    /// <summary>
    /// Returns a failed result rather than throwing, with code "node.unavailable".
    /// </summary>
    public Task<Result<string>> StartAsync(string node, string collective, string module, string goal, CancellationToken ct) =>
        Task.FromResult(Result<string>.Failure("node.unavailable", "nodes need the Verse Agent app, which isn't running this platform"));
    /// <summary>
    /// Every poll reports "failed" with an empty reply, whatever run id is given.
    /// </summary>
    public Task<NodeRunState> PollAsync(string runId, CancellationToken ct) => Task.FromResult(new NodeRunState("failed", "nodes need the Verse Agent app", ""));
    /// <summary>
    /// Nothing is ever running, so cancelling completes at once.
    /// </summary>
    public Task CancelAsync(string runId, CancellationToken ct) => Task.CompletedTask;
}
