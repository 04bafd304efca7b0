using System.Net;
using System.Net.WebSockets;
using System.Text.Json;
using AgentPlatform.Abstractions;
using AgentPlatform.Orchestration;
using AgentPlatform.ModelRuntime;
using Polly.CircuitBreaker;
using Polly.Timeout;

namespace AgentPlatform.Api.Desktop;

/// <summary>The desktop client's API, and how a model failure is told to it.</summary>
public static class DesktopEndpoints
{
    private static readonly JsonSerializerOptions Wire = new(JsonSerializerDefaults.Web);

    /// <summary>Maps the desktop's routes onto the API group.</summary>
    public static RouteGroupBuilder MapDesktopEndpoints(this RouteGroupBuilder api)
    {
        // The companion's agent roster: agents only; collectives are listed at /collectives.
        api.MapGet("/agents", (HttpContext http, DesktopRoster roster) =>
        {
            var caller = TenantScope.Of(http.User);
            return Results.Ok(roster.All
                .Where(c => c.TenantId is null || TenantScope.CanSee(caller, c.TenantId))
                .Select(ToRosterEntry));
        });

        // The node hub's computers; "enabled" is false when no hub is configured.
        api.MapGet("/nodes", async (INodeGateway nodes, CancellationToken ct) =>
            Results.Ok(new { enabled = nodes.Enabled, nodes = await nodes.NodesAsync(ct).ConfigureAwait(false) }));

        // The live event stream: one AgentEventView per task transition, as a WebSocket text message.
        api.MapGet("/events", StreamEventsAsync);

        api.MapCompanion();
        return api.MapDesktopInspection().MapDesktopMemory().MapDesktopLibrary();
    }

    internal static AgentRosterEntry ToRosterEntry(AgentCharter c) => new(
        c.AgentId.Value, c.Role.Value, c.Objective,
        c.AllowedTools.Order(StringComparer.Ordinal).ToList(),
        c.Domains.Order(StringComparer.Ordinal).ToList(),
        c.ForbiddenActions.Order(StringComparer.Ordinal).ToList(),
        DesktopInspection.Camel(c.RiskPolicy.MaxAutonomousTier),
        DesktopInspection.ToBudgetView(c.Budget),
        JsonNamingPolicy.KebabCaseLower.ConvertName(c.DataPlacement.ToString()));

    /// <summary>
    /// Streams the hub's transitions to one WebSocket client until it closes or the app stops.
    /// A tenant-bound caller sees only its tenant's tasks (and none it cannot look up).
    /// </summary>
    private static async Task<IResult> StreamEventsAsync(HttpContext http, AgentEventHub hub,
        IServiceScopeFactory scopes, IHostApplicationLifetime lifetime)
    {
        if (!http.WebSockets.IsWebSocketRequest)
            return Results.BadRequest(new { error = "this is a WebSocket endpoint" });

        var caller = TenantScope.Of(http.User);
        using var subscription = hub.Subscribe();
        using var socket = await http.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(http.RequestAborted, lifetime.ApplicationStopping);
        // The client sends nothing; reading only notices its close.
        var reading = Task.Run(async () =>
        {
            var buffer = new byte[256];
            try
            {
                while (!(await socket.ReceiveAsync(buffer, stop.Token).ConfigureAwait(false)).CloseStatus.HasValue) { }
            }
            catch (Exception ex) when (ex is OperationCanceledException or WebSocketException) { }
            stop.Cancel();
        });
        try
        {
            await foreach (var transition in subscription.Reader.ReadAllAsync(stop.Token).ConfigureAwait(false))
            {
                var view = await ViewAsync(transition, caller, scopes, stop.Token).ConfigureAwait(false);
                if (view is null) continue;
                await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(view, Wire),
                    WebSocketMessageType.Text, endOfMessage: true, stop.Token).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or WebSocketException) { }
        if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
        {
            try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ConfigureAwait(false); }
            catch (WebSocketException) { }
        }
        await reading.ConfigureAwait(false);
        return Results.Empty;
    }

    private static async Task<AgentEventView?> ViewAsync(TaskTransition transition, string? caller,
        IServiceScopeFactory scopes, CancellationToken ct)
    {
        await using var scope = scopes.CreateAsyncScope();
        var task = await scope.ServiceProvider.GetRequiredService<ITaskLifecycleStore>()
            .GetAsync(transition.TaskId, ct).ConfigureAwait(false);
        if (caller is not null && (task is null || !TenantScope.CanSee(caller, task.TenantId)))
            return null;
        var charter = task is null ? null : await scope.ServiceProvider.GetRequiredService<ICharterStore>()
            .GetAsync(task.AssignedAgent, ct).ConfigureAwait(false);
        return new AgentEventView(
            transition.TaskId.Value, task?.AssignedAgent.Value, charter?.Role.Value ?? "agent",
            task?.ParentTaskId?.Value, task?.Goal.Description, DesktopInspection.Camel(transition.Kind),
            string.IsNullOrEmpty(transition.Detail) ? null : transition.Detail, transition.At);
    }

    /// <summary>
    /// What a model failure means to a client: when it may try again (null: not by waiting) and a
    /// category to show.
    /// </summary>
    public static (int? RetrySeconds, string Category) ModelFailure(Exception exception) => exception switch
    {
        HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden } => (null, "auth"),
        HttpRequestException { StatusCode: HttpStatusCode.TooManyRequests } => (30, "rate-limited"),
        HttpRequestException => (15, "unavailable"),
        BrokenCircuitException => (30, "circuit-open"),
        TimeoutRejectedException or TimeoutException or TaskCanceledException => (10, "timeout"),
        ContextOverflowException => (null, "context-overflow"),
        SchemaValidationException => (5, "invalid-output"),
        DataPlacementException => (null, "placement"),
        _ => (null, "error"),
    };
}
