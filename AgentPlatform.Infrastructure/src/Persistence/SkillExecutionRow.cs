using System;

namespace AgentPlatform.Infrastructure.Persistence;

/// <summary>
/// One row of the skill-execution log. It is explicitly sequenced, never ordered by recorded time.
/// </summary>
public sealed class SkillExecutionRow
{
    /// <summary>The explicit sequence; independent of <see cref="At"/>.</summary>
    public long Sequence { get; set; }
    /// <summary>
    /// The skill this run belongs to; several rows may share one SkillId and one TaskId.
    /// </summary>
    public Guid SkillId { get; set; }
    public Guid TaskId { get; set; }
    public bool Succeeded { get; set; }
    public string Summary { get; set; } = "";
    public double DurationMs { get; set; }
    /// <summary>
    /// Only informational: two runs may record the same or out-of-order times, so order by
    /// Sequence.
    /// </summary>
    public DateTimeOffset At { get; set; }
}
