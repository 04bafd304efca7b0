using System.Net;
using AgentPlatform.ModelRuntime;
using Polly.CircuitBreaker;
using Polly.Timeout;

namespace AgentPlatform.Api.Desktop;

/// <summary>The desktop client's API, and how a model failure is told to it.</summary>
public static class DesktopEndpoints
{
    /// <summary>Maps the desktop's routes onto the API group.</summary>
    public static RouteGroupBuilder MapDesktopEndpoints(this RouteGroupBuilder api) =>
        api.MapDesktopInspection().MapDesktopMemory().MapDesktopLibrary();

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
