using AgentPlatform.Abstractions;
using AgentPlatform.ModelRuntime;
using Microsoft.Extensions.DependencyInjection;

namespace AgentPlatform.Infrastructure.Hosting;

/// <summary>
/// The standard wiring for multimodal capability: wraps the registered structured model client in a
/// <see cref="VisionModelClient"/> so image arguments reach a vision capable model instead of failing.
/// Call this after the model client is registered; if no model client is registered it is a no-op.
/// </summary>
public static class VisionHosting
{
    // Replaces the last registered model client with the vision client, keeping its lifetime; the
    // wrapped client is built from the original registration when the vision client is resolved.
    public static IServiceCollection AddVisionModelClient(this IServiceCollection services)
    {
        // Only the last registration is wrapped, which is the one a single-service resolve
        // returns.
        var existing = services.LastOrDefault(d => d.ServiceType == typeof(IStructuredModelClient));
        if (existing is null)
            return services; // nothing to wrap

        // The original descriptor is removed so the wrapper does not resolve itself, while the
        // factory below still reads from it.
        services.Remove(existing);
        services.Add(new ServiceDescriptor(typeof(IStructuredModelClient), sp =>
        {
            // An instance, factory or type registration is each rebuilt here; an instance
            // registration yields the same shared object every time.
            var baseClient = existing.ImplementationInstance as IStructuredModelClient
                ?? (existing.ImplementationFactory is { } factory
                    ? (IStructuredModelClient)factory(sp)
                    : (IStructuredModelClient)ActivatorUtilities.CreateInstance(sp, existing.ImplementationType!));
            // Artifact persistence and reads run in a scope of their own per operation.
            return new VisionModelClient(baseClient, ScopedArtifactStore(sp), Vision.MaxImagesPerRequest, Vision.MaxImageBytes);
        }, existing.Lifetime));
        // The wrapper keeps the original lifetime, so a singleton client is wrapped once and a
        // scoped one per scope.
        return services;
    }

    /// <summary>An artifact store that resolves the real store in a fresh scope per operation, so a
    /// client that outlives a scope never reads through a disposed one.</summary>
    public static IArtifactStore ScopedArtifactStore(this IServiceProvider services)
        => new StandardToolkitHosting.ScopedArtifactStore(
            services.GetRequiredService<IServiceScopeFactory>());
}
