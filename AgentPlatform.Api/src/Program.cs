using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.RateLimiting;
using AgentPlatform.Abstractions;
using AgentPlatform.Api;
using AgentPlatform.Api.Desktop;
using AgentPlatform.Infrastructure.Declarative;
using AgentPlatform.Infrastructure.DependencyInjection;
using AgentPlatform.Infrastructure.Hosting;
using AgentPlatform.Orchestration;
using AgentPlatform.Policy;
using AgentPlatform.Tools;
using AgentPlatform.Tools.A2A;
using AgentPlatform.Infrastructure.Mcp;
using AgentPlatform.Tools.Mcp;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Options;
using OpenTelemetry.Metrics;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;

var builder = WebApplication.CreateBuilder(args);

// With no setting, persistence defaults to InMemory.
var persistence = builder.Configuration.GetValue<PersistenceMode>(
    "AgentPlatform:Persistence",
    PersistenceMode.InMemory);

builder.Services.AddAgentPlatform(o =>
{
    o.Persistence = persistence;
    o.ConnectionString = builder.Configuration.GetConnectionString("AgentPlatform");
    o.DistributedCoordination = builder.Configuration.GetValue<bool>("AgentPlatform:DistributedCoordination");
});
// `AgentPlatform:ModelConfigPath` points at a model config file when set; otherwise configuration
// goes through the standard pipeline.
var modelConfigPath = builder.Configuration["AgentPlatform:ModelConfigPath"];
// An empty path counts the same as an unset one.
if (modelConfigPath is { Length: > 0 })
{
    builder.Services.AddModelRuntimeFromConfig(modelConfigPath);
}
else
{
    builder.Services.AddConfiguredModelRuntime(builder.Configuration);
}
builder.Services.AddVisionModelClient();
builder.Services.AddAgentEventStream();               // the desktop's live event stream

builder.Services.AddSingleton<DesktopRoster>();        // agents registered this session
// Skill cards and collectives, kept in the configured files.
builder.Services.AddSingleton<DesktopLibrary>(sp => new DesktopLibrary(
    builder.Configuration["AgentPlatform:Desktop:SkillsFile"],
    builder.Configuration["AgentPlatform:Desktop:CollectivesFile"],
    sp.GetRequiredService<TimeProvider>()));
builder.Services.AddSingleton<CollectiveRunner>();     // a collective wired as one A2A agent
// Where a collective's invocations go: local agents or remote peers over HTTP.
builder.Services.AddSingleton<INodeGateway>(sp => HttpNodeGateway.Create(
    builder.Configuration,
    sp.GetRequiredService<ILoggerFactory>(),
    sp.GetRequiredService<TimeProvider>()));

builder.Services.AddPlatformExampleTools();
// The demo agent, which the program always has, answers as the A2A peer.
builder.Services.AddScoped(sp => new A2aServerHandler(sp.GetRequiredService<ILocalAgentRuntime>(),
    sp.GetRequiredService<ICharterStore>(), DemoSeeder.DemoAgentId, sp.GetService<TimeProvider>()));
// External MCP servers, configured by file, export their tools as platform tools. Their resources
// go to a deferred artifact store, which is wired to the real one once the container is built.
McpServersImport? mcpServers = null;
var mcpArtifacts = new DeferredArtifactStore();
var mcpServersFile = builder.Configuration["AgentPlatform:McpServersFile"];
if (mcpServersFile is { Length: > 0 })
{
    var importConfig = McpServersFile.Load(mcpServersFile);
    mcpServers = await McpServersFile.ImportAsync(
        importConfig, TimeProvider.System, cancellationToken: default, artifacts: mcpArtifacts);
    // Each imported tool is registered as its own singleton, so this has to happen before the
    // builder is built; tools added after Build would not be seen.
    foreach (var tool in mcpServers.Tools)
    {
        builder.Services.AddSingleton(tool);
    }
}

// A connection view of each configured MCP server, built after the import.
builder.Services.AddSingleton(new DesktopConnections(
    (mcpServers?.Servers ?? Array.Empty<McpServerStatus>())
        .Select(s => new ConnectionView(s.Name, s.Enabled, s.Transport, s.State, s.Error, s.Tools, s.Actions))
        .ToList()));

// The standard toolkit; the MCP servers' change targets are passed along.
builder.Services.AddStandardToolkit(builder.Configuration, mcpServers?.ChangeTargets);

// SQL-family database tools, wired from configuration.
builder.Services.AddDatabaseTools(builder.Configuration);

