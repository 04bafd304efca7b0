/*
 * Registers the agent platform's services in a dependency injection container through one
 * extension method. AddAgentPlatform fills an options object from the optional callback, then
 * calls each group registrar in turn and hands the persistence settings to storage and the skill
 * system. Most core services use TryAdd, so any implementation the host registered earlier is
 * kept. Storage instead uses Add and, depending on the persistence mode, registers either
 * in-memory singletons or EF Core scoped stores with an in-memory or Postgres coordination
 * backend.
 */
using AgentPlatform.Abstractions;
using AgentPlatform.Application;
using AgentPlatform.Application.Evaluation;
using AgentPlatform.Domain;
using AgentPlatform.Infrastructure.Persistence;
using AgentPlatform.Infrastructure.InMemory;
using AgentPlatform.ModelRuntime;
using AgentPlatform.ModelRuntime.Adapters;
using AgentPlatform.Memory;
using AgentPlatform.Observability;
using AgentPlatform.Orchestration;
using AgentPlatform.Policy;
using AgentPlatform.Tools;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
namespace AgentPlatform.Infrastructure.DependencyInjection;

public static class AgentPlatformBuilder
{
    public static IServiceCollection AddAgentPlatform(this IServiceCollection services, Action<AgentPlatformOptions>? configure = null)
    {
        var options = new AgentPlatformOptions();
        // With no callback the options keep their constructor defaults, and those defaults decide
        // the storage branch below.
        configure?.Invoke(options);

        // TryAdd lets a host or test register its own TimeProvider before this call, and that one
        // is kept.
        services.TryAddSingleton(TimeProvider.System);
        services.TryAddSingleton<PlatformEvents>();
        AddOptions(services);
        AddDomainServices(services);
        AddModelRuntime(services);
        AddControlPlane(services);
        AddMemoryAndWorkspace(services);
        AddRuntimeAndOrchestration(services);
        AddStorage(services, options);
        // The skill system gets the same persistence mode as core storage, so both are built
        // against one backend choice.
        SkillSystemRegistration.AddSkillSystem(services, options.Persistence);
        return services;
    }

    private static void AddOptions(IServiceCollection services)
    {
        // AddOptions makes IOptions<T> resolvable with a default-constructed value even when the
        // host binds no configuration, and calling it again for the same type is harmless.
        services.AddOptions<RiskEngineOptions>();
        services.AddOptions<SalienceOptions>();
        services.AddOptions<PolicyEngineOptions>();
        services.AddOptions<ToolFirewallOptions>();
        services.AddOptions<ToolToggleOptions>();
        services.AddOptions<GoalVerificationOptions>();
        services.AddOptions<ContextRouterOptions>();
        services.AddOptions<AgentRuntimeOptions>();
        services.AddOptions<ActionGatewayOptions>();
        services.AddOptions<StructuredModelOptions>();
        services.AddOptions<ModelRoutingOptions>();
        services.AddOptions<MemoryPipelineOptions>();
        services.AddOptions<OrchestrationOptions>();
    }

    private static void AddDomainServices(IServiceCollection services)
    {
        services.TryAddSingleton<IRiskEngine, DeterministicRiskEngine>();
        services.TryAddSingleton<ISalienceScorer, DefaultSalienceScorer>();
    }

    private static void AddModelRuntime(IServiceCollection services)
    {
        services.TryAddSingleton<IModelProviderRegistry, ModelProviderRegistry>();
        services.TryAddSingleton<IModelRouter, CapabilityModelRouter>();
        services.TryAddSingleton<IAdapterRegistry, InMemoryAdapterRegistry>();
    }

