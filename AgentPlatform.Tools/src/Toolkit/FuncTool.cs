using System.Text.Json;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// A tool over a delegate, for hosts and tests that need a tool without a type of its own: the
/// delegate gets the raw arguments and returns text, which comes back as <c>{"output": text}</c>.
/// Reading operations (read, observe, analyze, validate, simulate) declare no side effect; any
/// other declares a local one. The output is <see cref="TrustLevel.Derived"/>: host code computed
/// it, and it is data, never instructions.
/// </summary>
public sealed class FuncTool : IExecutableTool
{
    private static readonly JsonElement RequestSchema = JsonDocument.Parse("""{"type":"object"}""").RootElement.Clone();

    private static readonly JsonElement ResponseSchema =
        JsonDocument.Parse("""{"type":"object","properties":{"output":{"type":"string"}}}""").RootElement.Clone();

    private readonly Func<JsonElement, CancellationToken, Task<string>> _execute;
    private readonly TimeProvider _time = TimeProvider.System;

    /// <param name="name">The tool name.</param>
    /// <param name="operation">What the tool does, as the policy sees it.</param>
    /// <param name="resourceScope">The resource pattern it may touch, e.g. <c>res/*</c>.</param>
    /// <param name="execute">Runs one call: the raw arguments in, the output text back; a
    /// <see cref="ToolExecutionException"/> becomes a failed result with its code.</param>
    public FuncTool(string name, ToolOperation operation, string resourceScope, Func<JsonElement, CancellationToken, Task<string>> execute)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(execute);
        var reads = operation is ToolOperation.Read or ToolOperation.Observe or ToolOperation.Analyze
            or ToolOperation.Validate or ToolOperation.Simulate;
        Definition = new ToolDefinition(
            name, $"{name} ({operation}) on {resourceScope}", operation, RequestSchema, ResponseSchema,
            [reads ? SideEffectKind.None : SideEffectKind.Local], reads, TimeSpan.FromSeconds(30), 120, resourceScope,
            reads ? RiskTier.ReadOnly : RiskTier.ReversibleWrite);
        _execute = execute;
    }

    public ToolDefinition Definition { get; }

    public ITransactionalExecution? Transactional => null;

    public Task<ToolValidationResult> ValidateAsync(ToolRequest request, ToolContext context, CancellationToken ct) =>
        Task.FromResult(ToolValidationResult.Success);

    public async Task<ToolExecutionResult> ExecuteAsync(ToolRequest request, ToolContext context, CancellationToken ct)
    {
        var started = _time.GetTimestamp();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(Definition.Timeout);
        try
        {
            var text = await _execute(request.Arguments, timeout.Token).ConfigureAwait(false);
            var output = JsonSerializer.SerializeToElement(new Dictionary<string, string> { ["output"] = text ?? string.Empty });
            return new ToolExecutionResult(request.ProposalId, Definition.Name, true, output, null, null,
                _time.GetElapsedTime(started), null, TrustLevel.Derived);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return ToolExecutionResult.Failure(request.ProposalId, Definition.Name, "tool.timeout",
                $"tool exceeded its {Definition.Timeout} timeout", _time.GetElapsedTime(started));
        }
        catch (ToolExecutionException ex)
        {
            return ToolExecutionResult.Failure(request.ProposalId, Definition.Name, ex.Code, ex.Message, _time.GetElapsedTime(started));
        }
    }
}
