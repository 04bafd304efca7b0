/*
 * Stores approval requests as rows that hold the whole request as JSON, plus copied columns
 * (Status, ProposalId, RequestedAt, ExpiresAt) for filtering and ordering. A request starts
 * Pending with a 24-hour window. Expiry is never written back. Instead, ApplyExpiry compares
 * ExpiresAt with the injected clock on every read, so callers see Expired while the stored Status
 * column still reads Pending. DecideAsync builds on that read path: it rejects non-pending
 * requests, then updates the column and JSON together only while the column is still "Pending".
 */
using AgentPlatform.Abstractions;
using Microsoft.EntityFrameworkCore;

namespace AgentPlatform.Infrastructure.Persistence;

public sealed class EfApprovalService : IApprovalService
{
    private readonly AgentPlatformDbContext _db;
    private readonly TimeProvider _clock;
    public EfApprovalService(AgentPlatformDbContext db, TimeProvider timeProvider) { _db = db; _clock = timeProvider; }

    public async Task<ApprovalRequest> RequestAsync(TaskId taskId, AgentId agentId, ProposalId proposalId, string summary, RiskAssessment risk, string snapshotDigest, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        // The window is fixed at creation, so a request made at 09:00 UTC expires at 09:00 UTC the
        // next day. The decision fields start null.
        var request = new ApprovalRequest(ApprovalId.New(), taskId, agentId, proposalId, summary, risk, now, now.AddHours(24), ApprovalStatus.Pending, null, null, snapshotDigest);
        _db.Approvals.Add(ToRow(request));
        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
        return request;
    }

    public async Task<ApprovalRequest?> GetAsync(ApprovalId id, CancellationToken ct)
    {
        var row = await _db.Approvals.AsNoTracking().FirstOrDefaultAsync(a => a.Id == id.Value, ct).ConfigureAwait(false);
        return row is null ? null : ApplyExpiry(Json.Deserialize<ApprovalRequest>(row.RequestJson));
    }

    public async Task<ApprovalRequest?> FindByProposalAsync(ProposalId proposalId, CancellationToken ct)
    {
        // All rows for the proposal are loaded, then sorted in memory. The newest RequestedAt
        // wins, and the larger Id breaks ties.
        var row = (await _db.Approvals.AsNoTracking().Where(a => a.ProposalId == proposalId.Value).ToListAsync(ct).ConfigureAwait(false)).OrderByDescending(a => a.RequestedAt).ThenByDescending(a => a.Id).FirstOrDefault();
        return row is null ? null : ApplyExpiry(Json.Deserialize<ApprovalRequest>(row.RequestJson));
    }

    public async Task<Result<ApprovalRequest>> DecideAsync(ApprovalId id, bool approved, string decidedBy, string? note, CancellationToken ct)
    {
        var row = await _db.Approvals.AsNoTracking().FirstOrDefaultAsync(a => a.Id == id.Value, ct).ConfigureAwait(false);
        if (row is null) return Result<ApprovalRequest>.Failure("approval.not_found", $"approval {id} does not exist");
        // Because expiry is applied here, a request past its window fails as not pending with
        // status Expired, even though its row column still says Pending.
        var request = ApplyExpiry(Json.Deserialize<ApprovalRequest>(row.RequestJson));
        if (request.Status != ApprovalStatus.Pending)
            return Result<ApprovalRequest>.Failure("approval.not_pending", $"approval {id} is {request.Status}");

        // The decision is applied to the already-expiry-checked copy, and that copy is serialized
        // whole into the JSON column.
        var decided = request with { Status = approved ? ApprovalStatus.Approved : ApprovalStatus.Rejected, DecidedBy = decidedBy, DecisionNote = note };
        var status = decided.Status.ToString();
        var json = Json.Serialize(decided);
        // The WHERE repeats the Pending predicate: if a decision or an
        // expiry won the race, zero rows match and we report the conflict
        // instead of overwriting a terminal status.
        var rows = await _db.Approvals
            .Where(a => a.Id == id.Value && a.Status == "Pending")
            .ExecuteUpdateAsync(s => s.SetProperty(a => a.Status, status).SetProperty(a => a.RequestJson, json), ct).ConfigureAwait(false);
        // One updated row means this call wrote the decision. Zero means the row stopped being
        // "Pending" after the read above.
        return rows == 1
            ? Result<ApprovalRequest>.Success(decided)
            : Result<ApprovalRequest>.Failure("approval.not_pending", $"approval {id} was decided concurrently");
    }

    public async Task<IReadOnlyList<ApprovalRequest>> GetPendingAsync(CancellationToken ct)
    {
        var rows = await _db.Approvals.AsNoTracking().Where(a => a.Status == "Pending").ToListAsync(ct).ConfigureAwait(false);
        // The column filter alone cannot exclude lapsed requests, so after expiry is applied the
        // list is filtered again and keeps only those still Pending.
        return rows.Select(r => ApplyExpiry(Json.Deserialize<ApprovalRequest>(r.RequestJson))).Where(a => a.Status == ApprovalStatus.Pending).ToList();
    }

    private ApprovalRequest ApplyExpiry(ApprovalRequest request)
    {
        // The boundary counts as expired: ExpiresAt equal to now already yields Expired.
        if (request.Status == ApprovalStatus.Pending && request.ExpiresAt <= _clock.GetUtcNow()) return request with { Status = ApprovalStatus.Expired };
        return request;
    }

    /// <summary>
    /// Status is written as the enum name, which is the "Pending" string that DecideAsync and
    /// GetPendingAsync match on.
    /// </summary>
    private static ApprovalRow ToRow(ApprovalRequest request) => new()
    {
        Id = request.Id.Value, TaskId = request.TaskId.Value, AgentId = request.AgentId.Value, ProposalId = request.ProposalId.Value,
        Status = request.Status.ToString(), RequestJson = Json.Serialize(request), RequestedAt = request.RequestedAt, ExpiresAt = request.ExpiresAt,
    };
}
