/*
 * Registers the model runtime for dependency injection in one of two ways: from the
 * "AgentPlatform:Model" settings section plus a model catalog, or from a model config file. Both
 * ways choose between a scripted runtime and real HTTP providers. The HTTP paths add one
 * IRawModelCompletionClient singleton per tier, each bound to a ModelPlacement and its own named
 * HttpClient, and then register RoutingStructuredModelClient as IStructuredModelClient. The
 * scripted path registers a ScriptedModelClient as the structured client instead. Provider clients
 * are built by factory lambdas when first resolved, and their HttpClients share a setup that
 * disables the client timeout.
 */
using System;
using System.Net.Http;
using AgentPlatform.Abstractions;
using AgentPlatform.Domain;
using AgentPlatform.ModelRuntime;
using AgentPlatform.ModelRuntime.Adapters;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace AgentPlatform.Infrastructure.DependencyInjection;

public static class ModelRuntimeRegistration
{
    public static IServiceCollection AddConfiguredModelRuntime(this IServiceCollection services, IConfiguration configuration)
    {
        // A missing section binds to null, so a fresh ModelRuntimeSettings with its defaults is
        // used instead.
        var settings = configuration.GetSection("AgentPlatform:Model").Get<ModelRuntimeSettings>() ?? new ModelRuntimeSettings();
        // The catalog path may be null when none is configured and no adjacent catalog file
        // exists.
        var catalog = ModelCatalog.LoadOrDefault(ResolveCatalogPath(settings.CatalogPath));
        services.AddSingleton(catalog);

        // Scripted (or no setting) gets the scripted runtime; a name that is not a
        // ModelProviderKind (e.g. Anthropic: use a model config file) fails startup in the binder.
        return settings.Provider switch
        {
            ModelProviderKind.Ollama => services.AddOllamaFromCatalog(settings, catalog),
            ModelProviderKind.HuggingFace => services.AddHuggingFaceFromCatalog(settings, catalog),
            _ => services.AddScriptedModelRuntime()
        };
    }

    /// <summary>
    /// Loads and validates the model config, registers one provider per defined tier,
    /// registers the bias resolver when bias is configured, and adds the routing client.
    /// </summary>
    public static IServiceCollection AddModelRuntimeFromConfig(
        this IServiceCollection services,
        string modelConfigPath)
    {
        var config = ModelConfigLoader.Load(modelConfigPath);
        var resolver = ModelBias.MakeResolver(config);

        // Startup fails only when all three conditions hold. For example, a resolver exists, no
        // central tier is set and the highest resolvable bias is 0.3, so this throws; with every
        // bias at 0 it passes.
        if (resolver is not null && config.Central is null
            && ModelBias.MaxResolvableBias(config) > 0)
        {
            throw new InvalidOperationException(
                "bias/agentBias/casteSystem can select the frontier model, but no 'central' endpoint is configured. " +
                "Add a central tier or set every bias to 0.");
        }

        // A scripted local tier returns early, so neither the central settings nor the bias
        // resolver is registered. The bias check above has still run by this point.
        if (config.Local.Provider == ModelProvider.Scripted)
        {
            return services.AddScriptedModelRuntime();
        }

        RegisterConfiguredEndpoint(services, "model-local", ModelPlacement.Local, config.Local);
        if (config.Central is { } central)
        {
            if (central.Provider == ModelProvider.Scripted)
            {
                throw new InvalidOperationException(
                    "model-config: 'central.provider' is 'scripted', which has no HTTP client and would register " +
                    "no central model. Configure a real central provider, or make the 'local' tier scripted to run " +
                    "the fully hermetic scripted runtime.");
            }

            RegisterConfiguredEndpoint(services, "model-central", ModelPlacement.Central, central);
        }

        if (resolver is not null)
        {
            // This runs only when there is a resolver. TryAdd keeps any IRandomProvider registered
            // earlier rather than adding a second one.
            services.AddSingleton(resolver);
            services.TryAddSingleton<IRandomProvider, SystemRandomProvider>();
        }

        // Added after the per-tier raw clients, as the one IStructuredModelClient on this path.
        services.AddSingleton<IStructuredModelClient, RoutingStructuredModelClient>();
        return services;
    }

    /// <summary>
    /// HttpClient otherwise cancels requests after 100 seconds. The infinite timeout keeps long
    /// model completions from being cut off and leaves any limit to cancellation tokens.
    /// </summary>
    private static void ModelHttpClient(HttpClient client) => client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;

