using AgentPlatform.Infrastructure.Persistence;
using Microsoft.Extensions.DependencyInjection;
namespace AgentPlatform.Infrastructure.Hosting;
/// <summary>
/// The readiness probe's truth: whether the configured database is reachable.
/// Without a database context there is nothing to check, so readiness holds
/// unconditionally in that mode.
/// </summary>
public static class ReadinessCheck
{
    public static async Task<bool> IsReadyAsync(IServiceProvider services, CancellationToken ct)
    {
        await using var scope = services.CreateAsyncScope();
        // With no database context, as in in-memory hosts, readiness always reports true.
        if (scope.ServiceProvider.GetService<AgentPlatformDbContext>() is not { } db)
        {
            return true;
        }
        try
        {
            // A provider error is treated like a failed connection, so the probe reports not-ready
            // instead of throwing.
            return await db.Database.CanConnectAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            return false;
        }
    }
}
