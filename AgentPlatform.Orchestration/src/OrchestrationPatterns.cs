using System.Text.Json;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Orchestration;

/// <summary>Stateless multi-agent coordination primitives over the agent runtime.</summary>
public static class OrchestrationPatterns
{
    /// <summary>
    /// Runs agents in order, passing each completed agent's outcome forward as context in
    /// the next goal. Stops at the first non-success unless told otherwise.
    /// </summary>
    public static async Task<IReadOnlyList<AgentRunResult>> RunSequentialAsync(
        ILocalAgentRuntime runtime,
        IReadOnlyList<(AgentId Agent, AgentGoal Goal)> specs,
        bool stopOnFailure = true,
        TimeProvider? timeProvider = null,
        CancellationToken cancellationToken = default)
    {
        // Reading the clock through the provider lets callers pass a fixed clock so CreatedAt
        // values are predictable.
        var time = timeProvider ?? TimeProvider.System;
        var results = new List<AgentRunResult>();
        AgentRunResult? previous = null;

        foreach (var (agent, goal) in specs)
        {
            var effective = goal;
            // Only agents after the first get context. The goal's own constraints are kept and one
            // context line is appended, e.g. "Context from previous agent (completed): ...".
            if (previous is not null)
            {
                effective = goal with
                {
                    Constraints =
                    [
                        .. goal.Constraints,
                        $"Context from previous agent ({CamelCase(previous.Status)}): {previous.Summary}",
                    ],
                };
            }

            var task = new AgentTask(TaskId.New(), agent, effective, ParentTaskId: null, CreatedAt: time.GetUtcNow());
            var result = await runtime.RunAsync(task, cancellationToken).ConfigureAwait(false);
            results.Add(result);
            previous = result;

            // The failing result is added before stopping, so the last entry shows which agent
            // stopped the run. With stopOnFailure false, every spec runs.
            if (stopOnFailure && result.Status != RunStatus.Completed)
            {
                break;
            }
        }

        return results;
    }

    /// <summary>
    /// Runs every agent concurrently.
    /// </summary>
    public static async Task<IReadOnlyList<AgentRunResult>> RunConcurrentAsync(
        ILocalAgentRuntime runtime,
        IReadOnlyList<(AgentId Agent, AgentGoal Goal)> specs,
        TimeProvider? timeProvider = null,
        CancellationToken cancellationToken = default)
    {
        var time = timeProvider ?? TimeProvider.System;
        // ToList builds every AgentTask before any run starts. The second Select is lazy, so runs
        // start when Task.WhenAll enumerates it. Results keep spec order, and empty specs give an
        // empty list.
        var tasks = specs
            .Select(spec => new AgentTask(TaskId.New(), spec.Agent, spec.Goal, ParentTaskId: null, CreatedAt: time.GetUtcNow()))
            .ToList()
            .Select(task => runtime.RunAsync(task, cancellationToken));

        return await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses the JSON camel-case policy, so RunStatus.Completed becomes "completed".
    /// </summary>
    internal static string CamelCase<T>(T value) where T : struct, Enum
    {
        return JsonNamingPolicy.CamelCase.ConvertName(value.ToString());
    }
}
