using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Orchestration;

// Graph / conditional-routing workflows: named nodes, conditional edges,
// multi-predecessor join semantics and an optional checkpoint store that lets
// a run resume without re-executing completed nodes.
//
// Nodes that become eligible together run concurrently. Each result, the
// completed set, the execution order and the checkpoint are updated together
// under one lock, so a result is checkpointed before the next batch is chosen.

/// <summary>A node of a <see cref="GraphWorkflow"/> — either an agent run or a function.</summary>
public abstract class GraphNode
{
    internal abstract Task<object?> ExecuteAsync(
        GraphContext context, ILocalAgentRuntime? runtime, TimeProvider timeProvider, CancellationToken ct);
}

/// <summary>A graph node that runs an agent through the runtime.</summary>
public sealed class AgentNode : GraphNode
{
    // {results[node]} / {results[node][a][b]} placeholders; nested key paths
    // index into dictionaries and JSON objects.
    private static readonly Regex Placeholder = new(
        @"\{results\[([^\]\[{}]+)\]((?:\[[^\]\[{}]+\])*)\}", RegexOptions.Compiled);
    private static readonly Regex PlaceholderKey = new(@"\[([^\]\[{}]+)\]", RegexOptions.Compiled);

    private readonly AgentId _agentId;
    private readonly Func<GraphContext, AgentGoal> _goal;

    /// <summary>The goal text is a template interpolated from upstream results.</summary>
    public AgentNode(AgentId agentId, string goalTemplate)
    {
        ArgumentNullException.ThrowIfNull(goalTemplate);
        _agentId = agentId;
        _goal = ctx => AgentGoal.Simple(Format(goalTemplate, ctx));
    }

    /// <summary>The goal is built from the context by a function.</summary>
    public AgentNode(AgentId agentId, Func<GraphContext, AgentGoal> goalTemplate)
    {
        ArgumentNullException.ThrowIfNull(goalTemplate);
        _agentId = agentId;
        _goal = goalTemplate;
    }

    /// <summary>A plain-string goal builder.</summary>
    public AgentNode(AgentId agentId, Func<GraphContext, string> goalTemplate)
    {
        ArgumentNullException.ThrowIfNull(goalTemplate);
        _agentId = agentId;
        _goal = ctx => AgentGoal.Simple(goalTemplate(ctx));
    }

    internal override async Task<object?> ExecuteAsync(
        GraphContext context, ILocalAgentRuntime? runtime, TimeProvider timeProvider, CancellationToken ct)
    {
        // The runtime is checked only when an AgentNode actually executes, so a graph of
        // FunctionNodes alone can run without one.
        if (runtime is null)
        {
            throw new InvalidOperationException(
                "this graph contains AgentNodes — pass a runtime to RunAsync()/ResumeAsync()");
        }

        // The goal is built when the node executes, not when it is constructed, so the template
        // reads the results available at that moment.
        var task = new AgentTask(TaskId.New(), _agentId, _goal(context), ParentTaskId: null, CreatedAt: timeProvider.GetUtcNow());
        var result = await runtime.RunAsync(task, ct).ConfigureAwait(false);
        // The result is a plain dictionary so that it checkpoints as JSON and can be indexed by
        // templates, as in {results[n][summary]}.
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["status"] = OrchestrationPatterns.CamelCase(result.Status),
            ["summary"] = result.Summary,
        };
    }

    private static string Format(string template, GraphContext ctx) =>
        Placeholder.Replace(template, match =>
        {
            var node = match.Groups[1].Value;
            // Referencing a node that has not completed throws instead of rendering an empty
            // value. A template therefore needs that node to be done before this node runs.
            if (!ctx.Results.TryGetValue(node, out var value))
            {
                throw new KeyNotFoundException($"goal template references unknown node result '{node}'");
            }
            // Keys are applied left to right. In {results[a][x][y]} the result of a is indexed by
            // x, and that value is then indexed by y.
            foreach (Match key in PlaceholderKey.Matches(match.Groups[2].Value))
            {
                value = Index(value, key.Groups[1].Value, node);
            }
            return Render(value);
        });

    private static object? Index(object? value, string key, string node)
    {
        return value switch
        {
            IReadOnlyDictionary<string, object?> ro when ro.TryGetValue(key, out var found) => found,
            IDictionary<string, object?> d when d.TryGetValue(key, out var found) => found,
            JsonElement { ValueKind: JsonValueKind.Object } je when je.TryGetProperty(key, out var prop) => prop,
            _ => throw new KeyNotFoundException($"goal template key '{key}' not found in result of node '{node}'"),
        };
    }

    /// <summary>
    /// Numbers and dates are rendered with the invariant culture, so the goal text does not change
    /// with the machine locale. A JSON string is rendered unquoted, and other JSON values are
    /// rendered as raw text.
    /// </summary>
    private static string Render(object? value) => value switch
    {
        null => string.Empty,
        string s => s,
        JsonElement { ValueKind: JsonValueKind.String } je => je.GetString() ?? string.Empty,
        JsonElement je => je.GetRawText(),
        IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty,
    };
}

