using AgentPlatform.Abstractions;
using AgentPlatform.Tools.Toolkit;
using AgentPlatform.Tools.Mcp;
using AgentPlatform.Tools;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace AgentPlatform.Infrastructure.Hosting;

/// <summary>
/// Registers the standard toolkit (ADR-0080-0123) on a host: the file
/// tools (ADR-0080) when a root directory is configured, the service tools
/// (ADR-0081) on the given seams, and the command-running tools (ADR-0083)
/// when a toolchain is configured. Tools are singletons shared by every
/// agent; their workspace is per call.
/// </summary>
public static class StandardToolkitHosting
{
    /// <summary>the file tools (ADR-0080) — registered when a root
    /// directory is configured</summary>
    public static readonly IReadOnlyList<string> FileTools =
        ["read-file", "search-files", "write-file", "list-dir", "edit-file", "view-image", "file-info", "find-duplicates", "move-file", "delete-file", "read-table", "create-document", "check-document", "read-transcript"];

    /// <summary>the toolchain tools (ADR-0083 with the ADR-0084 vcs
    /// preview) — registered with file tools when a toolchain is
    /// configured</summary>
    public static readonly IReadOnlyList<string> ToolchainTools =
        [.. DevTools.ToolchainToolNames, .. DevTools.GitToolNames];

    /// <summary>the service tools (ADR-0081) — always registered, their
    /// seam arm optional</summary>
    public static readonly IReadOnlyList<string> ServiceTools =
        ["fetch-url", "store-memory", "recall-memory", "publish-finding", "ask-human", "check-answer", "request-review", "save-artifact", "get-artifact", "get-time-context", "calculate"];

    /// <summary>registers every standard tool over ONE
    /// <see cref="HostedToolkit"/> (ADR-0119), read from the configuration
    /// section "AgentPlatform:Toolkit". The configuration-section overload
    /// for current callers.</summary>
    public static IServiceCollection AddStandardToolkit(
        this IServiceCollection services, IConfiguration configuration,
        IReadOnlyList<IChangeConnector>? changeTargets = null)
    {
        // A missing section yields default options rather than null.
        var options = configuration.GetSection("AgentPlatform:Toolkit").Get<StandardToolkitHostOptions>()
                      ?? new StandardToolkitHostOptions();
        // the database connections file (ADR-0105) — resolved centrally
        // at AgentPlatform:DatabaseConnectionsFile, logical names inside;
        // needed only when Records is configured
        var databaseConnectionsFile = configuration["AgentPlatform:DatabaseConnectionsFile"];
        // A blank connections path is passed as null so the records check below reports it as
        // missing.
        return services.AddStandardToolkit(options, changeTargets,
            string.IsNullOrWhiteSpace(databaseConnectionsFile) ? null : databaseConnectionsFile);
    }

