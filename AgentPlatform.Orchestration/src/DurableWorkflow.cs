using System.Collections.Concurrent;
using System.Text.Json;

namespace AgentPlatform.Orchestration;

/// <summary>Shared context for a graph run; holds per-node outputs for downstream nodes.</summary>
public sealed class GraphContext
{
    public GraphContext(string workflowId, IDictionary<string, object?>? seed = null)
    {
        WorkflowId = workflowId;
        // Seed entries are copied into an ordinal dictionary, so result keys are compared
        // case-sensitively whatever comparer the seed used. The concurrent dictionary lets nodes
        // write their outputs at the same time.
        Results = seed is null
            ? new ConcurrentDictionary<string, object?>(StringComparer.Ordinal)
            : new ConcurrentDictionary<string, object?>(seed, StringComparer.Ordinal);
    }

    public string WorkflowId { get; }
    public ConcurrentDictionary<string, object?> Results { get; }
}

/// <summary>An edge in the graph; the target runs when the condition (if any) returns true.</summary>
public sealed record GraphEdge(string From, string To, Func<GraphContext, bool>? Condition = null);

/// <summary>
/// A graph checkpoint: the node outputs that already completed, so a resumed run can skip
/// finished nodes.
/// </summary>
public sealed record GraphCheckpoint(IReadOnlyDictionary<string, JsonElement> Completed);

public sealed record GraphResult(IReadOnlyDictionary<string, object?> Results, IReadOnlyList<string> Order);
