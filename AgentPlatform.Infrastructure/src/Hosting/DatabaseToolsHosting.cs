using AgentPlatform.Abstractions;
using AgentPlatform.Infrastructure.Mcp;
using AgentPlatform.Tools;
using AgentPlatform.Tools.Toolkit;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
namespace AgentPlatform.Infrastructure.Hosting;
/// <summary>
/// Loads the database-connections file once at startup and exposes its
/// fixed operations as host singletons, so agents query real registered
/// databases read-only and migrate under the standing policy.
/// </summary>
public static class DatabaseToolsHosting
{
    /// <summary>Configuration key holding the connections file path.</summary>
    public const string FileKey = "AgentPlatform:DatabaseConnectionsFile";
    /// <summary>
    /// Registers the database tools when a connections file is configured;
    /// without one this is a no-op, keeping the defaults safe. Backing
    /// servers are reached over a stdio or streamable HTTP transport per
    /// connection.
    /// </summary>
    public static IServiceCollection AddDatabaseTools(this IServiceCollection services, IConfiguration configuration)
    {
        // Without a configured path nothing is registered, so no query or migration tool reaches
        // the container and no connections file is read.
        var path = configuration[FileKey];
        if (string.IsNullOrWhiteSpace(path))
            return services;
        // Resolved once, at registration time: the set of tools, with
        // migration held back unless the toolkit root is configured.
        var config = DatabaseConnectionsFile.Load(path);
        // A missing toolkit section binds to null; a fresh options object keeps Enabled false,
        // which withholds migration.
        var toolkit = configuration.GetSection(StandardToolkitHostOptions.SectionName).Get<StandardToolkitHostOptions>()
                      ?? new StandardToolkitHostOptions();
        // Migration needs both the toolkit switched on and a non-blank root; the root is made
        // absolute here so later resolution does not depend on the working directory.
        var toolchainRoot = toolkit.Enabled && !string.IsNullOrWhiteSpace(toolkit.RootDir)
            ? Path.GetFullPath(toolkit.RootDir) : null;
        // The shared backend is created on first resolve, so registration
        // opens no connections.
        services.AddSingleton(_ => new McpDatabaseBackend(DefaultTransport));
        services.AddSingleton<HostedDatabaseTools>(sp =>
        {
            // Falls back to the system clock when the host registers no TimeProvider, so the tools
            // still resolve.
            var clock = sp.GetService<TimeProvider>() ?? TimeProvider.System;
            // No sandbox executor is built when migration is withheld, so DatabaseTools receives
            // null for both root and executor together.
            var executor = toolchainRoot is null
                ? null
                : new LocalProcessSandboxExecutor(clock, sp.GetService<Microsoft.Extensions.Logging.ILogger<LocalProcessSandboxExecutor>>()
                                                         ?? NullLogger<LocalProcessSandboxExecutor>.Instance);
            return new HostedDatabaseTools(DatabaseTools.Create(
                config, sp.GetRequiredService<McpDatabaseBackend>(), toolchainRoot, executor, clock));
        });
        // The registered names must match the definitions DatabaseTools.Create returns; a name
        // with no matching tool makes Get throw on first resolve.
        var names = DatabaseTools.QueryToolNames
            .Concat(toolchainRoot is null ? [] : (IEnumerable<string>)DatabaseTools.MigrationToolNames);
        foreach (var name in names)
        {
            // Each name becomes its own IExecutableTool singleton, all drawing from the one shared
            // holder so the backend and tool set are built once.
            services.AddSingleton<IExecutableTool>(sp => sp.GetRequiredService<HostedDatabaseTools>().Get(name));
        }
        return services;
    }
    /// <summary>
    /// Default transport: a command launches the server locally over stdio;
    /// otherwise the connection's URL is reached over streamable HTTP with
    /// its configured headers.
    /// </summary>
    public static AgentPlatform.Tools.Mcp.IMcpTransport DefaultTransport(DatabaseConnection connection)
    {
        // A configured command takes precedence over any URL; an empty environment map is passed
        // as null.
        if (connection.Command is { } command)
            return new StdioMcpTransport(command, connection.Args, connection.Env.Count > 0 ? connection.Env : null);
        // Reached only when no command is set, so the connection is expected to carry a URL; a
        // null or malformed one throws here.
        var http = new HttpClient { BaseAddress = new Uri(connection.Url!) };
        // Headers are added without validation so values the typed header parser would reject
        // still reach the server.
        foreach (var (name, value) in connection.Headers)
            http.DefaultRequestHeaders.TryAddWithoutValidation(name, value);
        return new StreamableHttpMcpTransport(http);
    }
    // Holder so the singletons and the tool factories share one instance.
    private sealed class HostedDatabaseTools
    {
        private readonly IReadOnlyList<IExecutableTool> _tools;
        public HostedDatabaseTools(IReadOnlyList<IExecutableTool> tools) => _tools = tools;
        /// <summary>
        /// Single throws when no tool, or more than one tool, carries the name, so duplicate
        /// definitions fail loudly instead of picking one.
        /// </summary>
        public IExecutableTool Get(string name) => _tools.Single(t => t.Definition.Name == name);
    }
}
