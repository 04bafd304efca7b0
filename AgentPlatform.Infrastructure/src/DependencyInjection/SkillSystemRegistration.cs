using System;
using System.Threading;
using System.Threading.Tasks;
using AgentPlatform.Abstractions;
using AgentPlatform.Application.Skills;
using AgentPlatform.Infrastructure.Persistence;
using AgentPlatform.Infrastructure.Skills;
using AgentPlatform.Tools;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace AgentPlatform.Infrastructure.DependencyInjection;

/// <summary>Registration for the learned-skill system.</summary>
public static class SkillSystemRegistration
{
    /// <summary>
    /// Wires the skill store, interpreters, router, critic, inducer, and the
    /// produced <c>use_skill</c> tool. The store varies with the persistence mode;
    /// everything else is identical across modes. Call
    /// after <c>AddSandboxedToolset</c> and after the tool registry exists.
    /// </summary>
    public static IServiceCollection AddSkillSystem(this IServiceCollection services, PersistenceMode persistence)
    {
        services.AddOptions<SkillRouterOptions>();
        services.AddOptions<SkillCriticOptions>();
        services.AddOptions<ProceduralMemoryOptions>();

        // The in-memory store is a singleton so skills persist for the life of the process, while
        // the EF store is scoped to match its database context.
        if (persistence == PersistenceMode.InMemory)
        {
            services.TryAddSingleton<ISkillStore, InMemorySkillStore>();
        }
        else
        {
            services.TryAddScoped<ISkillStore, EfSkillStore>();
        }

        // Developer skills: programmatic definitions compiled in, seeded into the
        // store at startup. The provider is global state, like a registry.
        services.TryAddSingleton<IDeveloperSkillProvider, DeveloperSkillProvider>();
        // The concrete type is also registered so it can be resolved directly, but that resolution
        // creates a second instance, separate from the interface registration.
        services.TryAddSingleton<DeveloperSkillProvider>();

        // Interpreters: executed programs above the sandbox, below the agent loop.
        services.AddSingleton<ISkillInterpreter, BuiltinSkillInterpreter>();
        // Both interpreters are added rather than TryAdded, so the runtime receives every
        // ISkillInterpreter registered.
        services.AddSingleton<ISkillInterpreter, ProcessSkillInterpreter>();
        services.TryAddSingleton<ISkillRuntime, SkillRuntime>();

        services.TryAddScoped<ISkillRouter, SkillRouter>();
        services.TryAddScoped<ISkillCritic, SkillCritic>();
        services.TryAddSingleton<ISkillInducer, SkillInducer>();
        services.TryAddScoped<ProceduralMemoryService>();

        // The tool is a singleton, yet the router and store are scoped, so it takes a scope
        // factory and creates its own scopes.
        services.AddSingleton<IExecutableTool>(sp => new TypedToolAdapter<UseSkillRequest, UseSkillResult>(
            new UseSkillTool(sp.GetRequiredService<IServiceScopeFactory>()),
            Abstractions.TrustLevel.AgentObservation,
            sp.GetRequiredService<TimeProvider>()));
        return services;
    }

    /// <summary>
    /// Registers a developer skill — authored in C#, like any other tool — as a
    /// singleton <c>DeveloperSkill</c>.
    /// Register it before the host builds; it is seeded into the store at startup.
    /// </summary>
    public static IServiceCollection AddDeveloperSkill(this IServiceCollection services, DeveloperSkill skill)
    {
        // Plain AddSingleton is used, so registering the same skill twice adds two entries.
        services.AddSingleton(skill);
        return services;
    }

    /// <summary>
    /// Seeds the developer skills compiled into the host into the skill store, at
    /// startup. Call once after <c>Build()</c>, following <c>SeedToolsAsync</c>.
    /// A no-op when no skills are registered.
    /// </summary>
    public static async Task SeedSkillsAsync(this IServiceProvider services, CancellationToken ct = default)
    {
        // A scope is required because the EF skill store is registered as scoped.
        await using var scope = services.CreateAsyncScope();
        var provider = scope.ServiceProvider.GetService<IDeveloperSkillProvider>();
        if (provider is null)
        {
            return;
        }

        var store = scope.ServiceProvider.GetRequiredService<ISkillStore>();
        foreach (var skill in provider.GetSkills())
        {
            // A skill is inserted only when its name and version pair is absent, so reseeding
            // never overwrites a stored copy and a new version is added alongside the old one.
            if (await store.GetByNameAsync(skill.Name, skill.Version, ct).ConfigureAwait(false) is null)
            {
                await store.UpsertAsync(skill, ct).ConfigureAwait(false);
            }
        }
    }
}
