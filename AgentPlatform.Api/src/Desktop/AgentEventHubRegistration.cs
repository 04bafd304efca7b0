/*
 * Registers one shared AgentEventHub and swaps the most recent ITaskTransitionStore registration
 * for a factory that builds that backend itself and wraps it in a BroadcastingTaskTransitionStore
 * using the hub. The store registration must already exist, otherwise the call throws.
 */
using AgentPlatform.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace AgentPlatform.Api.Desktop;

/// <summary>
/// Wires push-based task transitions: in-process <see cref="AgentEventHub"/> singleton plus
/// <see cref="BroadcastingTaskTransitionStore"/> decorating whatever
/// <see cref="ITaskTransitionStore"/> backend was registered earlier.
/// </summary>
public static class AgentEventHubRegistration {
    public static IServiceCollection AddAgentEventStream(this IServiceCollection services) {
        services.TryAddSingleton<AgentEventHub>();

        // LastOrDefault picks the registration that single-service resolution would use; any
        // earlier ones stay untouched.
        ServiceDescriptor original = services.LastOrDefault(d => d.ServiceType == typeof(ITaskTransitionStore))
            ?? throw new InvalidOperationException(
                "AddAgentEventStream must run after AddAgentPlatform (no ITaskTransitionStore registered).");

        // Without this removal, resolving all ITaskTransitionStore services would also yield the
        // undecorated backend.
        services.Remove(original);
        // Reusing original.Lifetime keeps the decorator's lifetime the same as the backend's.
        services.Add(new ServiceDescriptor(
            typeof(ITaskTransitionStore),
            sp => new BroadcastingTaskTransitionStore(CreateInner(sp, original), sp.GetRequiredService<AgentEventHub>()),
            original.Lifetime));

        return services;
    }

    private static ITaskTransitionStore CreateInner(IServiceProvider sp, ServiceDescriptor descriptor) {
        // Rebuilds the backend from whichever descriptor form it was registered with; an instance
        // registration returns that same object every time.
        return descriptor switch {
            { ImplementationInstance: ITaskTransitionStore instance } => instance,
            { ImplementationFactory: { } factory } => (ITaskTransitionStore)factory(sp),
            { ImplementationType: { } type } => (ITaskTransitionStore)ActivatorUtilities.CreateInstance(sp, type),
            _ => throw new InvalidOperationException("Unsupported ITaskTransitionStore registration."),
        };
    }
}
