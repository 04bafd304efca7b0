using AgentPlatform.Abstractions;

namespace AgentPlatform.Application;

/// <summary>Re-runs a recorded task from its trajectory, with the recorded decisions and results in place of live calls.</summary>
public interface ITrajectoryReplayer
{
    Task<AgentRunResult> ReplayAsync(TaskId recordedTaskId, CancellationToken ct);
}
