/*
 * Contract for a runnable tool: a definition, validation and execution of a request within a
 * context, and an optional transactional handle.
 */
using System.Text.Json;

namespace AgentPlatform.Abstractions;

public interface IExecutableTool
{
    public string? ResolveResource(JsonElement arguments) => null;

    public string? ApprovalDetail(JsonElement arguments) => null;

    /// <summary>
    /// Unless a tool overrides this, reconciling reports the effect as Unknown, as an already
    /// completed task.
    /// </summary>
    public Task<EffectOutcome> ReconcileEffectAsync(ToolRequest request, CancellationToken ct) =>
        Task.FromResult(EffectOutcome.Unknown);

    ToolDefinition Definition { get; }
    Task<ToolValidationResult> ValidateAsync(ToolRequest request, ToolContext context, CancellationToken ct);
    Task<ToolExecutionResult> ExecuteAsync(ToolRequest request, ToolContext context, CancellationToken ct);
    ITransactionalExecution? Transactional { get; }
}
