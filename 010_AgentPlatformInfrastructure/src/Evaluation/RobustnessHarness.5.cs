using AgentPlatform.Abstractions;
using AgentPlatform.Infrastructure.InMemory;

namespace AgentPlatform.Infrastructure.Evaluation;

public static partial class RobustnessHarness
{
    /// <summary>A tool with a real transaction that injects a crash into the ROLLBACK itself.</summary>
    private sealed partial class RollbackFailsTool : IExecutableTool, ITransactionalExecution
    {
        public async Task RollbackAsync(ToolRequest request, CancellationToken ct)
        {
            // The hour-long delay ignores the token, so a cancelled caller still waits on it; this
            // simulates a rollback that hangs rather than failing fast.
            if (_hangBeforeCrash)
                await Task.Delay(TimeSpan.FromHours(1), CancellationToken.None).ConfigureAwait(false);
            throw new InvalidOperationException("rollback crashed (injected)");
        }
    }

    /// <summary>An in-memory checkpoint store killed once right after the effect checkpoint.</summary>
    private sealed class CrashAfterEffectCheckpointStore : ICheckpointStore
    {
        private readonly InMemoryCheckpointStore _inner = new();
        public bool Crashed { get; private set; }

        public Task SaveAsync(AgentState state, CancellationToken ct)
        {
            // Fires once, on the first save with no in-flight action after exactly one history
            // entry, which is the checkpoint that follows the first completed action; later saves
            // pass through.
            if (!Crashed && state.InFlightAction is null && state.ActionHistory.Count == 1)
            {
                Crashed = true;
                throw new InvalidOperationException("process killed (injected) before the post-action checkpoint");
            }

            return _inner.SaveAsync(state, ct);
        }

        public Task<AgentState?> GetLatestAsync(TaskId taskId, CancellationToken ct)
            => _inner.GetLatestAsync(taskId, ct);
    }

    /// <summary>Records nothing (after the action succeeded) — ADR-015's prepared residue is all internal state has.</summary>
    private sealed class UnrecordableExecutionStore : IToolExecutionStore
    {
        /// <summary>
        /// Always reports no prior result, so any lookup treats the proposal as never recorded.
        /// </summary>
        public Task<ToolExecutionResult?> GetAsync(ProposalId proposalId, CancellationToken ct)
            => Task.FromResult<ToolExecutionResult?>(null);
        public Task RecordAsync(TaskId taskId, AgentId agentId, ToolExecutionResult result, CancellationToken ct)
            => throw new InvalidOperationException("execution store unavailable (injected)");
    }

    /// <summary>A tool whose definition can be re-approved between runs (hot redefinition).</summary>
    private sealed class RedefinableTool : IExecutableTool
    {
        private int _executions;
        public RedefinableTool(ToolDefinition definition) => Definition = definition;
        public int Executions => Volatile.Read(ref _executions);
        /// <summary>
        /// Settable so a test can swap the definition between runs; ExecuteAsync reads the current
        /// Name on each call.
        /// </summary>
        public ToolDefinition Definition { get; set; }
        public ITransactionalExecution? Transactional => null;
        public Task<ToolValidationResult> ValidateAsync(ToolRequest request, ToolContext context, CancellationToken ct)
            => Task.FromResult(ToolValidationResult.Success);
        public Task<ToolExecutionResult> ExecuteAsync(ToolRequest request, ToolContext context, CancellationToken ct)
        {
            // Atomic so Executions stays exact when runs execute the tool concurrently.
            Interlocked.Increment(ref _executions);
            return Task.FromResult(new ToolExecutionResult(
                request.ProposalId, Definition.Name, true,
                Json("""{"output":"deployed"}"""), null, null, TimeSpan.Zero));
        }
    }

    /// <summary>A raw model that fails hard (either mode) after a scripted run.</summary>
    private sealed class ScriptThenFailRaw : AgentPlatform.ModelRuntime.IRawModelCompletionClient
    {
        private readonly Queue<string> _script;
        private readonly Exception _failure;
        public int Calls;

        public ScriptThenFailRaw(string id, ModelPlacement placement, IEnumerable<string> script, Exception failure)
        {
            _failure = failure;
            _script = new Queue<string>(script);
            Descriptor = new ModelDescriptor(new ModelId(id), "fake", placement,
                new HashSet<ModelCapability> { ModelCapability.TextGeneration }, 131_072, QuantizationMode.Q4_K_M);
        }

        public ModelDescriptor Descriptor { get; }

        public Task<AgentPlatform.ModelRuntime.RawModelCompletion> CompleteAsync(
            AgentPlatform.ModelRuntime.RawModelPrompt prompt, CancellationToken cancellationToken)
        {
            // Counts every call, including failed ones, with an atomic increment.
            Interlocked.Increment(ref Calls);
            // The queue is not thread-safe, so the count check and dequeue share one lock;
            // concurrent callers each take a distinct script entry.
            lock (_script)
            {
                if (_script.Count > 0)
                    return Task.FromResult(new AgentPlatform.ModelRuntime.RawModelCompletion(
                        _script.Dequeue(), 1, 1, TimeSpan.Zero));
            }

            // Thrown outside the lock once the script is exhausted, so every call after the
            // scripted run fails the same way.
            throw _failure;
        }
    }

    /// <summary>A central model whose every call blocks until released — for the graceful-drain test.</summary>
    private sealed class BarrierModel : IStructuredModelClient
    {
        /// <summary>
        /// Continuations run asynchronously so the releasing caller does not run every waiter's
        /// continuation inline inside TrySetResult.
        /// </summary>
        private readonly TaskCompletionSource _gate = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private int _arrived;
        private readonly int _parties;
        private readonly Func<AgentDecision> _decision;

        public BarrierModel(int parties, Func<AgentDecision> decision)
        {
            _parties = parties;
            _decision = decision;
        }

        public async Task<StructuredModelResponse<T>> GenerateAsync<T>(ModelRequest request, CancellationToken cancellationToken)
            where T : class
        {
            var usage = new ModelUsage(new ModelId("local/harness"), null, 100, 50, TimeSpan.FromMilliseconds(1), 0);
            var n = Interlocked.Increment(ref _arrived);
            // Calls beyond the party count answer with Finish() at once instead of waiting on a
            // gate that has already opened.
            if (n > _parties) // extra agents faulting out must not deadlock the barrier
                return new StructuredModelResponse<T>((T)(object)Finish(), usage);
            // The caller that brings the count to exactly the party count opens the gate; every
            // earlier caller is parked on it, so no call returns until that many have arrived.
            if (n == _parties) _gate.TrySetResult(); // release the herd
            await _gate.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
            return new StructuredModelResponse<T>((T)(object)_decision(), usage);
        }
    }
}
