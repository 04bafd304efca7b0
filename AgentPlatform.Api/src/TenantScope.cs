using System.Security.Claims;
using AgentPlatform.Abstractions;
using AgentPlatform.Orchestration;

namespace AgentPlatform.Api;

/// <summary>
/// Tenant scope. A task's owner is the TenantId it was enqueued with;
/// requests with the agentplatform:tenant claim see only their own
/// tenant's tasks. A request without the claim (anonymous runs:read=allow mode) is not filtered.
/// </summary>
public static class TenantScope
{
    /// <summary>The request's tenant claim; null when there is none (unrestricted).</summary>
    public static string? Of(ClaimsPrincipal user)
        => user.FindFirst(ApiKeyAuthenticationOptions.TenantClaim)?.Value;

    /// <summary>Whether a request of tenant <paramref name="callerTenant"/> (null: unrestricted) sees a task of owner <paramref name="ownerTenant"/> (null: unset).</summary>
    public static bool CanSee(string? callerTenant, string? ownerTenant)
        => callerTenant is null || string.Equals(callerTenant, ownerTenant, StringComparison.Ordinal);

    public static async Task<bool> CanSeeTaskAsync(
        ClaimsPrincipal user, TaskId taskId, ITaskLifecycleStore lifecycle, CancellationToken ct)
    {
        // Without a tenant claim there is no lookup: every task is visible, even one that does not
        // exist.
        var caller = Of(user);
        if (caller is null) return true;
        var task = await lifecycle.GetAsync(taskId, ct).ConfigureAwait(false);
        // A missing task is hidden from a tenant-bound caller, so an unknown id and a foreign id
        // give the same answer.
        return task is not null && CanSee(caller, task.TenantId);
    }

    /// <summary>List filter: keeps the items whose task the caller sees (one task lookup per distinct id).</summary>
    public static async Task<List<T>> VisibleAsync<T>(
        ClaimsPrincipal user, IEnumerable<T> items, Func<T, TaskId> taskOf,
        ITaskLifecycleStore lifecycle, CancellationToken ct)
    {
        // Unrestricted callers get every item, in the original order, without any store calls.
        if (Of(user) is null) return items.ToList();
        var cache = new Dictionary<TaskId, bool>();
        var visible = new List<T>();
        foreach (var item in items)
        {
            var id = taskOf(item);
            // Each distinct task id is looked up once. For example, 10 items across 3 tasks cost 3
            // store reads.
            if (!cache.TryGetValue(id, out var ok))
                cache[id] = ok = await CanSeeTaskAsync(user, id, lifecycle, ct).ConfigureAwait(false);
            if (ok) visible.Add(item);
        }
        return visible;
    }
}