/// <summary>A graph node that runs arbitrary code.</summary>
public sealed class FunctionNode : GraphNode
{
    private readonly Func<GraphContext, Task<object?>> _fn;

    /// <summary>The result is any JSON-serializable value, available to downstream nodes and conditions.</summary>
    public FunctionNode(Func<GraphContext, Task<object?>> fn)
    {
        ArgumentNullException.ThrowIfNull(fn);
        _fn = fn;
    }

    /// <summary>
    /// The token and the runtime are not passed to the function, so cancellation inside a
    /// FunctionNode is up to its own code.
    /// </summary>
    internal override Task<object?> ExecuteAsync(
        GraphContext context, ILocalAgentRuntime? runtime, TimeProvider timeProvider, CancellationToken ct) =>
        _fn(context);
}

/// <summary>
/// A validated graph of nodes: start/end are just named nodes (END = no
/// outgoing eligible edge), edges carry conditions over observed node results,
/// and the maxNodes bound limits the total node executions.
/// </summary>
public sealed class GraphWorkflow
{
    private readonly Dictionary<string, GraphNode> _nodes;
    private readonly Dictionary<string, List<(string From, Func<GraphContext, bool>? Condition)>> _incoming;
    private readonly IReadOnlyList<string> _starts;
    private readonly Dictionary<string, JoinMode> _join;
    private readonly int _maxNodes;
    private readonly IDictionary<string, GraphCheckpoint>? _store;

    /// <summary>
    /// Builds and validates the graph.
    /// </summary>
    /// <param name="nodes">Node name to node.</param>
    /// <param name="edges">Transitions; a null condition is unconditional.</param>
    /// <param name="start">The entry node — allowed to have predecessors (cycles).</param>
    /// <param name="join">Per-node join mode; nodes not named keep the default (<see cref="JoinMode.All"/>).</param>
    /// <param name="maxNodes">Upper bound on total node executions (>= 1).</param>
    /// <param name="checkpointStore">Optional durable store.</param>
    public GraphWorkflow(
        IReadOnlyDictionary<string, GraphNode> nodes,
        IReadOnlyList<GraphEdge> edges,
        string start,
        IReadOnlyDictionary<string, JoinMode>? join = null,
        int maxNodes = 100,
        IDictionary<string, GraphCheckpoint>? checkpointStore = null)
        : this(nodes, edges, [start], join, maxNodes, checkpointStore)
    {
    }

