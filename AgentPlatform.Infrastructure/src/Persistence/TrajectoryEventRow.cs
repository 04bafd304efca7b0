/*
 * Row for one trajectory event. EfTrajectoryRecorder fills every column except Sequence, which its
 * reads use for ordering.
 */
namespace AgentPlatform.Infrastructure.Persistence;

/// <summary>One reasoning-trajectory entry.</summary>
public sealed class TrajectoryEventRow
{
    public long Sequence { get; set; }
    public Guid TaskId { get; set; }
    public Guid AgentId { get; set; }
    public int Step { get; set; }
    public string Kind { get; set; } = "";
    public DateTimeOffset At { get; set; }
    public string PayloadJson { get; set; } = "";
}