    private static void AddControlPlane(IServiceCollection services)
    {
        services.AddOptions<AgentCompetenceOptions>();
        services.TryAddSingleton<IAgentCompetenceProvider, InMemoryAgentCompetenceProvider>();
        services.TryAddSingleton<IPolicyEngine, InMemoryPolicyEngine>();
        services.TryAddSingleton<ICapabilityTokenService, CapabilityTokenService>();
        services.TryAddSingleton<IPromptInjectionClassifier, HeuristicInjectionClassifier>();
        services.TryAddSingleton<IToolFirewall, DefaultToolFirewall>();
        // The factory reads ToolToggleOptions.Value once, when the singleton is first built, so
        // later configuration changes do not reach this instance.
        services.TryAddSingleton(sp => new ToolToggleService(sp.GetRequiredService<IOptions<ToolToggleOptions>>().Value));
        services.TryAddSingleton<ISandboxExecutor, DenyAllSandboxExecutor>();
        services.TryAddScoped<IAgentActionGateway, AgentActionGateway>();
        // Unlike its neighbours this uses AddSingleton, so it appends a descriptor even if one
        // exists; a single-service resolve returns the last registration.
        services.AddSingleton<IActionVerifier, StructuralPostconditionVerifier>();
        // TryAddEnumerable skips only an identical service and implementation pair, so both
        // evaluators are kept side by side and a repeated call adds neither twice.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IGoalCriterionEvaluator, ActionSucceededEvaluator>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IGoalCriterionEvaluator, ObservationContainsEvaluator>());
        services.TryAddSingleton<IGoalSatisfactionVerifier, CriteriaGoalSatisfactionVerifier>();
        // TryAdd, so a critic the host registered first (ModelPlanCritic, CompositePlanCritic) is kept.
        services.TryAddSingleton<IPlanCritic, StructuralPlanCritic>();
        // The registry receives every IExecutableTool registered at the time it is first resolved,
        // and as a singleton it keeps that set for the container's lifetime.
        services.TryAddSingleton<IToolRegistry>(sp => new ToolRegistry(sp.GetServices<IExecutableTool>()));
    }

    private static void AddMemoryAndWorkspace(IServiceCollection services)
    {
        services.TryAddScoped<IMemoryIngestionPipeline, MemoryIngestionPipeline>();
        services.TryAddScoped<IMemoryPromotionAuthority, MemoryPromotionAuthority>();
        services.TryAddScoped<IContextRouter, DefaultContextRouter>();
        // EF Core's DbContext is a Scoped service (shared across singletons forces every consumer scoped), so an
        // embedding generator must be a *singleton* with no DbContext dependency — otherwise it drags the scope in.
        services.TryAddSingleton<IEmbeddingGenerator>(_ => new HashingEmbeddingGenerator(256));
        services.TryAddSingleton<ISemanticMemoryIndex, InMemorySemanticMemoryIndex>();
    }

    private static void AddRuntimeAndOrchestration(IServiceCollection services)
    {
        services.TryAddScoped<ILocalAgentRuntime, LocalAgentRuntime>();
        services.TryAddScoped<DurableTaskOrchestrator>();
        services.TryAddScoped<ITrajectoryReplayer, Trajectory.TrajectoryReplayer>();
        services.TryAddSingleton<EvaluationHarness>();
        // A registered central model reviews escalations, through a routing client whose bias sends
        // every request to it; without one, every escalation defers to a human.
        services.TryAddScoped<IEscalationService>(sp => sp.GetRequiredService<IModelProviderRegistry>().Descriptors.Any(d => d.Placement == ModelPlacement.Central)
            ? ActivatorUtilities.CreateInstance<CentralModelEscalationService>(sp, ActivatorUtilities.CreateInstance<RoutingStructuredModelClient>(sp, (BiasResolver)(_ => 100)))
            : new NullEscalationService());
    }

