using System.Text.Json;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Tools;

/// <summary>The tools an agent can reach, by name.</summary>
public interface IToolRegistry
{
    IReadOnlyList<ToolDefinition> Definitions { get; }

    bool TryGet(string toolName, out IExecutableTool tool);
}

/// <summary>A typed tool that can stage its effect, verify it, then commit or roll it back.</summary>
public interface ITransactionalAgentTool<TRequest, TResult> : IAgentTool<TRequest, TResult>
    where TRequest : class
    where TResult : class
{
    Task<PreparedAction> PrepareAsync(TRequest request, ToolContext context, CancellationToken cancellationToken);

    Task<VerificationResult> VerifyAsync(TRequest request, TResult result, PreparedAction prepared, ToolContext context, CancellationToken cancellationToken);

    Task<CommitResult> CommitAsync(PreparedAction prepared, ToolContext context, CancellationToken cancellationToken);

    Task RollbackAsync(PreparedAction prepared, ToolContext context, CancellationToken cancellationToken);
}

/// <summary>
/// Operator switches over tools: a tool turned off, for every role or for one role, is left out of
/// what agents see. Tools are on unless switched off.
/// </summary>
public sealed class ToolToggleService
{
    private readonly Lock _lock = new();
    private readonly HashSet<(string Tool, string? Role)> _disabled = [];

    /// <summary>Switches a tool on or off, for one role or (role null) for all.</summary>
    public void Set(string tool, bool enabled, string? role = null)
    {
        using (_lock.EnterScope())
        {
            _ = enabled ? _disabled.Remove((tool, role)) : _disabled.Add((tool, role));
        }
    }

    public bool IsEnabled(string tool, string role)
    {
        using (_lock.EnterScope())
        {
            return !_disabled.Contains((tool, null)) && !_disabled.Contains((tool, role));
        }
    }
}
