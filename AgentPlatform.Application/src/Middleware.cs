using AgentPlatform.Abstractions;
using Microsoft.Extensions.Logging;

namespace AgentPlatform.Application;

/// <summary>
/// Optional observe-only (and one veto) hooks around every model call and
/// tool execution. All members have no-op defaults so an implementation
/// opts into only the calls it cares about.
/// </summary>
public interface IAgentMiddleware
{
    /// <summary>Fires before each model call.</summary>
    Task OnModelCallAsync(ModelRequest request, CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>Fires after each decision or failure is observed.</summary>
    Task OnModelResponseAsync(
        ModelRequest request,
        AgentDecision decision,
        CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// The only middleware method that may veto execution. Returning a non-null
    /// <see cref="Error"/> blocks the action — deliberately not part of the
    /// observe-only methods above.
    /// </summary>
    Task<Error?> OnToolExecuteAsync(AgentActionProposal proposal, CancellationToken cancellationToken)
        => Task.FromResult<Error?>(null);

    /// <summary>Fires after execution with the observed result.</summary>
    Task OnToolResultAsync(
        AgentActionProposal proposal,
        AgentActionResult result,
        CancellationToken cancellationToken) => Task.CompletedTask;
}

/// <summary>
/// Fault isolation as a standalone mechanism, applied independently by each
/// dispatcher (execution, model adapters) rather than trusting a sibling
/// dispatcher's wrapping — a middleware fault must never fail, retry, or
/// silently skip execution.
/// </summary>
public static class MiddlewareInvoker
{
    /// <summary>
    /// Runs an observer hook. A throw is contained (and logged at Warning);
    /// cancellation still propagates so a caller's own timeout/abort is not
    /// swallowed.
    /// </summary>
    public static async Task InvokeObserverAsync(Func<Task> hook, ILogger? logger = null)
    {
        // The hook delegate is invoked inside the try, so a synchronous throw before its first
        // await is contained the same way as a faulted task.
        try
        {
            await hook().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Rethrown untouched so a caller's timeout or abort still ends the operation instead
            // of being logged as a middleware fault.
            throw;
        }
        catch (Exception exception)
        {
            // The logger is optional; with none supplied the fault is dropped without a trace.
            logger?.LogWarning(exception, "Middleware observer hook raised; ignored.");
        }
    }

    /// <summary>
    /// Runs a veto hook. A throwing middleware is logged <b>and ignored</b>
    /// (fails open for that hook) — fault isolation means a middleware
    /// bug must never be able to turn a passing hook into a hard execution
    /// refusal. Cancellation still propagates.
    /// </summary>
    public static async Task<Error?> InvokeVetoAsync(Func<Task<Error?>> hook, ILogger? logger = null)
    {
        try
        {
            // Awaited here, not returned as a bare task, so a fault from the hook's task is caught
            // by this try.
            return await hook().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is the one exception a veto hook may let escape; anything else must not
            // become a refusal.
            throw;
        }
        catch (Exception exception)
        {
            logger?.LogWarning(exception, "Middleware veto hook raised; ignored.");
            // Null means "no veto", so a faulting hook lets the action proceed as if it had
            // passed.
            return null;
        }
    }
}
