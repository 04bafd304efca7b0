/*
 * Wraps a strongly typed agent tool so it can be dispatched through the untyped tool interfaces.
 * Every entry point first turns the JSON arguments into TRequest with ParseRequest, which uses
 * strict JSON options and turns bad input into a coded Result instead of throwing. ExecuteAsync
 * runs the tool under the definition's timeout and serializes the typed result back to JSON. It
 * caps the reported trust at the adapter's configured level. When the wrapped tool is
 * transactional, a nested adapter exposes its prepare, verify, commit and rollback phases, each
 * under the same timeout.
 */
using System.Text.Json;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Tools;

public class TypedToolAdapter<TRequest, TResult> : IExecutableTool, IToolArgumentCheck
    where TRequest : class where TResult : class
{
    private readonly IAgentTool<TRequest, TResult> _tool;
    /// <summary>
    /// Ceiling for the trust reported on results; a result's own declared trust can only replace it
    /// when lower.
    /// </summary>
    private readonly TrustLevel _outputTrust;
    private readonly TimeProvider _timeProvider;

    public TypedToolAdapter(IAgentTool<TRequest, TResult> tool, TrustLevel outputTrust, TimeProvider timeProvider)
    {
        _tool = tool;
        _outputTrust = outputTrust;
        _timeProvider = timeProvider;
        // Stays null for tools that don't implement the transactional interface, so callers can
        // test this property to choose the two-phase path.
        Transactional = tool is ITransactionalAgentTool<TRequest, TResult> t ? new TransactionalAdapter(this, t) : null;
    }

    public ToolDefinition Definition => _tool.Definition;

    public ITransactionalExecution? Transactional { get; }

    private sealed class TransactionalAdapter(TypedToolAdapter<TRequest, TResult> owner, ITransactionalAgentTool<TRequest, TResult> tool) : ITransactionalExecution
    {
        public async Task<PreparedAction> PrepareAsync(ToolRequest request, ToolContext context, CancellationToken ct)
        {
            // Prepare has no failure result shape, so unparseable arguments throw here rather than
            // returning a coded error.
            var parsed = Require(owner.ParseRequest(request));
            using var timeout = owner.LinkTimeout(ct);
            return await tool.PrepareAsync(parsed, context, timeout.Token).ConfigureAwait(false);
        }

        public async Task<VerificationResult> VerifyAsync(ToolRequest request, ToolExecutionResult result, PreparedAction prepared, ToolContext context, CancellationToken ct)
        {
            var parsed = Require(owner.ParseRequest(request));
            // Round-trips the stored JSON output back to TResult with the standard options; a
            // missing output or a JSON null both reach the failure below.
            var typed = result.Output is { } output ? JsonSerializer.Deserialize<TResult>(output, PlatformJson.Standard) : null;
            if (typed is null)
            {
                return VerificationResult.Fail(owner.Definition.Name, "no typed result available to verify");
            }

            using var timeout = owner.LinkTimeout(ct);
            return await tool.VerifyAsync(parsed, typed, prepared, context, timeout.Token).ConfigureAwait(false);
        }

        public async Task<CommitResult> CommitAsync(PreparedAction prepared, ToolContext context, CancellationToken ct)
        {
            using var timeout = owner.LinkTimeout(ct);
            return await tool.CommitAsync(prepared, context, timeout.Token).ConfigureAwait(false);
        }

        public async Task RollbackAsync(PreparedAction prepared, ToolContext context, CancellationToken ct)
        {
            using var timeout = owner.LinkTimeout(ct);
            await tool.RollbackAsync(prepared, context, timeout.Token).ConfigureAwait(false);
        }

        /// <summary>
        /// Shared by prepare and verify; the message embeds the parse Result's error.
        /// </summary>
        private static TRequest Require(Result<TRequest> parsed) =>
            parsed.IsSuccess ? parsed.Value : throw new InvalidOperationException($"Arguments failed to parse: {parsed.Error}");
    }

    public string? ResolveResource(JsonElement arguments)
    {
        // Only Arguments is read by ParseRequest, so the proposal id and the last field are left
        // as placeholders.
        var request = new ToolRequest(default, Definition.Name, arguments, string.Empty);
        var parsedArgs = ParseRequest(request);
        return parsedArgs.IsSuccess ? _tool.ResolveResource(parsedArgs.Value) : null;
    }

    public string? ApprovalDetail(JsonElement arguments)
    {
        var request = new ToolRequest(default, Definition.Name, arguments, string.Empty);
        var parsedArgs = ParseRequest(request);
        return parsedArgs.IsSuccess ? _tool.ApprovalDetail(parsedArgs.Value) : null;
    }

    public string? ArgumentError(JsonElement arguments)
    {
        var request = new ToolRequest(default, Definition.Name, arguments, string.Empty);
        var parsedArgs = ParseRequest(request);
        // Null means the arguments parsed; otherwise the parser's message is returned for display.
        return parsedArgs.IsSuccess ? null : parsedArgs.Error.Message;
    }

    public Task<EffectOutcome> ReconcileEffectAsync(ToolRequest request, CancellationToken ct)
    {
        var parsedRequest = ParseRequest(request);
        // Unparseable arguments report Unknown instead of throwing, since no typed request exists
        // to reconcile against.
        return parsedRequest.IsSuccess
            ? _tool.ReconcileEffectAsync(parsedRequest.Value, request.ProposalId, ct)
            : Task.FromResult(EffectOutcome.Unknown);
    }

    public async Task<ToolValidationResult> ValidateAsync(ToolRequest request,
        ToolContext context, CancellationToken ct)
    {
        var parsedRequest = ParseRequest(request);
        if (!parsedRequest.IsSuccess)
        {
            // Parse errors are reported under the "arguments" field name, ahead of any
            // tool-specific validation.
            return ToolValidationResult.Failure(new ToolValidationError("arguments", parsedRequest.Error.Message));
        }

        return await _tool.ValidateAsync(parsedRequest.Value, context, ct).ConfigureAwait(false);
    }

    public async Task<ToolExecutionResult> ExecuteAsync(ToolRequest request, ToolContext context,
        CancellationToken ct)
    {
        var parsedRequest = ParseRequest(request);
        if (!parsedRequest.IsSuccess)
        {
            // Elapsed time is zero because the tool never ran.
            return ToolExecutionResult.Failure(request.ProposalId, Definition.Name, "tool.arguments_invalid",
                parsedRequest.Error.Message, TimeSpan.Zero);
        }

        // Taken after parsing, so the reported duration covers only the tool call and
        // serialization.
        var started = _timeProvider.GetTimestamp();

        // Linked so that either the caller's token or the definition timeout cancels the tool
        // call.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(Definition.Timeout);
        try
        {
            var result = await _tool.ExecuteAsync(parsedRequest.Value, context, timeout.Token).ConfigureAwait(false);
            var json = JsonSerializer.SerializeToElement(result, PlatformJson.Standard);
            // Trust is the lesser of the emitted and configured TrustLevel values. For example,
            // with a configured level above what a ToolOutputMap declares, the declared level is
            // used; with none declared, the configured level stands.
            return new ToolExecutionResult(request.ProposalId, Definition.Name, true, json, null, null,
                _timeProvider.GetElapsedTime(started), (result as IToolOutputArtifact)?.OutputArtifact,
                (result as IToolOutputTrust)?.OutputTrust is { } emitted && emitted < _outputTrust ? emitted : _outputTrust);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter makes this branch handle only the adapter's own timeout; if the caller's
            // token was cancelled, the exception propagates unchanged.
            return ToolExecutionResult.Failure(request.ProposalId, Definition.Name, "tool.timeout",
                $"tool exceeded its {Definition.Timeout} timeout", _timeProvider.GetElapsedTime(started));
        }
        catch (ToolExecutionException ex)
        {
            // Only this exception type becomes a coded failure; any other exception escapes to the
            // caller.
            return ToolExecutionResult.Failure(request.ProposalId, Definition.Name, ex.Code, ex.Message,
                _timeProvider.GetElapsedTime(started));
        }
    }

    /// <summary>
    /// The caller owns the returned source and must dispose it, as each transactional phase does
    /// with using.
    /// </summary>
    internal CancellationTokenSource LinkTimeout(CancellationToken ct)
    {
        var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(Definition.Timeout);
        return timeout;
    }

    internal Result<TRequest> ParseRequest(ToolRequest request)
    {
        try
        {
            // A JSON null literal deserializes to null rather than throwing, which the check below
            // reports separately from malformed input.
            var parsed = JsonSerializer.Deserialize<TRequest>(request.Arguments, PlatformJson.Strict);
            return parsed is null
                ? Result<TRequest>.Failure("tool.arguments_null", "arguments must be a JSON object")
                : Result<TRequest>.Success(parsed);
        }
        catch (JsonException ex)
        {
            // Type mismatches and other deserialization errors surface as JsonException and keep
            // its message.
            return Result<TRequest>.Failure("tool.arguments_invalid", ex.Message);
        }
    }
}
