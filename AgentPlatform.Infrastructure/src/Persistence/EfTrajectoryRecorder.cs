/*
 * Stores reasoning trajectory events as rows through the shared EF context and reads back all
 * events for one task in Sequence order, turning Kind text and raw Guids back into the domain
 * types.
 */
using AgentPlatform.Abstractions;
using Microsoft.EntityFrameworkCore;

namespace AgentPlatform.Infrastructure.Persistence;

/// <summary>Persists the reasoning record via the shared DbContext.</summary>
public sealed class EfTrajectoryRecorder : ITrajectoryRecorder
{
    private readonly AgentPlatformDbContext _db;

    public EfTrajectoryRecorder(AgentPlatformDbContext db) => _db = db;

    public async Task RecordAsync(TrajectoryEvent trajectoryEvent, CancellationToken ct)
    {
        _db.TrajectoryEvents.Add(new TrajectoryEventRow
        {
            TaskId = trajectoryEvent.TaskId.Value,
            AgentId = trajectoryEvent.AgentId.Value,
            Step = trajectoryEvent.Step,
            Kind = trajectoryEvent.Kind.ToString(),
            At = trajectoryEvent.At,
            PayloadJson = trajectoryEvent.PayloadJson,
        });
        // SaveChangesAsync commits every change pending on the shared context, not only this row.
        // Sequence is left unset here.
        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<TrajectoryEvent>> GetAsync(TaskId taskId, CancellationToken ct)
    {
        var rows = await _db.TrajectoryEvents.AsNoTracking()
            .Where(t => t.TaskId == taskId.Value)
            .OrderBy(t => t.Sequence)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // Enum.Parse reverses the ToString used on write. A row whose Kind is not a valid member
        // name makes the whole read throw.
        return rows.Select(r => new TrajectoryEvent(
                TaskId: TaskId.From(r.TaskId),
                AgentId: AgentId.From(r.AgentId),
                Step: r.Step,
                Kind: Enum.Parse<TrajectoryEventKind>(r.Kind),
                At: r.At,
                PayloadJson: r.PayloadJson,
                Sequence: r.Sequence))
            .ToList();
    }
}