    // changeTargets are the host's apply connectors (ADR-0108) — their
    // presence registers the change tools (Records always seals one)
    public static IServiceCollection AddStandardToolkit(
        this IServiceCollection services, StandardToolkitHostOptions options,
        IReadOnlyList<IChangeConnector>? changeTargets = null,
        string? databaseConnectionsFile = null)
    {
        // A disabled toolkit registers nothing, including no HostedToolkit; a later resolution of
        // IExecutableTool then finds none of these tools.
        if (!options.Enabled) { return services; }

        // Blank strings become null so the time-context tool applies its own defaults; an empty or
        // missing weekend list means Saturday and Sunday.
        var timeContext = new TimeContextOptions {
            TimeZone = string.IsNullOrWhiteSpace(options.TimeZone) ? null : options.TimeZone,
            Locale = string.IsNullOrWhiteSpace(options.Locale) ? null : options.Locale,
            Currency = string.IsNullOrWhiteSpace(options.Currency) ? null : options.Currency,
            Weekend = options.Weekend is { Count: > 0 } weekend ? weekend : ["saturday", "sunday"],
            Holidays = options.Holidays
        };

        // fail fast on an invalid time context, and fail fast on a
        // misconfigured transcription server (ADR-0096)
        _ = new GetTimeContextTool(timeContext);
        // A blank TranscriptionBaseUrl turns transcription off entirely; a set URL then requires
        // TranscriptionModel and, when an API-key variable is named, a non-blank value in it.
        TranscriptionOptions? transcription = null;
        if (!string.IsNullOrWhiteSpace(options.TranscriptionBaseUrl))
        {
            string? transcriptionApiKey = null;
            // No key variable named means the server is called without a key; a named but unset or
            // blank variable throws instead of falling back to no key.
            if (!string.IsNullOrWhiteSpace(options.TranscriptionApiKeyEnv))
            {
                transcriptionApiKey = Environment.GetEnvironmentVariable(options.TranscriptionApiKeyEnv);
                if (string.IsNullOrWhiteSpace(transcriptionApiKey))
                {
                    throw new InvalidOperationException(
                        $"the transcription server needs an API key in the {options.TranscriptionApiKeyEnv} environment variable");
                }
            }
            transcription = new TranscriptionOptions {
                BaseUrl = options.TranscriptionBaseUrl,
                Model = options.TranscriptionModel
                    ?? throw new InvalidOperationException("AgentPlatform:Toolkit:TranscriptionModel is required with TranscriptionBaseUrl"),
                ApiKey = transcriptionApiKey
            };
        }
        // the records directory (ADR-0102/0104) — loaded in memory once
        // over the database connections (ADR-0105); the service resolves a
        // connection (and opens its backend) per write, not here
        RecordsConfig? records = null;
        DatabaseConnectionsConfig? databases = null;
        // RecordsFile without a database connections file throws here, at registration, rather
        // than at the first records write.
        if (!string.IsNullOrWhiteSpace(options.RecordsFile))
        {
            databases = DatabaseConnectionsFile.Load(
                databaseConnectionsFile ?? throw new InvalidOperationException(
                    "AgentPlatform:Toolkit:RecordsFile needs AgentPlatform:DatabaseConnectionsFile"));
            records = Records.Load(options.RecordsFile, databases);
        }
        // the change-management tools (ADR-0108) — registered over the
        // host's apply connectors; Records always seals one FIRST
        // (ADR-0110), so a directory with a writable entity type also
        // registers
        var targets = changeTargets ?? [];
        // Change tools register when the host passes any apply connector, or when the records
        // directory has at least one entity with a writable field; with neither, they are left
        // out.
        var registerChangeTools = targets.Count > 0
                              || records?.Entities.Any(e => e.Writable.Count > 0) == true;
        // Made absolute once here, so a relative RootDir resolves against the working directory at
        // startup, not at each call.
        var rootDir = string.IsNullOrWhiteSpace(options.RootDir) ? null : Path.GetFullPath(options.RootDir);

        // the opt-in web search (ADR-0090) — one configured provider
        Func<string, int, CancellationToken, Task<IReadOnlyList<WebSearchResult>>>? search = null;
        if (!string.IsNullOrWhiteSpace(options.WebSearch))
        {
            // The provider name is matched trimmed and lower-cased, so " Brave " selects brave;
            // the error message quotes the value as configured.
            var provider = options.WebSearch.Trim().ToLowerInvariant();
            if (!WebSearchProviders.Providers.Contains(provider))
            {
                throw new InvalidOperationException(
                    $"AgentPlatform:Toolkit:WebSearch: unknown web search provider '{options.WebSearch}' " +
                    "(use brave, tavily or exa)");
            }
            // A blank WebSearchApiKeyEnv falls back to the provider's default variable name.
            var keyEnv = string.IsNullOrWhiteSpace(options.WebSearchApiKeyEnv)
                ? WebSearchProviders.DefaultKeyEnv[provider]
                : options.WebSearchApiKeyEnv;
            var apiKey = Environment.GetEnvironmentVariable(keyEnv);
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                throw new InvalidOperationException(
                    $"web search provider '{provider}' needs an API key in the {keyEnv} environment variable");
            }
            // One HttpClient with a 25-second timeout, and WebSearchBaseUrl as its base address when
            // set, is created here and held by the search delegate for the host's lifetime.
            search = WebSearchProviders.Create(provider, apiKey, new HttpClient { Timeout = TimeSpan.FromSeconds(25),
                BaseAddress = string.IsNullOrWhiteSpace(options.WebSearchBaseUrl) ? null : new Uri(options.WebSearchBaseUrl) });
        }