// The policy engine, wired from configuration.
builder.Services.AddOpaPolicyEngine(builder.Configuration);

// A demo rule: the demo agent may record notes.
builder.Services.Configure<PolicyEngineOptions>(o =>
    o.Rules.Add(new PolicyRule(
        "demo-allow-note", PolicyEffect.Allow,
        RolePattern: "demo", ActionPattern: "note:*", ResourcePattern: "notes/*",
        MaxTier: RiskTier.ReversibleWrite, Description: "demo agent may record notes")));

builder.Services.AddAuthentication(ApiKeyAuthenticationOptions.Scheme)
    .AddScheme<ApiKeyAuthenticationOptions, ApiKeyAuthenticationHandler>(
        ApiKeyAuthenticationOptions.Scheme,
        o =>
        {
            builder.Configuration.GetSection("AgentPlatform:ApiKeys").Bind(o.Keys);
            builder.Configuration.GetSection("AgentPlatform:ApiKeyTenants").Bind(o.Tenants);
        });

builder.Services.AddAuthorizationBuilder()
    .AddPolicy(ApiRoles.OperatorPolicy, p => p.RequireRole(ApiRoles.Operator, ApiRoles.Approver))
    .AddPolicy(ApiRoles.ApproverPolicy, p => p.RequireRole(ApiRoles.Approver));

builder.Services.AddOpenTelemetry()
    .ConfigureResource(r => r.AddService("AgentPlatform.Api"))
    .WithTracing(t => t
        .AddSource("AgentPlatform")
        .AddAspNetCoreInstrumentation()
        .AddHttpClientInstrumentation()
        .AddOtlpExporter())
    .WithMetrics(m => m
        .AddMeter("AgentPlatform")
        .AddAspNetCoreInstrumentation()
        .AddOtlpExporter());

builder.Services.AddHostedService<TaskExecutionWorker>();

