/*
 * Leaves services untouched unless "AgentPlatform:Opa:Enabled" is true. Otherwise it binds
 * OpaOptions to that section, registers OpaPolicyEngine as a typed HttpClient, removes every
 * earlier IPolicyEngine registration and maps IPolicyEngine to OpaPolicyEngine, so OPA replaces
 * any engine registered before this call.
 */
using AgentPlatform.Abstractions;
using AgentPlatform.Policy;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace AgentPlatform.Infrastructure.DependencyInjection;

public static class OpaPolicyRegistration
{
    public static IServiceCollection AddOpaPolicyEngine(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        var section = configuration.GetSection("AgentPlatform:Opa");
        if (!section.GetValue("Enabled", false))
        {
            return services;
        }

        services.AddOptions<OpaOptions>().Bind(section);
        services.AddHttpClient<OpaPolicyEngine>();
        services.RemoveAll<IPolicyEngine>();
        services.AddSingleton<IPolicyEngine>(sp => sp.GetRequiredService<OpaPolicyEngine>());
        return services;
    }
}
