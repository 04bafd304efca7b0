using System.Diagnostics.CodeAnalysis;
using AgentPlatform.Abstractions;
using Microsoft.Extensions.Options;

namespace AgentPlatform.ModelRuntime;

/// <summary>Resilience and repair settings of the routing client.</summary>
public sealed class StructuredModelOptions
{
    /// <summary>A failing local model falls back to a central one when one is registered.</summary>
    public bool EnableCentralFallback { get; set; } = true;

    /// <summary>Repair attempts after a reply that fails the schema.</summary>
    public int MaxSchemaRetries { get; set; } = 2;

    public double CircuitBreakerFailureRatio { get; set; } = 0.5;

    public int CircuitBreakerMinimumThroughput { get; set; } = 4;

    public TimeSpan CircuitBreakerBreakDuration { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Upper bound on one provider call.</summary>
    public TimeSpan ProviderTimeout { get; set; } = TimeSpan.FromMinutes(2);
}

/// <summary>The chance, 0 to 100, that a role's model call goes to the central tier; null lets the router decide.</summary>
public delegate int? BiasResolver(string role);

public interface IRandomProvider
{
    /// <summary>A number in [0, 1).</summary>
    double NextDouble();
}

public sealed class SystemRandomProvider : IRandomProvider
{
    public double NextDouble() => Random.Shared.NextDouble();
}

/// <summary>The registered provider clients, by model id.</summary>
public interface IModelProviderRegistry
{
    IReadOnlyList<ModelDescriptor> Descriptors { get; }

    bool TryGet(ModelId modelId, [NotNullWhen(true)] out IRawModelCompletionClient? client);
}

public sealed class ModelProviderRegistry : IModelProviderRegistry
{
    private readonly Dictionary<ModelId, IRawModelCompletionClient> _clients = [];

    public ModelProviderRegistry(IEnumerable<IRawModelCompletionClient> clients)
    {
        var descriptors = new List<ModelDescriptor>();
        foreach (var client in clients)
        {
            // The first client registered for a model id wins.
            if (_clients.TryAdd(client.Descriptor.Id, client))
            {
                descriptors.Add(client.Descriptor);
            }
        }

        Descriptors = descriptors;
    }

    public IReadOnlyList<ModelDescriptor> Descriptors { get; }

    public bool TryGet(ModelId modelId, [NotNullWhen(true)] out IRawModelCompletionClient? client) =>
        _clients.TryGetValue(modelId, out client);
}

/// <summary>Picks the model for a request.</summary>
public interface IModelRouter
{
    Task<ModelDescriptor> RouteAsync(ModelRequest request, CancellationToken cancellationToken);
}

public sealed class ModelRoutingOptions
{
    /// <summary>Local models are tried before central ones; false reverses the order.</summary>
    public bool PreferLocal { get; set; } = true;
}

/// <summary>
/// Routes to the first model, local ones first by default, whose context window holds the
/// rendered request; LocalOnly requests only ever see local models. When none fits, the one with
/// the largest window is returned and the client's window check refuses it.
/// </summary>
public sealed class CapabilityModelRouter(IModelProviderRegistry providers, IOptions<ModelRoutingOptions> options) : IModelRouter
{
    public Task<ModelDescriptor> RouteAsync(ModelRequest request, CancellationToken cancellationToken)
    {
        var candidates = providers.Descriptors
            .Where(d => request.Placement != DataPlacement.LocalOnly || d.Placement == ModelPlacement.Local)
            .OrderBy(d => options.Value.PreferLocal == (d.Placement == ModelPlacement.Local) ? 0 : 1)
            .ToList();
        if (candidates.Count == 0)
        {
            throw new InvalidOperationException(request.Placement == DataPlacement.LocalOnly
                ? "no local model is registered for a LocalOnly request"
                : "no model is registered");
        }

        var needed = ContextOverflowException.EstimateRequestTokens(PromptRenderer.Render(request));
        var fitting = candidates.FirstOrDefault(d => d.MaxContextTokens <= 0 || d.MaxContextTokens >= needed);
        return Task.FromResult(fitting ?? candidates.MaxBy(d => d.MaxContextTokens)!);
    }
}

/// <summary>Finds the fine-tuned adapter, if any, that serves a role on a base model.</summary>
public interface IAdapterRegistry
{
    Task<AdapterDescriptor?> ResolveAsync(AgentRole role, ModelId model, CancellationToken cancellationToken);
}

public sealed class InMemoryAdapterRegistry(IEnumerable<AdapterDescriptor>? adapters = null) : IAdapterRegistry
{
    private readonly IReadOnlyList<AdapterDescriptor> _adapters = adapters?.ToList() ?? [];

    public Task<AdapterDescriptor?> ResolveAsync(AgentRole role, ModelId model, CancellationToken cancellationToken) =>
        Task.FromResult(_adapters.LastOrDefault(a => a.Role == role && a.BaseModel == model));
}