var permitLimit = builder.Configuration.GetValue<int>("AgentPlatform:RateLimit:PermitLimit", 120);
var windowSeconds = builder.Configuration.GetValue<int>("AgentPlatform:RateLimit:WindowSeconds", 60);
builder.Services.AddRateLimiter(options =>
{
    options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    options.AddPolicy("per-key", httpContext =>
    {
        var keyId = httpContext.User.FindFirst(ApiKeyAuthenticationOptions.KeyIdClaim)?.Value;
        // Authenticated callers are limited per API key id, anonymous callers per remote IP; when
        // no IP is available, all such callers share the single "unknown" partition.
        var partitionKey = keyId is not null
            ? "key:" + keyId
            : "anon:" + (httpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown");
        // QueueLimit 0 means a request over the limit is rejected at once with 429 rather than
        // waiting for the next window. With the defaults, one key gets 120 requests in each fixed
        // 60-second window.
        return RateLimitPartition.GetFixedWindowLimiter(partitionKey, _ => new FixedWindowRateLimiterOptions
        {
            PermitLimit = permitLimit,
            Window = TimeSpan.FromSeconds(windowSeconds),
            QueueLimit = 0
        });
    });
});

var app = builder.Build();

// Every MCP resource flows into the scoped artifact store.
mcpArtifacts.Target = app.Services.ScopedArtifactStore();

// Surface anything that did not import on startup, and tear the transports down when the
// application stops.
if (mcpServers is not null)
{
    foreach (var (server, error) in mcpServers.Failures)
    {
        app.Logger.LogWarning("MCP server '{Server}' was not imported: {Error}", server, error);
    }
    app.Logger.LogInformation("Imported {Count} MCP tools", mcpServers.Tools.Count);
    // The transports outlive the import call, so they are disposed only when the application
    // stops; those that are not IDisposable are left alone.
    app.Lifetime.ApplicationStopping.Register(() =>
    {
        foreach (var transport in mcpServers.Transports.OfType<IDisposable>())
        {
            transport.Dispose();
        }
    });
}

// Platform initialization is awaited before the roster is seeded and before any request is served.
await app.Services.InitializePlatformAsync();

var roster = app.Services.GetRequiredService<DesktopRoster>();

roster.Add(DemoSeeder.DemoCharter); // one agent to talk to

// Declarative agents: charters defined by the file at `AgentPlatform:AgentsFile`, applied at
// startup and added to the roster; unset, no agents are declared.
var agentsFile = app.Configuration["AgentPlatform:AgentsFile"];
if (agentsFile is { Length: > 0 })
{
    // The scope is disposed when this block ends; the charters are applied through the scoped
    // charter store.
    await using var scope = app.Services.CreateAsyncScope();
    var declarativeConfig = DeclarativeAgents.LoadAgentsFile(agentsFile);
    var charterStore = scope.ServiceProvider.GetRequiredService<ICharterStore>();
    var policyOptions = scope.ServiceProvider.GetRequiredService<IOptions<PolicyEngineOptions>>().Value;
    var (declaredCharters, _) = await DeclarativeAgents.ApplyAsync(declarativeConfig, charterStore, policyOptions);
    foreach (var charter in declaredCharters)
    {
        roster.Add(charter);
    }
}

var library = app.Services.GetRequiredService<DesktopLibrary>();
// A problem loading the skills or collectives files is logged as a warning and startup goes on
// with whatever did load.
if (library.Problem is { } libraryError)
    app.Logger.LogWarning("Skills or collectives: {Problem}", libraryError);
var runner = app.Services.GetRequiredService<CollectiveRunner>();
// Collectives are registered one after another at startup, each before the endpoints are mapped.
foreach (var collective in library.Collectives)
    await runner.RegisterAsync(collective, CancellationToken.None); // each collective shows up as an agent

// Order matters: authentication has to run before the rate limiter, because the per-key partition
// reads the API key id claim from the user; authorization then checks roles against that same
// principal.
app.UseWebSockets();   // the desktop's live event stream (/api/v1/events)
app.UseAuthentication();
app.UseRateLimiter();
app.UseAuthorization();

app.MapGet("/health/live", () => Results.Ok(new { status = "live" }));
app.MapGet("/health/ready", async (IServiceProvider sp, CancellationToken ct) =>
{
    var ready = await ReadinessCheck.IsReadyAsync(sp, ct).ConfigureAwait(false);
    return ready ? Results.Ok(new { status = "ready" }) : Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
});

// Every /api/v1 route needs the operator or approver role and draws on the per-key limit; the
// health endpoints sit outside this group and need neither.
var api = app.MapGroup("/api/v1")
    .RequireAuthorization(ApiRoles.OperatorPolicy)
    .RequireRateLimiting("per-key");

// Demo API, state and events for the desktop client.
api.MapDesktopEndpoints();

api.MapPost("/tasks", async (
    SubmitTaskRequest request,
    HttpContext http,
    ITaskQueue queue,
    ICharterStore charters,
    ITaskLifecycleStore lifecycle,
    TimeProvider time,
    CancellationToken ct) =>
{
    var agentId = AgentId.From(request.AgentId);
    var caller = TenantScope.Of(http.User);
    var charter = await charters.GetAsync(agentId, ct);
    // A charter in another tenant gets the same answer as a missing one, so the response never
    // reveals that an agent exists outside the caller's tenant. A charter with no tenant is
    // visible to everyone.
    if (charter is null || charter.TenantId is not null && !TenantScope.CanSee(caller, charter.TenantId))
        return Results.BadRequest(new { error = $"no charter registered for agent {agentId}" });

    Guid? parent = null;
    if (request.ParentTaskId is { } parentValue)
    {
        parent = parentValue;
        // A parent task the caller cannot see is reported as unknown, for the same reason.
        if (!await TenantScope.CanSeeTaskAsync(http.User, TaskId.From(parentValue), lifecycle, ct))
            return Results.BadRequest(new { error = $"unknown parent task {parentValue}" });
    }

    var placement = DataPlacement.Any;
    // Leaving dataPlacement out keeps Any; matching ignores case, so "any" and "Any" are both
    // accepted, and any other text, a number naming no placement included, is rejected with the
    // list of valid names.
    if (request.DataPlacement is { } placementText
        && (!Enum.TryParse(placementText, ignoreCase: true, out placement) || !Enum.IsDefined(placement)))
    {
        return Results.BadRequest(new
        {
            error = $"dataPlacement must be one of: {string.Join(", ", Enum.GetNames<DataPlacement>())}"
        });
    }

    var task = new AgentTask(
        TaskId.New(),
        agentId,
        new AgentGoal(
            request.GoalDescription,
            request.SuccessCriteria ?? [],
            request.Constraints ?? [],
            request.Criteria),
        parent is { } p ? TaskId.From(p) : null,
        time.GetUtcNow(),
        request.IdempotencyKey,
        placement,
        caller ?? charter.TenantId);

    if (task.IdempotencyKey is { } submitKey)
    {
        // Key is scoped to the caller's tenant: one tenant's duplicate key must not surface another's
        // task, and unauthenticated (null-tenant) clients share a distinct anonymous scope.
        var scopedKey = task.TenantId is { } tid ? DurableTaskOrchestrator.TenantScopedKey(tid, submitKey) : submitKey;
        // A repeat submission returns the id of the existing task with 202 and "duplicate" instead
        // of queuing a second task.
        if (await lifecycle.FindByIdempotencyKeyAsync(agentId, scopedKey, ct) is { } existingId)
        {
            return Results.Accepted(
                $"/api/v1/tasks/{existingId.Value}",
                new SubmitTaskResponse(existingId.Value, "duplicate"));
        }
    }

    await queue.EnqueueAsync(task, ct);
    return Results.Accepted($"/api/v1/tasks/{task.Id.Value}", new SubmitTaskResponse(task.Id.Value, "queued"));
});

// Expose a local agent as an A2A peer over JSON-RPC. Served only when an A2aServerHandler is
// registered.
api.MapPost("/a2a", async (JsonElement request, HttpContext http, CancellationToken ct) =>
{
    var handler = http.RequestServices.GetService<A2aServerHandler>();
    if (handler is null)
        return Results.NotFound(new { error = "no A2A agent is exposed; register an A2aServerHandler" });
    try
    {
        return Results.Ok(await handler.HandleAsync(request, ct));
    }
    catch (Exception e) when (e is not OperationCanceledException)
    {
        // Recover the request's id (when the envelope got that far) and answer with the standard
        // JSON-RPC error rather than an opaque HTTP 500.
        var id = request.ValueKind == JsonValueKind.Object && request.TryGetProperty("id", out var idProp)
            ? JsonNode.Parse(idProp.GetRawText())
            : null;
        return Results.Ok(new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id,
            ["error"] = new JsonObject { ["code"] = -32603, ["message"] = "internal error: " + e.Message }
        });
    }
});

