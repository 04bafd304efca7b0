using AgentPlatform.Abstractions;
using AgentPlatform.Tools;

namespace AgentPlatform.Orchestration;

public sealed class HandoffCoordinator
{
    public const string HandoffToolName = "handoff-to";
    private readonly ILocalAgentRuntime _runtime;
    private readonly ICharterStore _charterStore;
    private readonly Dictionary<string, IReadOnlyList<string>> _graph;
    private readonly Dictionary<string, AgentId> _registry;
    private readonly int _maxHops;
    private readonly TimeProvider _time;
    // Per-task mailbox for the HandoffTool -> run-loop handoff request.
    private readonly Dictionary<TaskId, HandoffRequest> _mailbox = new();
    private readonly Lock _mailboxLock = new();

    public HandoffCoordinator(
        ILocalAgentRuntime runtime,
        ICharterStore charterStore,
        IReadOnlyDictionary<string, IReadOnlyList<string>> graph,
        IReadOnlyDictionary<string, AgentId> registry,
        int maxHops = 5,
        TimeProvider? timeProvider = null)
    {
        _runtime = runtime;
        _charterStore = charterStore;
        // The graph and registry are copied with ordinal keys, so later changes to the caller's
        // dictionaries have no effect here and role names match case-sensitively.
        _graph = graph.ToDictionary(p => p.Key, p => (IReadOnlyList<string>)Array.AsReadOnly(p.Value.ToArray()), StringComparer.Ordinal);
        _registry = registry.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
        _maxHops = maxHops;
        _time = timeProvider ?? TimeProvider.System;
        Tool = new TypedToolAdapter<HandoffToolRequest, HandoffToolResult>(new HandoffTool(this), TrustLevel.AgentObservation, _time);
    }

    /// <summary>The handoff-intent tool. Register this in an agent's tool set (and allow
    /// the 'handoff/' resource in its charter) to let it hand down-graph.</summary>
    public IExecutableTool Tool { get; }

    /// <summary>Roles the given role may hand off to (its graph edges).</summary>
    public IReadOnlyList<string> AllowedTargets(string role)
        => _graph.TryGetValue(role, out var t) ? t : [];

    public bool HasAgent(string role) => _registry.ContainsKey(role);

    internal void Record(TaskId taskId, HandoffRequest request)
    {
        // A second request for the same task replaces the first, so only the last handoff an agent
        // asks for is acted on.
        lock (_mailboxLock) { _mailbox[taskId] = request; }
    }

    private HandoffRequest? TakeRequest(TaskId taskId)
    {
        lock (_mailboxLock)
        {
            if (_mailbox.Remove(taskId, out var r)) return r;
            return null;
        }
    }

    public async Task<HandoffResult> RunAsync(
        string startRole,
        AgentGoal goal,
        int? maxHops = null,
        CancellationToken cancellationToken = default)
    {
        // Only the start role is checked up front. Later roles are checked against the registry
        // before each hop.
        if (!_registry.ContainsKey(startRole))
            throw new ArgumentException($"no agent is registered for start role '{startRole}'", nameof(startRole));
        var hopBudget = maxHops ?? _maxHops;

        var results = new List<AgentRunResult>();
        var path = new List<string>();
        var tasks = new List<AgentTask>();
        TaskId? rootTaskId = null;       // stable across hops; per-task id only for the first
        HandoffRequest? handoff = null;   // what the previous hop asked for (seeds the next case)
        var role = startRole;
        var hops = 0;

        while (true)
        {
            // The registry lookup here cannot miss, because the loop only moves to a role after
            // confirming it is registered.
            var agentId = _registry[role];
            var charter = await _charterStore.GetAsync(agentId, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException($"agent for role '{role}' has no charter; agents cannot run uncharted");

            // The case for this hop: the start goal plus a note of who handed it here,
            // plus whether this hop may hand it further down.
            var constraints = new List<string>(goal.Constraints);
            var targets = AllowedTargets(role);
            // Roles with no outgoing edges get no handoff hint.
            if (targets.Count > 0)
                constraints.Add($"You may hand this task off with the '{HandoffToolName}' tool " +
                                $"(resource 'handoff/<role>') to one of these roles: {string.Join(", ", targets)}.");
            if (handoff is not null)
            {
                // An empty note still yields a line, so the next agent always sees who handed the
                // task to it.
                var note = handoff.Note.Length == 0 ? "(no note provided)" : handoff.Note;
                constraints.Add($"Handoff note from role '{handoff.FromRole}': {note}");
            }

            var task = new AgentTask(
                TaskId.New(),
                agentId,
                goal with { Constraints = constraints },
                rootTaskId,
                _time.GetUtcNow());
            // Only the first task gets a null parent. Every later hop names the first task's id as
            // its root, not the previous hop's id.
            rootTaskId ??= task.Id;
            path.Add(role);
            tasks.Add(task);

            var run = await _runtime.RunAsync(task, cancellationToken).ConfigureAwait(false);
            results.Add(run);

            // Taking the request also removes it from the mailbox, so it cannot leak into a later
            // task.
            var next = TakeRequest(task.Id);
            // The chain stops on the first of these, so a request is discarded when the run did
            // not complete, when the target is not a declared edge of the current role, or when it
            // has no registered agent. The hop count is checked last: with a budget of 5, five
            // handoffs run, giving six agents in total.
            if (next is null
                || run.Status != RunStatus.Completed
                || !AllowedTargets(role).Contains(next.TargetRole)   // edge check: declared graph, not policy
                || !_registry.ContainsKey(next.TargetRole)   // graph can name roles that have no agent
                || hops >= hopBudget)
            {
                break;
            }

            hops++;
            role = next.TargetRole;
            handoff = next;
        }

        return new HandoffResult(results, path, tasks);
    }
}
