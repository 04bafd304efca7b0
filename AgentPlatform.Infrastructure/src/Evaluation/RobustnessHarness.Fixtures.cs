using System.Net;
using System.Text.Json;
using AgentPlatform.Abstractions;
using AgentPlatform.Infrastructure.InMemory;

namespace AgentPlatform.Infrastructure.Evaluation;

public static partial class RobustnessHarness
{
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
                Json("""{"output":"deployed"}"""), null, null, TimeSpan.Zero, null, TrustLevel.Derived));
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

        public BarrierModel(int participants, Func<AgentDecision> decision)
        {
            _parties = participants;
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

    /// <summary>An argument given explicitly, even when its value is the default one.</summary>
    internal sealed record Arg<T>(T Value);

    /// <summary>The runtime's loop and stagnation thresholds; the defaults are the runtime's own.</summary>
    internal sealed record LoopGuard(int RepetitionThreshold = 3, int Window = 8, int MaxStagnantSteps = 4);

    /// <summary>A goal a run is judged against: met once a successful action's outcome contains <paramref name="Expectation"/>.</summary>
    internal sealed record GoalContract(string Description, string Expectation) : IGoalSatisfactionVerifier
    {
        public Task<GoalSatisfaction> VerifyAsync(AgentTask task, AgentState state, CancellationToken cancellationToken) =>
            Task.FromResult(state.ActionHistory.Any(a => a.Succeeded && a.Outcome.Contains(Expectation, StringComparison.Ordinal))
                ? GoalSatisfaction.Yes($"{Description}: '{Expectation}' observed")
                : GoalSatisfaction.No($"{Description}: '{Expectation}' not observed yet"));
    }

    /// <summary>A fresh temporary directory, deleted on dispose.</summary>
    internal sealed class TestDir : IDisposable
    {
        public string Path { get; } = Directory.CreateDirectory(
            System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"harness-{Guid.NewGuid():N}")).FullName;

        public void Dispose()
        {
            try { Directory.Delete(Path, recursive: true); }
            catch (IOException) { /* a file still open is left for the OS to clean */ }
        }
    }

    /// <summary>
    /// Checkpoints as files, each stamped with the schema version that wrote it. One from a newer
    /// schema is refused rather than read as if it were this one.
    /// </summary>
    internal sealed class MachineCheckpointStore(string directory) : ICheckpointStore
    {
        public const int SchemaVersion = 1;

        /// <summary>How a run of a task resumes: from nothing, from the saved state, or not at all.</summary>
        public abstract record Resume
        {
            public sealed record Fresh : Resume;
            public sealed record Continue(AgentState State) : Resume;
            public sealed record Refused(string Reason) : Resume;
            public sealed record OtherTask : Resume;
        }

        private sealed record Stamped(int SchemaVersion, AgentState State);

        private string FileOf(TaskId taskId) => System.IO.Path.Combine(directory, $"{taskId.Value:N}.json");

        public void Write(AgentState state, int schemaVersion) =>
            File.WriteAllText(FileOf(state.TaskId), JsonSerializer.Serialize(new Stamped(schemaVersion, state), PlatformJson.Standard));

        public Task SaveAsync(AgentState state, CancellationToken ct)
        {
            Write(state, SchemaVersion);
            return Task.CompletedTask;
        }

        /// <summary>Throws <see cref="NotSupportedException"/> for a checkpoint this schema cannot read.</summary>
        public async Task<AgentState?> GetLatestAsync(TaskId taskId, CancellationToken ct) =>
            await ResumeAsync(taskId, null, ct).ConfigureAwait(false) switch
            {
                Resume.Continue resume => resume.State,
                Resume.Refused refused => throw new NotSupportedException(refused.Reason),
                _ => null,
            };

        public async Task<Resume> ResumeAsync(TaskId taskId, AgentTask? task, CancellationToken ct)
        {
            if (!File.Exists(FileOf(taskId))) return new Resume.Fresh();
            var stamped = JsonSerializer.Deserialize<Stamped>(await File.ReadAllTextAsync(FileOf(taskId), ct).ConfigureAwait(false), PlatformJson.Standard)!;
            if (stamped.SchemaVersion > SchemaVersion)
                return new Resume.Refused($"checkpoint schema v{stamped.SchemaVersion} is newer than this runtime's v{SchemaVersion}");
            return task is not null && task.AssignedAgent != stamped.State.AgentId ? new Resume.OtherTask() : new Resume.Continue(stamped.State);
        }
    }

    /// <summary>A store in <paramref name="dir"/> holding a checkpoint of <see cref="NewTask()"/>, stamped with <paramref name="schemaVersion"/>.</summary>
    static MachineCheckpointStore MakeV1Checkpoint(TestDir dir, int stepsCompleted = 0, int schemaVersion = MachineCheckpointStore.SchemaVersion)
    {
        var store = new MachineCheckpointStore(dir.Path);
        store.Write(AgentState.Initial(Agent, HarnessTaskId, DateTimeOffset.UtcNow) with { StepCount = stepsCompleted, Version = 1 }, schemaVersion);
        return store;
    }

    /// <summary>A directory symbolic link at <paramref name="link"/> pointing to <paramref name="target"/>.</summary>
    static void MakeDirectoryLink(string link, string target) => Directory.CreateSymbolicLink(link, target);

    /// <summary>A 200 text/plain answer carrying <paramref name="text"/>.</summary>
    static HttpResponseMessage Response(string text) =>
        new(HttpStatusCode.OK) { Content = new StringContent(text, System.Text.Encoding.UTF8, "text/plain") };

    /// <summary>
    /// One run on a local model that serves <paramref name="script"/> and then fails as an outage,
    /// beside a central model: the charter's placement and the hr-lookup tool's output placement as
    /// given. Returns the central model's calls and the run's status.
    /// </summary>
    static async Task<(int, RunStatus)> PlacementRoundAsync(
        DataPlacement charterPlacement, DataPlacement outputPlacement, IEnumerable<AgentDecision> script)
    {
        var (client, central) = LocalThenCentral(script,
            new HttpRequestException("HTTP 503 (injected)", null, HttpStatusCode.ServiceUnavailable));
        var tool = new CountingTool("hr-lookup");
        tool.Definition = tool.Definition with { OutputPlacement = outputPlacement };
        await using var p = await Platform.CreateAsync(client,
            Charter(["hr-lookup"]) with { DataPlacement = charterPlacement }, [tool]);
        var result = await p.RunAsync(AgentGoal.Simple("look up employee 7"));
        return (central.Calls, result.Status);
    }
}