api.MapGet("/tasks/{taskId:guid}", async (Guid taskId, HttpContext http, ITaskLifecycleStore lifecycle, ITaskTransitionStore transitions, CancellationToken ct) =>
{
    // Invisible to a caller outside the owner's tenant: 404, not 403, so a task id is not a signal that the
    // task belongs to someone else.
    var id = TaskId.From(taskId);
    var status = await lifecycle.GetStatusAsync(id, ct);
    // The status lookup comes first, so a task that does not exist and one that is hidden from the
    // caller both give an identical 404.
    if (status is null || !await TenantScope.CanSeeTaskAsync(http.User, id, lifecycle, ct))
        return Results.NotFound();
    var history = await transitions.GetAsync(id, ct);
    return Results.Ok(new TaskStatusResponse(taskId, status.ToString()!, history.Count, history.LastOrDefault()?.Detail));
});

api.MapGet("/tasks/{taskId:guid}/state", async (Guid taskId, HttpContext http, ICheckpointStore checkpoints, ITaskLifecycleStore lifecycle, CancellationToken ct) =>
{
    if (!await TenantScope.CanSeeTaskAsync(http.User, TaskId.From(taskId), lifecycle, ct))
        return Results.NotFound();
    // The task's latest agent state. Beliefs are reduced to their count, so belief values stay out
    // of the API.
    var state = await checkpoints.GetLatestAsync(TaskId.From(taskId), ct);
    // A visible task that has no checkpoint yet also gives 404.
    return state is null
        ? Results.NotFound()
        : Results.Ok(new AgentStateView(taskId, state.Phase.ToString(), state.StepCount,
            state.ToolCallCount, state.Version, state.Beliefs.Count, state.Plan?.Rationale));
});

api.MapGet("/tasks/{taskId:guid}/transitions", async (Guid taskId, HttpContext http, ITaskTransitionStore transitions, ITaskLifecycleStore lifecycle, CancellationToken ct) =>
{
    if (!await TenantScope.CanSeeTaskAsync(http.User, TaskId.From(taskId), lifecycle, ct))
        return Results.NotFound();
    var transitionRows = await transitions.GetAsync(TaskId.From(taskId), ct);
    return Results.Ok(transitionRows.Select(x => new TransitionView(x.Sequence, x.Kind.ToString(), x.At, x.Detail)));
});

api.MapGet("/tasks/{taskId:guid}/audit", async (Guid taskId, HttpContext http, IAuditLog audit, ITaskLifecycleStore lifecycle, CancellationToken ct) =>
{
    if (!await TenantScope.CanSeeTaskAsync(http.User, TaskId.From(taskId), lifecycle, ct))
        return Results.NotFound();
    var events = await audit.GetForTaskAsync(TaskId.From(taskId), ct);
    return Results.Ok(events.Select(e => new AuditReferenceView(e.Id, e.At, e.Category.ToString(), e.Action, e.Outcome)));
});