        // Created at registration so file tools never start on a missing directory; an existing
        // directory is left as it is.
        if (rootDir is not null) { Directory.CreateDirectory(rootDir); }

        // ONE hosted set behind every registration (ADR-0119): the tools are
        // singletons; the scoped ports they reach are resolved from a scope
        // opened per call over the captured scope factory.
        services.AddSingleton(sp =>
        {
            // The root provider's scope factory is captured so the scoped adapters below can open
            // a scope per call from a singleton.
            var scopes = sp.GetRequiredService<IServiceScopeFactory>();
            var o = new ToolkitOptions
            {
                RootDir = rootDir,
                ToolchainEnvironment = options.ToolchainEnvironment,
                ScreenshotsLocalOnly = options.ScreenshotsLocalOnly,
                SearchSeam = search,
                TimeContext = timeContext,
                DocumentPageSize = options.DocumentPageSize,
                Transcription = transcription,
                ChangeTargets = targets.ToList(),
                ChangeLedgerPath = string.IsNullOrWhiteSpace(options.ChangeLedgerFile) ? null : options.ChangeLedgerFile,
            };
            // The null-forgiving operator holds because databases is loaded in the same branch
            // that sets records.
            if (records is not null)
            {
                // the in-tree MCP backend (ADR-0106): the built-in set owns the
                // transport — production wraps the platform MCP host (ADR-0107)
                o.Records = new RecordsService(records, databases!,
                    sp.GetService<McpDatabaseBackend>() ?? new McpDatabaseBackend(DatabaseToolsHosting.DefaultTransport));
            }
            // Media, screenshot and toolchain runs each get their own executor instance; media and
            // toolchain also need rootDir, screenshots do not.
            if (options.Media && rootDir is not null)
            {
                o.MediaExecutor = new LocalProcessSandboxExecutor(
                    sp.GetService<TimeProvider>() ?? TimeProvider.System,
                    sp.GetService<Microsoft.Extensions.Logging.ILogger<LocalProcessSandboxExecutor>>()
                    ?? NullLogger<LocalProcessSandboxExecutor>.Instance);
            }
            if (options.Screenshots)
            {
                o.ScreenshotExecutor = new LocalProcessSandboxExecutor(
                    sp.GetService<TimeProvider>() ?? TimeProvider.System,
                    sp.GetService<Microsoft.Extensions.Logging.ILogger<LocalProcessSandboxExecutor>>()
                    ?? NullLogger<LocalProcessSandboxExecutor>.Instance);
            }
            if (options.Toolchain && rootDir is not null)
            {
                o.ToolchainExecutor = new LocalProcessSandboxExecutor(
                    sp.GetService<TimeProvider>() ?? TimeProvider.System,
                    sp.GetService<Microsoft.Extensions.Logging.ILogger<LocalProcessSandboxExecutor>>()
                    ?? NullLogger<LocalProcessSandboxExecutor>.Instance);
            }
            // Semantic index and global workspace are taken from the root provider directly,
            // unlike memory, approvals and artifacts, which go through per-call scopes.
            return new HostedToolkit(StandardToolkit.Create(o,
                new ScopedMemoryIngestion(scopes), new ScopedMemoryStore(scopes),
                sp.GetRequiredService<ISemanticMemoryIndex>(), sp.GetRequiredService<IGlobalWorkspace>(),
                new ScopedApprovalService(scopes), new ScopedArtifactStore(scopes), timeProvider: sp.GetService<TimeProvider>() ?? TimeProvider.System));
        });