    private static void AddStorage(IServiceCollection services, AgentPlatformOptions options)
    {
        // In-memory mode makes every store a singleton, so data is shared across all scopes and
        // lasts only as long as the process.
        if (options.Persistence == PersistenceMode.InMemory)
        {
            AddInMemoryStorage(services);
        }
        else
        {
            // The configuration lambda runs when a context is created, so a Postgres setup with no
            // connection string fails at the first DbContext resolution rather than here.
            services.AddDbContext<AgentPlatformDbContext>(db =>
            {
                switch (options.Persistence)
                {
                    case PersistenceMode.Sqlite:
                        // When no connection string is given, the Sqlite fallback names a relative
                        // file path, so the file location depends on the process working
                        // directory.
                        db.UseSqlite(options.ConnectionString ?? "Data Source=agentplatform.db");
                        break;
                    case PersistenceMode.Postgres:
                        db.UseNpgsql(options.ConnectionString ?? throw new InvalidOperationException("Postgres persistence requires a connection string."));
                        break;
                }
            });

            // These stores are scoped to match the scoped DbContext they depend on; a singleton
            // here would capture one context across requests.
            services.AddScoped<ICharterStore, EfCharterStore>();
            services.AddScoped<ICheckpointStore, EfCheckpointStore>();
            services.AddScoped<ITaskTransitionStore, EfTaskTransitionStore>();
            services.AddScoped<ITrajectoryRecorder, EfTrajectoryRecorder>();
            services.AddScoped<IAuditLog, EfAuditLog>();
            services.AddScoped<IToolExecutionStore, EfToolExecutionStore>();
            services.AddScoped<IArtifactStore, EfArtifactStore>();
            services.AddScoped<IMemoryStore, EfMemoryStore>();
            services.AddScoped<IApprovalService, EfApprovalService>();
            services.AddScoped<IModelUsageRecorder, EfModelUsageRecorder>();
            services.AddScoped<ITaskLifecycleStore, EfTaskLifecycleStore>();
            // The global workspace stays an in-memory singleton even with database persistence, so
            // its contents are per process and are not stored in the database.
            services.AddSingleton<IGlobalWorkspace, InMemoryGlobalWorkspace>();

            // Postgres coordination needs both the flag and Postgres persistence; for example,
            // Sqlite with DistributedCoordination set to true takes the in-memory branch.
            if (options is { DistributedCoordination: true, Persistence: PersistenceMode.Postgres })
            {
                // This check runs at registration time, unlike the lazy one inside AddDbContext,
                // so a missing string fails as soon as AddAgentPlatform is called.
                var connectionString = options.ConnectionString ?? throw new InvalidOperationException("Distributed coordination requires a Postgres connection string.");
                // The data source is built once, right away, and registered as a shared instance
                // that the lock service and queue can resolve.
                services.AddSingleton(Npgsql.NpgsqlDataSource.Create(connectionString));
                services.AddSingleton<IResourceLockService, Coordination.PostgresAdvisoryLockService>();
                services.AddSingleton<ITaskQueue, Coordination.PostgresTaskQueue>();
            }
            else
            {
                services.AddSingleton<IResourceLockService, InMemoryResourceLockService>();
                services.AddSingleton<ITaskQueue, InMemoryTaskQueue>();
            }
        }
    }

    private static void AddInMemoryStorage(IServiceCollection services)
    {
        // The concrete store is registered first and the interface forwards to it, so resolving
        // InMemoryCharterStore or ICharterStore yields the same instance.
        services.AddSingleton<InMemoryCharterStore>();
        services.AddSingleton<ICharterStore>(sp => sp.GetRequiredService<InMemoryCharterStore>());
        services.AddSingleton<ICheckpointStore, InMemoryCheckpointStore>();
        services.AddSingleton<ITaskTransitionStore, InMemoryTaskTransitionStore>();
        services.AddSingleton<ITrajectoryRecorder, InMemoryTrajectoryRecorder>();
        services.AddSingleton<IAuditLog, InMemoryAuditLog>();
        services.AddSingleton<IToolExecutionStore, InMemoryToolExecutionStore>();
        services.AddSingleton<IArtifactStore, InMemoryArtifactStore>();
        services.AddSingleton<IMemoryStore, InMemoryMemoryStore>();
        services.AddSingleton<IApprovalService, InMemoryApprovalService>();
        services.AddSingleton<IModelUsageRecorder, InMemoryModelUsageRecorder>();
        services.AddSingleton<ITaskLifecycleStore, InMemoryTaskLifecycleStore>();
        services.AddSingleton<IGlobalWorkspace, InMemoryGlobalWorkspace>();
        services.AddSingleton<IResourceLockService, InMemoryResourceLockService>();
        services.AddSingleton<ITaskQueue, InMemoryTaskQueue>();
    }
}