api.MapPost("/tasks/{taskId:guid}/cancel", async (Guid taskId, HttpContext http, ITaskLifecycleStore lifecycle, CancellationToken ct) =>
{
    var id = TaskId.From(taskId);
    var current = await lifecycle.GetStatusAsync(id, ct);
    // Only a task that exists and that the caller can see is cancelled; the status is set whatever
    // its current value is.
    if (current is null || !await TenantScope.CanSeeTaskAsync(http.User, id, lifecycle, ct))
        return Results.NotFound();
    await lifecycle.SetStatusAsync(id, AgentTaskStatus.Cancelled, ct);
    return Results.Ok(new { taskId, status = "cancelled" });
});

api.MapGet("/approvals", async (HttpContext http, IApprovalService approvals, ITaskLifecycleStore lifecycle, CancellationToken ct) =>
{
    // An approver only sees approvals for tasks visible to their tenant.
    var pending = await approvals.GetPendingAsync(ct);
    // The pending approvals are filtered by their task's tenant before any of them reaches the
    // response.
    var visible = await TenantScope.VisibleAsync(http.User, pending, a => a.TaskId, lifecycle, ct);
    return Results.Ok(visible.Select(a => new ApprovalView(
        a.Id.Value, a.TaskId.Value, a.AgentId.Value, a.Summary, a.Status.ToString(),
        (int)a.Risk.Tier, a.RequestedAt, a.ExpiresAt)));
});

// Deciding a pending approval is authenticated but distinct from submitting work: only the
// platform's approvers may resolve one, and the decider's identity comes from the authenticated
// principal, not a client-supplied string.
api.MapPost("/approvals/{approvalId:guid}", async (Guid approvalId, ApprovalDecisionRequest request, HttpContext http, IApprovalService approvals, ITaskQueue queue, ITaskLifecycleStore lifecycle, CancellationToken ct) =>
{
    var id = ApprovalId.From(approvalId);
    var approval = await approvals.GetAsync(id, ct);
    if (approval is null || !await TenantScope.CanSeeTaskAsync(http.User, approval.TaskId, lifecycle, ct))
        return Results.NotFound();

    // The authenticated name is always recorded. A client-supplied DecidedBy is only appended as a
    // claim and never replaces it; with no name on the principal it reads "unknown".
    var authenticated = http.User.Identity?.Name ?? "unknown";
    var decidedBy = string.IsNullOrWhiteSpace(request.DecidedBy)
        ? authenticated
        : $"{authenticated} (claims '{request.DecidedBy}')";
    var decision = await approvals.DecideAsync(id, request.Approved, decidedBy, request.Note, ct);
    // A decision the approval service refuses is answered with 409 and its message.
    if (!decision.IsSuccess)
        return Results.Conflict(new { error = decision.Error.Message });

    // Requeue the task so it resumes after the decision.
    var task = await lifecycle.GetAsync(approval.TaskId, ct);
    // The task is requeued only if it still exists, so a decided approval whose task is gone just
    // returns the decision.
    if (task is not null)
        await queue.EnqueueAsync(task, ct);

    return Results.Ok(new
    {
        approvalId,
        status = decision.Value.Status.ToString(),
        decidedBy
    });
}).RequireAuthorization(ApiRoles.ApproverPolicy);

api.MapGet("/workspace", async (Guid agentId, HttpContext http, IGlobalWorkspace workspace, ITaskLifecycleStore lifecycle, CancellationToken ct) =>
{
    // Tenant boundary on shared workspace content: the row's task has to belong to the caller's tenant.
    var items = await workspace.QueryAsync(new WorkspaceQuery(
        Topic: null, TaskId: null, RequestingAgent: AgentId.From(agentId), MaxScope: AccessScope.Global, MinSalience: 0,
        Take: 50), ct);
    // An item is kept only when the task it belongs to is visible to the caller's tenant.
    var visible = await TenantScope.VisibleAsync(http.User, items, i => i.TaskId, lifecycle, ct);
    return Results.Ok(visible.Select(i => new WorkspaceItemView(i.Id.Value, i.SourceAgent.Value, i.Topic, i.Content, i.Confidence, i.Scope.ToString(), i.Timestamp)));
});

app.Run();

public partial class Program;