        // This list must mirror the conditions StandardToolkit.Create uses to build tools: file,
        // media, transcription and toolchain tools need rootDir, and check-data-quality needs
        // either rootDir or records. If the two drift apart, resolution of the unmatched name
        // throws.
        IEnumerable<string> hostedNames = [
            .. rootDir is null ? Array.Empty<string>() : FileTools,
            .. !options.Toolchain || rootDir is null ? Array.Empty<string>() : ToolchainTools,
            .. ServiceTools,
            .. !options.Screenshots ? Array.Empty<string>() : (IEnumerable<string>)["take-screenshot"],
            .. search is null ? Array.Empty<string>() : (IEnumerable<string>)["web-search"],
            .. rootDir is null && records is null ? Array.Empty<string>() : (IEnumerable<string>)["check-data-quality"],
            .. !options.Media || rootDir is null ? Array.Empty<string>() : (IEnumerable<string>)["media-info", "extract-frame"],
            .. transcription is null || rootDir is null ? Array.Empty<string>() : (IEnumerable<string>)["transcribe-audio"],
            .. records is null ? Array.Empty<string>() : RecordTools.Names,
            .. !registerChangeTools ? Array.Empty<string>() : ChangeTools.Names,
        ];

        // each registration resolves the one hosted set (ADR-0119)
        foreach (var name in hostedNames)
        {
            // The lambda captures the loop variable; C# foreach gives each iteration its own copy,
            // so each registration resolves its own name. Every registration resolves the same
            // HostedToolkit singleton, so the toolkit is built once, on the first tool resolved.
            services.AddSingleton<IExecutableTool>(sp => sp.GetRequiredService<HostedToolkit>().Get(name));
        }
        return services;
    }

    /// <summary>the host's one standard toolkit instance (ADR-0119)</summary>
    private sealed class HostedToolkit(IReadOnlyList<IExecutableTool> tools)
    {
        /// <summary>
        /// Single throws when a name is missing or appears twice, so every name in hostedNames must
        /// match exactly one tool built from the same options; adding a name without enabling its
        /// tool fails at resolution, not here.
        /// </summary>
        public IExecutableTool Get(string name) => tools.Single(t => t.Definition.Name == name);
    }

    /// <summary>memory store / pipeline / approvals / artifacts resolved
    /// from a per-call scope — the standard toolkit is a singleton, but
    /// these seams are scoped over their unit of work (EF contexts,
    /// ADR-0047). The standard toolkit exercises them strictly sequentially,
    /// so a scope per call is safe.</summary>
    private sealed class ScopedMemoryStore(IServiceScopeFactory scopes) : IMemoryStore
    {
        public async Task<MemoryRecord?> GetAsync(MemoryId id, CancellationToken ct)
        {
            // The scope, and the scoped store inside it, is disposed when the awaited call
            // returns, so nothing scoped outlives one call.
            await using var scope = scopes.CreateAsyncScope();
            return await scope.ServiceProvider.GetRequiredService<IMemoryStore>().GetAsync(id, ct).ConfigureAwait(false);
        }

        public async Task<IReadOnlyList<MemoryRecord>> QueryAsync(MemoryQuery query, CancellationToken ct)
        {
            await using var scope = scopes.CreateAsyncScope();
            return await scope.ServiceProvider.GetRequiredService<IMemoryStore>().QueryAsync(query, ct).ConfigureAwait(false);
        }

        public async Task UpsertAsync(MemoryRecord record, CancellationToken ct)
        {
            await using var scope = scopes.CreateAsyncScope();
            await scope.ServiceProvider.GetRequiredService<IMemoryStore>().UpsertAsync(record, ct).ConfigureAwait(false);
        }
    }

    private sealed class ScopedMemoryIngestion(IServiceScopeFactory scopes) : IMemoryIngestionPipeline
    {
        public async Task<Result<MemoryRecord>> IngestAsync(MemoryRecord candidate, CancellationToken ct)
        {
            // Each ingestion runs in its own scope, so it shares no unit of work with a
            // memory-store call made around it.
            await using var scope = scopes.CreateAsyncScope();
            return await scope.ServiceProvider.GetRequiredService<IMemoryIngestionPipeline>()
                .IngestAsync(candidate, ct).ConfigureAwait(false);
        }
    }

    private sealed class ScopedApprovalService(IServiceScopeFactory scopes) : IApprovalService
    {
        // find the ONE approval a proposal's changeset resumes under
        // (ADR-0109)
        public async Task<ApprovalRequest?> FindByProposalAsync(ProposalId proposalId, CancellationToken ct)
        {
            // Each approval call opens its own scope, so a request followed by a decision runs in
            // two separate units of work.
            await using var scope = scopes.CreateAsyncScope();
            return await Approvals(scope).FindByProposalAsync(proposalId, ct).ConfigureAwait(false);
        }

        public async Task<ApprovalRequest> RequestAsync(
            TaskId taskId, AgentId agentId, ProposalId proposalId, string summary,
            RiskAssessment risk, string snapshotDigest, CancellationToken ct)
        {
            await using var scope = scopes.CreateAsyncScope();
            return await Approvals(scope).RequestAsync(taskId, agentId, proposalId, summary, risk, snapshotDigest, ct).ConfigureAwait(false);
        }

        public async Task<ApprovalRequest?> GetAsync(ApprovalId id, CancellationToken ct)
        {
            await using var scope = scopes.CreateAsyncScope();
            return await Approvals(scope).GetAsync(id, ct).ConfigureAwait(false);
        }

        public async Task<Result<ApprovalRequest>> DecideAsync(ApprovalId id, bool approved, string decidedBy, string? note, CancellationToken ct)
        {
            await using var scope = scopes.CreateAsyncScope();
            return await Approvals(scope).DecideAsync(id, approved, decidedBy, note, ct).ConfigureAwait(false);
        }

        public async Task<IReadOnlyList<ApprovalRequest>> GetPendingAsync(CancellationToken ct)
        {
            await using var scope = scopes.CreateAsyncScope();
            return await Approvals(scope).GetPendingAsync(ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Resolves the scoped IApprovalService registration, not this adapter, which is created
        /// directly and never registered.
        /// </summary>
        private static IApprovalService Approvals(AsyncServiceScope scope)
            => scope.ServiceProvider.GetRequiredService<IApprovalService>();
    }

    /// <summary>
    /// Unlike the other adapters this one is internal, so it is visible to the rest of the
    /// assembly.
    /// </summary>
    internal sealed class ScopedArtifactStore(IServiceScopeFactory scopes) : IArtifactStore
    {
        public async Task<ArtifactReference> PutAsync(ReadOnlyMemory<byte> content, string mediaType, string? description, CancellationToken ct)
        {
            // The returned artifact bytes are handed back after the scope is disposed.
            await using var scope = scopes.CreateAsyncScope();
            return await scope.ServiceProvider.GetRequiredService<IArtifactStore>()
                .PutAsync(content, mediaType, description, ct).ConfigureAwait(false);
        }

        public async Task<ReadOnlyMemory<byte>?> GetAsync(ArtifactId id, CancellationToken ct)
        {
            await using var scope = scopes.CreateAsyncScope();
            return await scope.ServiceProvider.GetRequiredService<IArtifactStore>().GetAsync(id, ct).ConfigureAwait(false);
        }
    }
}
