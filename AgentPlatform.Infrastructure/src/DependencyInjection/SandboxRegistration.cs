/*
 * Registers ContainerSandboxExecutor as the singleton ISandboxExecutor and adds
 * ContainerSandboxOptions to the options system. The caller's configure delegate is applied only
 * when one is given.
 */
using System;
using AgentPlatform.Abstractions;
using AgentPlatform.Tools;
using Microsoft.Extensions.DependencyInjection;

namespace AgentPlatform.Infrastructure.DependencyInjection;

public static class SandboxRegistration
{
    public static IServiceCollection AddContainerSandbox(
        this IServiceCollection services,
        Action<ContainerSandboxOptions>? configure = null)
    {
        var optionsBuilder = services.AddOptions<ContainerSandboxOptions>();
        if (configure is not null)
        {
            optionsBuilder.Configure(configure);
        }

        services.AddSingleton<ISandboxExecutor, ContainerSandboxExecutor>();
        return services;
    }
}