    private static void RegisterConfiguredEndpoint(
        IServiceCollection services,
        string clientName,
        ModelPlacement placement,
        ModelEndpointConfig endpoint)
    {
        services.AddHttpClient(clientName, ModelHttpClient);
        // The factory runs at first resolution and must ask for the same client name registered
        // above. It falls back to TimeProvider.System when no TimeProvider is registered.
        services.AddSingleton<IRawModelCompletionClient>(sp =>
            ModelConfigLoader.BuildRawClient(
                endpoint,
                sp.GetRequiredService<IHttpClientFactory>().CreateClient(clientName),
                sp.GetService<TimeProvider>() ?? TimeProvider.System,
                placement));
    }

    public static IServiceCollection AddScriptedModelRuntime(this IServiceCollection services)
    {
        // The concrete type is registered first, so the interface below resolves to the same
        // singleton instance.
        services.AddSingleton<ScriptedModelClient>(_ => Hosting.DemoSeeder.CreateLoopingModel());
        services.AddSingleton<IStructuredModelClient>(sp => sp.GetRequiredService<ScriptedModelClient>());
        return services;
    }

    private static IServiceCollection AddOllamaFromCatalog(
        this IServiceCollection services,
        ModelRuntimeSettings settings,
        ModelCatalog catalog)
    {
        var endpoint = settings.Ollama ?? new OllamaEndpointOptions();
        // Both tiers share one endpoint's address and settings but take different catalog entries:
        // Size picks the local model, and CentralSize, when set, picks the central one.
        var local = catalog.Resolve(settings.Size);

        RegisterOllama(services, "ollama-local", ModelPlacement.Local, local, endpoint);

        if (settings.CentralSize is { } centralSize)
        {
            RegisterOllama(services, "ollama-central", ModelPlacement.Central, catalog.Resolve(centralSize), endpoint);
        }

        services.AddSingleton<IStructuredModelClient, RoutingStructuredModelClient>();
        return services;
    }

    private static IServiceCollection AddHuggingFaceFromCatalog(
        this IServiceCollection services,
        ModelRuntimeSettings settings,
        ModelCatalog catalog)
    {
        // Same shape as the Ollama path, but each tier is an OpenAI-compatible client that uses
        // the entry's HuggingFace repo as its model.
        var endpoint = settings.HuggingFace ?? new HuggingFaceEndpointOptions();
        var local = catalog.Resolve(settings.Size);

        RegisterHuggingFace(services, "hf-local", ModelPlacement.Local, local, endpoint);

        if (settings.CentralSize is { } centralSize)
        {
            RegisterHuggingFace(services, "hf-central", ModelPlacement.Central, catalog.Resolve(centralSize), endpoint);
        }

        services.AddSingleton<IStructuredModelClient, RoutingStructuredModelClient>();
        return services;
    }

    private static void RegisterOllama(
        IServiceCollection services,
        string clientName,
        ModelPlacement placement,
        ModelCatalogEntry entry,
        OllamaEndpointOptions endpoint)
    {
        // The base address is set on the HttpClient and also passed into the options.
        services.AddHttpClient(clientName, c => { ModelHttpClient(c); c.BaseAddress = endpoint.BaseAddress; });
        services.AddSingleton<IRawModelCompletionClient>(sp => new OllamaModelClient(
            sp.GetRequiredService<IHttpClientFactory>().CreateClient(clientName),
            Options.Create(new OllamaOptions
            {
                BaseAddress = endpoint.BaseAddress,
                Model = entry.OllamaTag,
                Placement = placement,
                Temperature = endpoint.Temperature,
                Think = endpoint.Think,
                MaxContextTokens = entry.ContextTokens
            })));
    }

    private static void RegisterHuggingFace(
        IServiceCollection services,
        string clientName,
        ModelPlacement placement,
        ModelCatalogEntry entry,
        HuggingFaceEndpointOptions endpoint)
    {
        services.AddHttpClient(clientName, c => { ModelHttpClient(c); c.BaseAddress = endpoint.BaseAddress; });
        services.AddSingleton<IRawModelCompletionClient>(sp => new OpenAiCompatibleClient(
            sp.GetRequiredService<IHttpClientFactory>().CreateClient(clientName),
            Options.Create(new OpenAiCompatibleOptions
            {
                BaseAddress = endpoint.BaseAddress,
                ApiKey = endpoint.ApiKey,
                Model = entry.HuggingFaceRepo,
                Placement = placement,
                SchemaStyle = endpoint.SchemaStyle,
                MaxContextTokens = entry.ContextTokens,
                Provider = "huggingface"
            })));
    }

    private static string? ResolveCatalogPath(string configuredPath)
    {
        // An explicit path wins and is not checked for existence. Otherwise
        // config/model-catalog.json beside the app is used only if it is present, and null is
        // returned if not.
        if (!string.IsNullOrWhiteSpace(configuredPath))
        {
            return configuredPath;
        }

        var adjacent = System.IO.Path.Combine(AppContext.BaseDirectory, "config", "model-catalog.json");
        return System.IO.File.Exists(adjacent) ? adjacent : null;
    }
}
