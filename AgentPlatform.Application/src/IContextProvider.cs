using AgentPlatform.Abstractions;

namespace AgentPlatform.Application;

/// <summary>
/// Phase-aware context retrieval: supplies the context items the agent works with for a task,
/// its current state, its charter and the current phase.
/// </summary>
public interface IContextProvider
{
    /// <summary>
    /// Returns the context items for the given task, state, charter and phase; phase lets retrieval
    /// differ per step.
    /// </summary>
    Task<IReadOnlyList<ContextItem>> ProvideAsync(
        AgentTask task,
        AgentState state,
        AgentCharter charter,
        TaskPhase phase,
        CancellationToken cancellationToken);
}