    /// <summary>
    /// Builds and validates the graph with multiple entry points — every
    /// <paramref name="start"/> node becomes eligible simultaneously.
    /// </summary>
    /// <param name="nodes">Node name to node.</param>
    /// <param name="edges">Transitions; a null condition is unconditional.</param>
    /// <param name="start">The entry nodes — each is allowed to have predecessors (cycles).</param>
    /// <param name="join">Per-node join mode; nodes not named keep the default (<see cref="JoinMode.All"/>).</param>
    /// <param name="maxNodes">Upper bound on total node executions (>= 1).</param>
    /// <param name="checkpointStore">Optional durable store.</param>
    public GraphWorkflow(
        IReadOnlyDictionary<string, GraphNode> nodes,
        IReadOnlyList<GraphEdge> edges,
        IReadOnlyList<string> start,
        IReadOnlyDictionary<string, JoinMode>? join = null,
        int maxNodes = 100,
        IDictionary<string, GraphCheckpoint>? checkpointStore = null)
    {
        if (nodes.Count == 0)
        {
            throw new ArgumentException("a graph workflow needs at least one node", nameof(nodes));
        }

        // Node names are copied with ordinal comparison, so names differing only in case are
        // distinct nodes.
        _nodes = nodes.ToDictionary(k => k.Key, v => v.Value, StringComparer.Ordinal);

        _incoming = new Dictionary<string, List<(string, Func<GraphContext, bool>?)>>(StringComparer.Ordinal);
        foreach (var edge in edges)
        {
            // Edges must name known nodes at both ends. Duplicate edges are kept and each counts
            // separately toward the join.
            if (!_nodes.ContainsKey(edge.From) || !_nodes.ContainsKey(edge.To))
            {
                throw new ArgumentException($"edge '{edge.From}' -> '{edge.To}' references an unknown node", nameof(edges));
            }
            if (!_incoming.TryGetValue(edge.To, out var preds))
            {
                preds = [];
                _incoming[edge.To] = preds;
            }
            preds.Add((edge.From, edge.Condition));
        }

        if (start.Count == 0)
        {
            throw new ArgumentException("at least one start node is required", nameof(start));
        }
        foreach (var s in start)
        {
            if (!_nodes.ContainsKey(s))
            {
                throw new ArgumentException($"start node '{s}' is not in the node map", nameof(start));
            }
        }
        // Duplicate start names are collapsed so a node cannot be added twice to the same batch.
        _starts = start.Distinct(StringComparer.Ordinal).ToList();

        _join = join?.ToDictionary(k => k.Key, v => v.Value, StringComparer.Ordinal) ?? [];
        foreach (var name in _join.Keys)
        {
            if (!_nodes.ContainsKey(name))
            {
                throw new ArgumentException($"join declares unknown node '{name}'", nameof(join));
            }
        }

        if (maxNodes < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maxNodes), maxNodes, "maxNodes must be at least 1");
        }
        _maxNodes = maxNodes;
        _store = checkpointStore;
    }

    /// <summary>
    /// Runs the graph to quiescence — every node either completes or has no
    /// eligible transition. Start nodes run first; a node with predecessors
    /// becomes eligible once its incoming edges are satisfied according to its
    /// join mode. Eligible nodes execute concurrently, and a completed node is
    /// never run again; the run fails once more than maxNodes executions occur.
    /// </summary>
    public Task<GraphResult> RunAsync(
        string workflowId,
        ILocalAgentRuntime? runtime = null,
        TimeProvider? timeProvider = null,
        CancellationToken cancellationToken = default)
    {
        // A fresh run discards any earlier checkpoint under the same id, so a later resume cannot
        // mix in stale results.
        _store?.Remove(workflowId);
        return ExecuteAsync(
            workflowId,
            runtime,
            timeProvider ?? TimeProvider.System,
            new Dictionary<string, object?>(),
            cancellationToken);
    }

    /// <summary>
    /// Resumes from the checkpoint store: completed nodes are skipped (never
    /// re-executed) and their stored results feed forward, then the remaining
    /// graph runs. Typed results surface on resume as their JSON forms.
    /// </summary>
    public Task<GraphResult> ResumeAsync(
        string workflowId,
        ILocalAgentRuntime? runtime = null,
        TimeProvider? timeProvider = null,
        CancellationToken cancellationToken = default)
    {
        if (_store is null)
        {
            throw new InvalidOperationException("resume requires a checkpoint store");
        }

        var completed = new Dictionary<string, object?>(StringComparer.Ordinal);
        // A missing checkpoint is not an error. The run simply starts from nothing, just like a
        // fresh run, except the store is not cleared first.
        if (_store.TryGetValue(workflowId, out var checkpoint))
        {
            foreach (var (name, element) in checkpoint.Completed)
            {
                // Restored values are plain JSON shapes: dictionaries, lists, long or double,
                // string, bool and null. Conditions and FunctionNodes must accept these in place
                // of the original types.
                completed[name] = ToPlainValue(element);
            }
        }
        return ExecuteAsync(workflowId, runtime, timeProvider ?? TimeProvider.System, completed, cancellationToken);
    }

    private async Task<GraphResult> ExecuteAsync(
        string workflowId,
        ILocalAgentRuntime? runtime,
        TimeProvider timeProvider,
        Dictionary<string, object?> completed,
        CancellationToken ct)
    {
        var ctx = new GraphContext(workflowId, completed);
        // Nodes restored from a checkpoint start out done, so on resume they are never scheduled
        // again and their results are already in the context for templates and conditions.
        var done = new HashSet<string>(completed.Keys, StringComparer.Ordinal);
        var order = new List<string>();
        var executed = 0;
        // Guards the results, the completed set, the order and the checkpoint.
        var gate = new Lock();

        while (true)
        {
            var batch = new List<string>();
            foreach (var node in _nodes.Keys)
            {
                if (done.Contains(node))
                {
                    continue;
                }
                // A start node is scheduled whenever it is not done, whatever its incoming edges
                // say. On a fresh run every start node lands in the first batch.
                if (_starts.Contains(node))
                {
                    batch.Add(node);
                    continue;
                }
                // A node that is not a start and has no incoming edges can never become eligible,
                // so it never runs.
                if (!_incoming.TryGetValue(node, out var preds))
                {
                    continue;
                }
                bool Eligible((string From, Func<GraphContext, bool>? Condition) e)
                {
                    return done.Contains(e.From) && (e.Condition is null || e.Condition(ctx));
                }

                // Conditions are evaluated afresh on every scheduling pass against the results so
                // far. An edge that is false now can become true after a later batch completes.
                var satisfied = preds.Select(Eligible).ToList();
                var mode = _join.GetValueOrDefault(node, JoinMode.All);
                // With All, every incoming edge must come from a done node and have a true
                // condition. With Any, one such edge is enough. For example, with preds A (done)
                // and B (not done), Any schedules the node but All waits.
                if (mode == JoinMode.Any ? satisfied.Any(s => s) : satisfied.All(s => s))
                {
                    batch.Add(node);
                }
            }

            // An empty batch means quiescence. Nodes whose join is never met are left unrun rather
            // than reported as an error.
            if (batch.Count == 0)
            {
                break;
            }

            // The count is checked before the batch starts. With maxNodes=3 and batches of 2 and
            // then 2, the run throws at a count of 4 without executing the second batch. Nodes
            // restored on resume do not count toward the limit.
            executed += batch.Count;
            if (executed > _maxNodes)
            {
                throw new InvalidOperationException(
                    $"graph workflow '{workflowId}' exceeded maxNodes={_maxNodes}");
            }

            // Nodes in a batch run concurrently; each result lands together
            // with its bookkeeping and checkpoint under the lock.
            await Task.WhenAll(batch.Select(async name =>
            {
                // Nodes in a batch see the context as it was when the batch was chosen, plus
                // whatever siblings have already written. A node should not depend on the result
                // of a sibling in the same batch.
                var value = await _nodes[name].ExecuteAsync(ctx, runtime, timeProvider, ct).ConfigureAwait(false);
                // The result, the done mark, the order and the checkpoint are written together, so
                // a checkpoint never lists a node that the context lacks.
                lock (gate)
                {
                    ctx.Results[name] = value;
                    done.Add(name);
                    order.Add(name);
                    // A result that cannot be serialized throws here, after the node has already
                    // run. Task.WhenAll then faults the whole run.
                    Checkpoint(workflowId, name, value);
                }
            })).ConfigureAwait(false);
        }

        return new GraphResult(
            new Dictionary<string, object?>(ctx.Results, StringComparer.Ordinal),
            order);
    }

    private void Checkpoint(string workflowId, string name, object? value)
    {
        if (_store is null)
        {
            return;
        }

        JsonElement element;
        try
        {
            element = JsonSerializer.SerializeToElement(value, PlatformJson.Standard);
        }
        catch (Exception ex) when (ex is NotSupportedException or JsonException)
        {
            throw new InvalidOperationException(
                $"node '{name}' produced a non-JSON-safe result and cannot be checkpointed; " +
                "return JSON-safe data or drop the checkpoint store", ex);
        }

        // Completed results accumulate per workflow id; each update replaces
        // the stored checkpoint.
        var checkpoint = _store.TryGetValue(workflowId, out var existing)
            ? new Dictionary<string, JsonElement>(existing.Completed, StringComparer.Ordinal)
            : new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        checkpoint[name] = element;
        _store[workflowId] = new GraphCheckpoint(checkpoint);
    }

    private static object? ToPlainValue(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Undefined or JsonValueKind.Null => null,
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.String => element.GetString(),
        JsonValueKind.Number => element.TryGetInt64(out var l) ? (object)l : element.GetDouble(),
        JsonValueKind.Array => element.EnumerateArray().Select(ToPlainValue).ToList(),
        JsonValueKind.Object => element.EnumerateObject()
            .ToDictionary(p => p.Name, p => ToPlainValue(p.Value), StringComparer.Ordinal),
        _ => null,
    };
}
