using AgentPlatform.Abstractions;
using AgentPlatform.Infrastructure.Coordination;
using AgentPlatform.Infrastructure.DependencyInjection;
using AgentPlatform.Infrastructure.Persistence;
using AgentPlatform.Tools;
using Microsoft.Extensions.DependencyInjection;
namespace AgentPlatform.Infrastructure.Hosting;
public static class PlatformHostingExtensions
{
    /// <summary>
    /// Contributes this distribution's application tools. Tools are singletons
    /// that depend on TimeProvider, so the host must register it.
    /// </summary>
    public static IServiceCollection AddPlatformExampleTools(this IServiceCollection services)
    {
        // Resolving TimeProvider with GetRequiredService means a host that omits it fails when the
        // tool is first resolved.
        services.AddSingleton<IExecutableTool>(sp =>
            new TypedToolAdapter<NoteRequest, NoteResult>(new NoteTool(), TrustLevel.AgentObservation,
                sp.GetRequiredService<TimeProvider>()));
        return services;
    }
    /// <summary>
    /// Makes a freshly-migrated database usable before the first cycle:
    /// ensures the schema and the task-queue table exist and seeds the demo
    /// agent and skills if absent.
    /// </summary>
    public static async Task InitializePlatformAsync(this IServiceProvider services)
    {
        // A scope is needed because the database context is scoped and cannot be resolved from the
        // root provider.
        await using var scope = services.CreateAsyncScope();
        // In-memory hosts have neither the context nor the table, hence the
        // type guards.
        if (scope.ServiceProvider.GetService<AgentPlatformDbContext>() is { } db)
        {
            // Creates the schema only when the database has none, so it must run before the
            // upgrade and seeding that rely on tables existing.
            await db.Database.EnsureCreatedAsync().ConfigureAwait(false);
            // EnsureCreated is create-if-absent: a database provisioned by an
            // older build gets no new tables, so the schema upgrade must run on
            // pre-existing databases too, not only on fresh ones.
            await SchemaUpgrader.UpgradeAsync(db, CancellationToken.None).ConfigureAwait(false);
        }
        // Only the Postgres queue owns a table; other queue implementations need no setup.
        if (scope.ServiceProvider.GetRequiredService<ITaskQueue>() is PostgresTaskQueue queue)
        {
            await queue.EnsureCreatedAsync(CancellationToken.None).ConfigureAwait(false);
        }
        // Seeding runs last, after the schema exists, so the charter store can write.
        await DemoSeeder.SeedAsync(scope.ServiceProvider.GetRequiredService<ICharterStore>()).ConfigureAwait(false);
        // Receives the root provider rather than this scope.
        await SkillSystemRegistration.SeedSkillsAsync(services).ConfigureAwait(false);
    }
}
