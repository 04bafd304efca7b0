using System.Text.Json;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Tools;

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

/// <summary>Tools switched off by the operator: for every role, or for the roles listed per tool.</summary>
public sealed class ToolToggleOptions
{
    public List<string> Disabled { get; set; } = [];

    /// <summary>Tool name to the roles it is switched off for.</summary>
    public Dictionary<string, List<string>> DisabledForRoles { get; set; } = [];
}

/// <summary>
/// Operator switches over tools: a tool turned off, for every role or for one role, is left out of
/// what agents see and refused at the gateway. Tools are on unless switched off.
/// </summary>
public sealed class ToolToggleService(ToolToggleOptions options)
{
    public bool IsEnabled(string tool, string role) =>
        !options.Disabled.Contains(tool, StringComparer.Ordinal)
        && !(options.DisabledForRoles.TryGetValue(tool, out var roles) && roles.Contains(role, StringComparer.Ordinal));
}
