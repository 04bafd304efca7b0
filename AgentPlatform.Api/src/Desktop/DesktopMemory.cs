/*
 * Serves the desktop's memory routes: listing what one agent remembers, and letting an approver
 * promote or reject a held memory. ListAsync turns a status word into a set of memory statuses and
 * queries the store for that agent, capped at MaxMemories. PromoteAsync and RejectAsync share
 * DecideAsync, which passes the caller's name to the promotion authority. Any caller with a tenant
 * scope gets 404 on every route, and each record is returned as a MemoryView.
 */
using AgentPlatform.Abstractions;

namespace AgentPlatform.Api.Desktop;

/// View of one remembered thing.
public sealed record MemoryView(Guid Id, string Kind, string Subject, string Content, string Status, double Confidence,
    string Trust, string Source, Guid? OwnerAgent, DateTimeOffset CreatedAt, DateTimeOffset? ExpiresAt);

/// Memory desk: what's been remembered, and deciding on what's held for a human.
public static class DesktopMemory
{
    /// <summary>
    /// Upper bound on records returned by one list call; further matches are not returned.
    /// </summary>
    private const int MaxMemories = 100;

    private static readonly IReadOnlySet<MemoryStatus> Known = new HashSet<MemoryStatus> { MemoryStatus.Verified, MemoryStatus.Promoted };
    private static readonly IReadOnlySet<MemoryStatus> OnHold = new HashSet<MemoryStatus> { MemoryStatus.Unverified, MemoryStatus.Disputed };

    public static RouteGroupBuilder MapDesktopMemory(this RouteGroupBuilder api)
    {
        api.MapGet("/agents/{agentId:guid}/memories", ListAsync);
        // Promote and reject need the approver policy; listing has no extra policy here.
        api.MapPost("/memories/{memoryId:guid}/promote", PromoteAsync).RequireAuthorization(ApiRoles.ApproverPolicy);
        api.MapPost("/memories/{memoryId:guid}/reject", RejectAsync).RequireAuthorization(ApiRoles.ApproverPolicy);
        return api;
    }

    private static async Task<IResult> ListAsync(Guid agentId, string? status, HttpContext http, IMemoryStore store, CancellationToken ct)
    {
        // A tenant-scoped caller is answered as if the agent did not exist.
        if (TenantScope.Of(http.User) is not null) return Results.NotFound();

        // Matching is case-sensitive: a missing or empty status, or "known", gives Verified and
        // Promoted; "onHold" gives Unverified and Disputed; "Known" falls to null and a 400.
        IReadOnlySet<MemoryStatus>? set = status switch
        {
            null or "" or "known" => Known,
            "onHold" => OnHold,
            _ => null,
        };
        if (set is null) return Results.BadRequest(new { error = "status must be known or onHold" });

        // Only things this agent remembers:
        var records = await store.QueryAsync(new MemoryQuery(null, null, AgentId.From(agentId), set, MaxMemories), ct)
            .ConfigureAwait(false);
        return Results.Ok(records.Select(ToView));
    }

    private static Task<IResult> PromoteAsync(Guid memoryId, HttpContext http, IMemoryPromotionAuthority authority, CancellationToken ct)
        => DecideAsync(memoryId, http, (id, by) => authority.PromoteAsync(id, by, ct));
    private static Task<IResult> RejectAsync(Guid memoryId, HttpContext http, IMemoryPromotionAuthority authority, CancellationToken ct)
        => DecideAsync(memoryId, http, (id, by) => authority.RejectAsync(id, by, ct));

    private static async Task<IResult> DecideAsync(Guid memoryId, HttpContext http,
        Func<MemoryId, string, Task<Result<MemoryRecord>>> decide)
    {
        if (TenantScope.Of(http.User) is not null) return Results.NotFound();

        // The decision is recorded under "unknown" when the identity has no name.
        var by = http.User.Identity?.Name ?? "unknown";
        var result = await decide(MemoryId.From(memoryId), by).ConfigureAwait(false);
        // Only the "memory.not_found" error code maps to 404; any other failure becomes 409
        // carrying the error message.
        if (!result.IsSuccess)
            return result.Error.Code == "memory.not_found" ? Results.NotFound() : Results.Conflict(new { error = result.Error.Message });

        return Results.Ok(ToView(result.Value));
    }

    private static MemoryView ToView(MemoryRecord r) => new(
        r.Id.Value, DesktopInspection.Camel(r.Kind), r.Subject, r.Content, DesktopInspection.Camel(r.Status), r.Confidence, DesktopInspection.Camel(r.Trust),
        r.Source, r.OwnerAgent?.Value, r.CreatedAt, r.ExpiresAt);
}
