/*
 * Drives the task orchestrator, graph workflow, orchestration patterns, handoff coordinator and
 * A2A server handler against in-memory doubles declared at the end of the file. Each test builds a
 * ScriptedRuntime whose delegate picks the run result for every task and records each task it
 * receives, so assertions can check both outcomes and which agents were invoked.
 * FakeLifecycleStore keeps a task, status and attempt count per id and throws on a cancelled
 * token. FakeTransitionStore keeps an append-ordered log, and ManualClock lets the circuit-breaker
 * test advance time by hand.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using AgentPlatform.Abstractions;
using AgentPlatform.Orchestration;
using AgentPlatform.Tools.A2A;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace AgentPlatform.Tests;

/// <summary>
/// 007 orchestration (durable orchestrator, graph workflow, patterns, handoffs) and the 005 A2A
/// server handler, all over a scripted agent runtime.
/// </summary>
public sealed class OrchestrationTests
{
    /// <summary>
    /// Default agent for tasks that name none. Because FindByIdempotencyKeyAsync matches on agent
    /// as well as key, tasks built without an agent all compete for the same keys.
    /// </summary>
    private static readonly AgentId Agent = AgentId.New();

    /// <summary>
    /// Builds a task with a one-line goal, no parent and the current time. Key and tenant pass
    /// straight through, so a null key gives a task with no idempotency key.
    /// </summary>
    private static AgentTask NewTask(string? key = null, string? tenant = null, AgentId? agent = null) =>
        new(TaskId.New(), agent ?? Agent, AgentGoal.Simple("do the thing"), null, DateTimeOffset.UtcNow,
            IdempotencyKey: key, TenantId: tenant);

    /// <summary>
    /// Wraps a status and summary into a run result for the task's id. The remaining counts and the
    /// zero usage are fixed and are not asserted in this file.
    /// </summary>
    private static AgentRunResult Run(AgentTask task, RunStatus status, string summary = "ok") =>
        new(task.Id, status, summary, 1, 0, ModelUsageTotals.Zero);

    /// <summary>
    /// Without a clock the orchestrator reads system time, and without options it gets defaults
    /// wrapped by Options.Create. Its logger discards output, so failures show only through
    /// exceptions, store state and the transition log.
    /// </summary>
    private static DurableTaskOrchestrator Orchestrator(
        ILocalAgentRuntime runtime, ITaskLifecycleStore store, ITaskTransitionStore transitions,
        TimeProvider? clock = null, OrchestrationOptions? options = null, bool sharedCircuit = false) =>
        new(runtime, store, transitions, clock ?? TimeProvider.System,
            Options.Create(options ?? new OrchestrationOptions()), NullLogger<DurableTaskOrchestrator>.Instance,
            // Each test gets its own breaker state unless it checks the process-wide default.
            sharedCircuit ? null : new OrchestrationCircuitState());

    /// <summary>
    /// Charter that differs between agents only in id, role and objective. The handoff tool name
    /// sits in the second string set and the other sets are empty. The A2A test reads the role and
    /// objective back as the card's name and description.
    /// </summary>
    private static AgentCharter Charter(AgentId agent, string role, string objective = "test") =>
        new(agent, new AgentRole(role), objective, new HashSet<string>(), new HashSet<string> { HandoffCoordinator.HandoffToolName },
            new HashSet<string>(), [], ResourceBudget.Default, RiskPolicy.Conservative,
            new MemoryScope(MemoryScopeKind.AgentOnly, MemoryScopeKind.AgentOnly, new HashSet<MemoryKind>()),
            new WorkspaceScope(AccessScope.None));

    /// <summary>
    /// Accepting covers three cases: a new key stores a Pending task, a repeated tenant and key
    /// pair aliases the first task, and re-accepting a known id resets or keeps its status.
    /// </summary>
    [Fact]
    public async Task Accept_is_idempotent_per_tenant_scoped_key()
    {
        var store = new FakeLifecycleStore();
        // Only AcceptAsync is exercised here, so the runtime's script is never called.
        var orchestrator = Orchestrator(new ScriptedRuntime((t, _) => Task.FromResult(Run(t, RunStatus.Completed))), store, new FakeTransitionStore());

        var first = NewTask(key: "order-42", tenant: "acme");
        // A new key returns the submitted task's own id rather than a generated one.
        var firstId = await orchestrator.AcceptAsync(first, CancellationToken.None);
        Assert.Equal(first.Id, firstId);
        Assert.Equal(AgentTaskStatus.Pending, await store.GetStatusAsync(firstId, CancellationToken.None));
        // The stored key is the tenant-scoped one.
        Assert.Equal(DurableTaskOrchestrator.TenantScopedKey("acme", "order-42"), (await store.GetAsync(firstId, CancellationToken.None))!.IdempotencyKey);

        // A second submission with the same tenant and key (a new task id) aliases the first.
        var duplicate = NewTask(key: "order-42", tenant: "acme");
        // The duplicate gets the first task's id back, and its own id is never written to the
        // store.
        Assert.Equal(firstId, await orchestrator.AcceptAsync(duplicate, CancellationToken.None));
        Assert.Null(await store.GetStatusAsync(duplicate.Id, CancellationToken.None));

        // The same raw key from another tenant is a different task.
        var otherTenant = NewTask(key: "order-42", tenant: "globex");
        // The raw key is equal but the tenant differs, so the scoped keys differ and a new task is
        // stored.
        Assert.Equal(otherTenant.Id, await orchestrator.AcceptAsync(otherTenant, CancellationToken.None));

        // Re-accepting a known task by id re-queues a non-terminal one and leaves a terminal one alone.
        await store.SetStatusAsync(firstId, AgentTaskStatus.Running, CancellationToken.None);
        // A Running task that is accepted again goes back to Pending, so a worker can pick it up
        // again.
        Assert.Equal(firstId, await orchestrator.AcceptAsync(first, CancellationToken.None));
        Assert.Equal(AgentTaskStatus.Pending, await store.GetStatusAsync(firstId, CancellationToken.None));
        await store.SetStatusAsync(firstId, AgentTaskStatus.Completed, CancellationToken.None);
        await orchestrator.AcceptAsync(first, CancellationToken.None);
        Assert.Equal(AgentTaskStatus.Completed, await store.GetStatusAsync(firstId, CancellationToken.None));
        // Only the first task and the other tenant's task were stored. The duplicate and the
        // re-accepts added no rows.
        Assert.Equal(2, store.Count);
    }

    /// <summary>
    /// Maps each run outcome to its stored status. Two names differ across the mapping:
    /// RejectedByPolicy becomes Blocked and WaitingForApproval becomes AwaitingApproval.
    /// </summary>
    [Theory]
    [InlineData(RunStatus.Completed, AgentTaskStatus.Completed)]
    [InlineData(RunStatus.RejectedByPolicy, AgentTaskStatus.Blocked)]
    [InlineData(RunStatus.WaitingForApproval, AgentTaskStatus.AwaitingApproval)]
    [InlineData(RunStatus.Failed, AgentTaskStatus.Failed)]
    [InlineData(RunStatus.Cancelled, AgentTaskStatus.Cancelled)]
    public async Task Execute_maps_run_status_to_stored_task_status(RunStatus run, AgentTaskStatus expected)
    {
        var store = new FakeLifecycleStore();
        // The script reads the store from inside the run, capturing the status the orchestrator
        // wrote before calling the runtime.
        AgentTaskStatus? seenWhileRunning = null;
        var runtime = new ScriptedRuntime(async (t, ct) =>
        {
            seenWhileRunning = await store.GetStatusAsync(t.Id, ct);
            return Run(t, run);
        });
        var orchestrator = Orchestrator(runtime, store, new FakeTransitionStore());
        var task = NewTask();
        await orchestrator.AcceptAsync(task, CancellationToken.None);
        // A freshly accepted Pending task is eligible to run.
        Assert.True(await orchestrator.ShouldExecuteAsync(task, task.Id, CancellationToken.None));

        var result = await orchestrator.ExecuteAsync(task, CancellationToken.None);

        Assert.Equal(run, result.Status);
        // The task is already marked Running while the runtime works, which is why a crash leaves
        // it Running.
        Assert.Equal(AgentTaskStatus.Running, seenWhileRunning);
        Assert.Equal(expected, await store.GetStatusAsync(task.Id, CancellationToken.None));
        // One ExecuteAsync counts exactly one attempt, whatever the outcome.
        Assert.Equal(1, store.AttemptsOf(task.Id));
        // The expectation comes from IsTerminal itself, so this holds for whatever statuses that
        // method classes as terminal.
        Assert.Equal(!DurableTaskOrchestrator.IsTerminal(expected), await orchestrator.ShouldExecuteAsync(task, task.Id, CancellationToken.None));
    }

    [Fact]
    public async Task Failing_run_is_retried_then_dead_lettered_after_max_attempts()
    {
        var store = new FakeLifecycleStore();
        var transitions = new FakeTransitionStore();
        // Every attempt throws, so the only way out is the attempt limit.
        var runtime = new ScriptedRuntime((_, _) => throw new InvalidOperationException("model unavailable"));
        // A threshold of 100 keeps the breaker shut through three failures, so every attempt
        // reaches the runtime instead of being deferred.
        var orchestrator = Orchestrator(runtime, store, transitions, options: new OrchestrationOptions { MaxAttempts = 3, CircuitBreakerThreshold = 100 });
        var task = NewTask();
        await orchestrator.AcceptAsync(task, CancellationToken.None);

        // The first two failures return the task to Pending with 1 and then 2 attempts counted.
        // The exception still reaches the caller each time.
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            await Assert.ThrowsAsync<InvalidOperationException>(() => orchestrator.ExecuteAsync(task, CancellationToken.None));
            Assert.Equal(AgentTaskStatus.Pending, await store.GetStatusAsync(task.Id, CancellationToken.None));
            Assert.Equal(attempt, store.AttemptsOf(task.Id));
        }

        // The third failure reaches MaxAttempts of 3, so the task is dead-lettered instead of
        // requeued.
        await Assert.ThrowsAsync<InvalidOperationException>(() => orchestrator.ExecuteAsync(task, CancellationToken.None));
        Assert.Equal(AgentTaskStatus.DeadLettered, await store.GetStatusAsync(task.Id, CancellationToken.None));
        // The runtime records a task before running its script, so all three throwing attempts are
        // counted.
        Assert.Equal(3, runtime.Tasks.Count);
        Assert.False(await orchestrator.ShouldExecuteAsync(task, task.Id, CancellationToken.None));

        // The log holds one entry per attempt: two Retried, then Failed for the last one.
        var kinds = (await transitions.GetAsync(task.Id, CancellationToken.None)).Select(t => t.Kind).ToArray();
        Assert.Equal([TaskTransitionKind.Retried, TaskTransitionKind.Retried, TaskTransitionKind.Failed], kinds);

        // The caller schedules retries with the capped exponential backoff.
        Assert.Equal(TimeSpan.FromSeconds(2), orchestrator.BackoffFor(1));
        Assert.Equal(TimeSpan.FromSeconds(8), orchestrator.BackoffFor(3));
        Assert.Equal(TimeSpan.FromMinutes(2), orchestrator.BackoffFor(30));
    }

    [Fact]
    public async Task A_stopped_caller_leaves_the_task_running_to_be_resumed()
    {
        // The store honours its token as a database would: a cancelled token throws.
        var store = new FakeLifecycleStore();
        // The script cancels the caller's source and then checks its own token. The test expects
        // OperationCanceledException, so it relies on the runtime's token reflecting the caller's
        // cancellation. Otherwise the "unreachable" exception would surface.
        using var cts = new CancellationTokenSource();
        var runtime = new ScriptedRuntime((_, ct) =>
        {
            cts.Cancel();
            ct.ThrowIfCancellationRequested();
            throw new InvalidOperationException("unreachable");
        });
        var orchestrator = Orchestrator(runtime, store, new FakeTransitionStore());
        var task = NewTask();
        await orchestrator.AcceptAsync(task, CancellationToken.None);

        // ThrowsAny also accepts TaskCanceledException and other derived types.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => orchestrator.ExecuteAsync(task, cts.Token));

        // No outcome was recorded, so the status written before the run stays Running and
        // ShouldExecuteAsync still says the task can be resumed.
        Assert.Equal(AgentTaskStatus.Running, await store.GetStatusAsync(task.Id, CancellationToken.None));
        Assert.True(await orchestrator.ShouldExecuteAsync(task, task.Id, CancellationToken.None));
    }

    [Fact]
    public async Task Circuit_breaker_opens_across_orchestrator_scopes()
    {
        // No state is injected, as when DI builds one scoped orchestrator per task: the breaker
        // must still count failures across the instances.
        var clock = new ManualClock(DateTimeOffset.Parse("2025-01-01T00:00:00Z"));
        // Two failures open the breaker for 30 seconds. MaxAttempts of 10 stops those failures
        // from dead-lettering the tasks.
        var options = new OrchestrationOptions { MaxAttempts = 10, CircuitBreakerThreshold = 2, CircuitBreakerCooldown = TimeSpan.FromSeconds(30) };
        var store = new FakeLifecycleStore();
        var failing = new ScriptedRuntime((_, _) => throw new InvalidOperationException("boom"));
        var healthy = new ScriptedRuntime((t, _) => Task.FromResult(Run(t, RunStatus.Completed)));

        // Two failures, each in its own scope (its own orchestrator instance).
        for (var scope = 0; scope < 2; scope++)
        {
            var task = NewTask();
            // With sharedCircuit, no state object is passed, so every instance built this way
            // counts into the same process-wide breaker.
            var orchestrator = Orchestrator(failing, store, new FakeTransitionStore(), clock, options, sharedCircuit: true);
            await orchestrator.AcceptAsync(task, CancellationToken.None);
            await Assert.ThrowsAsync<InvalidOperationException>(() => orchestrator.ExecuteAsync(task, CancellationToken.None));
        }

        // A third scope finds the circuit open: the run is deferred, not attempted.
        var deferred = NewTask();
        var third = Orchestrator(healthy, store, new FakeTransitionStore(), clock, options, sharedCircuit: true);
        await third.AcceptAsync(deferred, CancellationToken.None);
        var open = await Assert.ThrowsAsync<InvalidOperationException>(() => third.ExecuteAsync(deferred, CancellationToken.None));
        // The open breaker fails fast with its own message, without calling the runtime.
        Assert.Contains("circuit breaker is open", open.Message);
        Assert.Empty(healthy.Tasks);
        // The deferred task stays Pending with zero attempts, so being refused by the breaker uses
        // up none of its retries.
        Assert.Equal(AgentTaskStatus.Pending, await store.GetStatusAsync(deferred.Id, CancellationToken.None));
        Assert.Equal(0, store.AttemptsOf(deferred.Id));

        // After the cooldown a fresh scope runs again; the success also resets the shared count.
        clock.Now += TimeSpan.FromSeconds(31);
        var fourth = Orchestrator(healthy, store, new FakeTransitionStore(), clock, options, sharedCircuit: true);
        // The task was already stored as Pending by the third scope, so it runs without another
        // AcceptAsync.
        Assert.Equal(RunStatus.Completed, (await fourth.ExecuteAsync(deferred, CancellationToken.None)).Status);
        Assert.Equal(AgentTaskStatus.Completed, await store.GetStatusAsync(deferred.Id, CancellationToken.None));

        // Instances given separate state objects do not share a breaker.
        var isolated = new FakeLifecycleStore();
        // Each of these gets its own new breaker state from the helper, so a's two failures cannot
        // open b's breaker.
        var a = Orchestrator(failing, isolated, new FakeTransitionStore(), clock, options);
        var b = Orchestrator(healthy, isolated, new FakeTransitionStore(), clock, options);
        for (var i = 0; i < 2; i++)
        {
            var task = NewTask();
            await a.AcceptAsync(task, CancellationToken.None);
            await Assert.ThrowsAsync<InvalidOperationException>(() => a.ExecuteAsync(task, CancellationToken.None));
        }
        var unaffected = NewTask();
        await b.AcceptAsync(unaffected, CancellationToken.None);
        Assert.Equal(RunStatus.Completed, (await b.ExecuteAsync(unaffected, CancellationToken.None)).Status);
    }

    [Fact]
    public async Task Graph_workflow_and_patterns_run_tasks_through_the_runtime()
    {
        var researcher = AgentId.New();
        var writer = AgentId.New();
        var reviewer = AgentId.New();
        // Any goal containing "fail" fails, and every summary echoes its goal with a prefix. This
        // lets the assertions trace how text flows from node to node and from agent to agent.
        var runtime = new ScriptedRuntime((t, _) => Task.FromResult(Run(t,
            t.Goal.Description.Contains("fail") ? RunStatus.Failed : RunStatus.Completed,
            "did: " + t.Goal.Description)));

        // Graph: research -> write (template reads research's summary); review only when a
        // condition over write's result holds, which it does not.
        var graph = new GraphWorkflow(
            new Dictionary<string, GraphNode>
            {
                ["research"] = new AgentNode(researcher, "research Q3"),
                ["write"] = new AgentNode(writer, "write from [{results[research][summary]}]"),
                ["review"] = new AgentNode(reviewer, "review"),
            },
            [
                new GraphEdge("research", "write"),
                new GraphEdge("write", "review", ctx => ((IDictionary<string, object?>)ctx.Results["write"]!)["status"] as string == "failed"),
            ],
            "research");
        // A plain dictionary serves as the checkpoint store, keyed by workflow id as the later
        // ContainsKey check shows.
        var checkpoints = new Dictionary<string, GraphCheckpoint>();
        var graphWithStore = new GraphWorkflow(
            new Dictionary<string, GraphNode> { ["only"] = new AgentNode(researcher, "solo") }, [], "only", checkpointStore: checkpoints);

        var result = await graph.RunAsync("wf-1", runtime);

        // Review never ran, because the edge condition wants write's status to be "failed" and it
        // was "completed".
        Assert.Equal(["research", "write"], result.Order);
        var written = (IDictionary<string, object?>)result.Results["write"]!;
        Assert.Equal("completed", written["status"]);
        // The placeholder was replaced with research's summary, "did: research Q3", and the
        // runtime then prefixed the whole goal again.
        Assert.Equal("did: write from [did: research Q3]", written["summary"]);
        // Exactly two runs reached the runtime, in graph order.
        Assert.Equal([researcher, writer], runtime.Tasks.Select(t => t.AssignedAgent).ToArray());
        Assert.DoesNotContain(runtime.Tasks, t => t.AssignedAgent == reviewer);
        // An agent node needs a runtime.
        await Assert.ThrowsAsync<InvalidOperationException>(() => graph.RunAsync("wf-2"));
        // A checkpointed node is not re-run on resume.
        await graphWithStore.RunAsync("wf-3", runtime);
        // Resuming a workflow whose only node is already checkpointed starts no task and reports
        // an empty order.
        var before = runtime.Tasks.Count;
        var resumed = await graphWithStore.ResumeAsync("wf-3", runtime);
        Assert.Equal(before, runtime.Tasks.Count);
        Assert.Empty(resumed.Order);
        Assert.True(checkpoints.ContainsKey("wf-3"));
        // A checkpointed integer comes back as a long.
        var counted = new GraphWorkflow(new Dictionary<string, GraphNode> { ["count"] = new FunctionNode(_ => Task.FromResult<object?>(3)) }, [], "count",
            checkpointStore: checkpoints);
        // The function node returns an int, and the next line reads it back after resuming from
        // the same dictionary.
        await counted.RunAsync("wf-4");
        Assert.Equal(3L, Assert.IsType<long>((await counted.ResumeAsync("wf-4")).Results["count"]));

        // Sequential: each later agent sees the previous outcome; stops at the first failure.
        runtime.Tasks.Clear();
        // The second step's goal contains "fail", so the chain should stop before the reviewer.
        var sequential = await OrchestrationPatterns.RunSequentialAsync(runtime,
        [
            (researcher, AgentGoal.Simple("gather")),
            (writer, AgentGoal.Simple("fail to draft")),
            (reviewer, AgentGoal.Simple("review")),
        ]);
        // Two results and two runtime calls show the reviewer never ran.
        Assert.Equal([RunStatus.Completed, RunStatus.Failed], sequential.Select(r => r.Status).ToArray());
        Assert.Equal(2, runtime.Tasks.Count);
        // The first agent has no previous outcome, so it gets no constraints. Later agents get the
        // previous status and summary as a constraint.
        Assert.Empty(runtime.Tasks.First().Goal.Constraints);
        Assert.Contains("Context from previous agent (completed): did: gather", runtime.Tasks.Last().Goal.Constraints);

        // With stopOnFailure off, the failing first step does not stop the second, so both results
        // come back.
        var all = await OrchestrationPatterns.RunSequentialAsync(runtime,
            [(researcher, AgentGoal.Simple("fail a")), (writer, AgentGoal.Simple("b"))], stopOnFailure: false);
        Assert.Equal(2, all.Count);

        // Concurrent: every run is in flight at once (each waits for all three to start), and
        // results keep spec order.
        var started = 0;
        // RunContinuationsAsynchronously keeps SetResult from running the other waiters inline on
        // the third runner's thread.
        var allStarted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var gated = new ScriptedRuntime(async (t, ct) =>
        {
            // Each run blocks until the third one starts. If runs were started one at a time, the
            // first would wait for a start that never comes and time out after 10 seconds.
            if (Interlocked.Increment(ref started) == 3) allStarted.SetResult();
            await allStarted.Task.WaitAsync(TimeSpan.FromSeconds(10), ct);
            return Run(t, RunStatus.Completed, t.Goal.Description);
        });
        var concurrent = await OrchestrationPatterns.RunConcurrentAsync(gated,
        [
            (researcher, AgentGoal.Simple("one")),
            (writer, AgentGoal.Simple("two")),
            (reviewer, AgentGoal.Simple("three")),
        ]);
        // Results come back in the order of the specs even though all three ran at once.
        Assert.Equal(["one", "two", "three"], concurrent.Select(r => r.Summary).ToArray());
        // Each spec produced its own task id.
        Assert.Equal(3, gated.Tasks.Select(t => t.Id).Distinct().Count());
    }

    [Fact]
    public async Task Handoff_coordinator_hands_to_permitted_roles_only()
    {
        var triage = AgentId.New();
        var billing = AgentId.New();
        var legal = AgentId.New();
        var charters = new FakeCharterStore(Charter(triage, "triage"), Charter(billing, "billing"), Charter(legal, "legal"));
        // Declared before the runtime because the triage script calls the coordinator's tool, and
        // the coordinator itself needs the runtime. It is assigned just below.
        HandoffCoordinator? coordinator = null;
        // Captured by the script and changed between runs, so one coordinator can be steered
        // towards different target roles.
        var asked = "billing";
        var toolResults = new List<ToolExecutionResult>();
        var runtime = new ScriptedRuntime(async (task, ct) =>
        {
            // Only the triage agent calls the handoff tool. Every other agent simply completes.
            if (task.AssignedAgent == triage)
            {
                // The triage agent calls the handoff tool the coordinator owns.
                var context = TestContexts.For(HandoffCoordinator.HandoffToolName, ProposalId.New())
                    with { Task = task, Charter = (await charters.GetAsync(triage, ct))! };
                var args = JsonSerializer.SerializeToElement(new { targetRole = asked, note = "refund request" });
                // The last entry, toolResults[^1], is the tool outcome of the most recent run.
                toolResults.Add(await coordinator!.Tool.ExecuteAsync(
                    new ToolRequest(context.ProposalId, HandoffCoordinator.HandoffToolName, args, "handoff/" + asked), context, ct));
            }
            return Run(task, RunStatus.Completed);
        });
        // Role graph: triage may hand off to billing and ghost, and billing to nobody. The
        // role-to-agent map has no entry for ghost, while legal is mapped but is not an edge from
        // triage.
        coordinator = new HandoffCoordinator(runtime, charters,
            new Dictionary<string, IReadOnlyList<string>> { ["triage"] = ["billing", "ghost"], ["billing"] = [] },
            new Dictionary<string, AgentId> { ["triage"] = triage, ["billing"] = billing, ["legal"] = legal });

        // AllowedTargets returns the configured list unchanged, including ghost. A role missing
        // from the graph gives an empty list.
        Assert.Equal(["billing", "ghost"], coordinator.AllowedTargets("triage"));
        Assert.Empty(coordinator.AllowedTargets("legal"));

        // Permitted: triage -> billing; the second hop carries the note and the root task id.
        var handed = await coordinator.RunAsync("triage", AgentGoal.Simple("customer wants money back"));
        Assert.True(toolResults[^1].Succeeded);
        Assert.Equal(["triage", "billing"], handed.Path);
        Assert.Equal([triage, billing], handed.Tasks.Select(t => t.AssignedAgent).ToArray());
        // The second hop's parent is the root task's id.
        Assert.Equal(handed.Tasks[0].Id, handed.Tasks[1].ParentTaskId);
        Assert.Contains("Handoff note from role 'triage': refund request", handed.Tasks[1].Goal.Constraints);
        // The triage task's constraints mention the 'handoff-to' tool together with billing.
        Assert.Contains(handed.Tasks[0].Goal.Constraints, c => c.Contains("'handoff-to'") && c.Contains("billing"));

        // Outside the role graph: legal is registered but not an edge of triage, so it is refused.
        asked = "legal";
        var refused = await coordinator.RunAsync("triage", AgentGoal.Simple("customer threatens to sue"));
        // The tool call itself fails with a not-permitted code, and the path stays at triage
        // alone.
        Assert.False(toolResults[^1].Succeeded);
        Assert.Equal("handoff.not_permitted", toolResults[^1].ErrorCode);
        Assert.Equal(["triage"], refused.Path);
        Assert.DoesNotContain(runtime.Tasks, t => t.AssignedAgent == legal);

        // An edge to a role with no registered agent is refused too.
        asked = "ghost";
        // Ghost is a permitted edge with no mapped agent, so the refusal code differs from the
        // legal case.
        var unknown = await coordinator.RunAsync("triage", AgentGoal.Simple("who handles this?"));
        Assert.Equal("handoff.unknown_role", toolResults[^1].ErrorCode);
        Assert.Equal(["triage"], unknown.Path);

        // A starting role the coordinator does not know throws instead of returning an empty path.
        await Assert.ThrowsAsync<ArgumentException>(() => coordinator.RunAsync("nobody", AgentGoal.Simple("x")));
    }

    [Fact]
    public async Task A2a_message_send_runs_a_task_and_answers()
    {
        var exposed = AgentId.New();
        var runtime = new ScriptedRuntime((t, _) => Task.FromResult(Run(t, RunStatus.Completed, "summary of " + t.Goal.Description)));
        var handler = new A2aServerHandler(runtime, new FakeCharterStore(Charter(exposed, "analyst", "answers questions")), exposed);

        // Two text parts around a file part. The file part carries no text and the first text has
        // surrounding spaces.
        var send = JsonDocument.Parse("""
            {"jsonrpc":"2.0","id":7,"method":"message/send",
             "params":{"message":{"role":"user","parts":[{"kind":"text","text":"  summarise Q3 "},{"kind":"file","file":{}},{"kind":"text","text":"briefly"}]}}}
            """).RootElement;
        var response = await handler.HandleAsync(send);

        // The reply echoes the JSON-RPC version and the numeric request id.
        Assert.Equal("2.0", response.GetProperty("jsonrpc").GetString());
        Assert.Equal(7, response.GetProperty("id").GetInt32());
        var result = response.GetProperty("result");
        Assert.Equal("completed", result.GetProperty("status").GetString());
        Assert.Equal("text", result.GetProperty("parts")[0].GetProperty("kind").GetString());
        // The text parts are joined with a newline and the file part is skipped. The leading
        // spaces are gone while the space before the newline stays, which fits trimming the joined
        // text rather than each part.
        Assert.Equal("summary of summarise Q3 \nbriefly", result.GetProperty("parts")[0].GetProperty("text").GetString());
        // One task ran, on the exposed agent, as a root task with no parent.
        var ran = Assert.Single(runtime.Tasks);
        Assert.Equal(exposed, ran.AssignedAgent);
        Assert.Null(ran.ParentTaskId);

        // agent/card comes from the charter.
        var card = await handler.HandleAsync(JsonDocument.Parse("""{"jsonrpc":"2.0","id":"c1","method":"agent/card"}""").RootElement);
        Assert.Equal("c1", card.GetProperty("id").GetString());
        Assert.Equal("analyst", card.GetProperty("result").GetProperty("name").GetString());
        Assert.Equal("answers questions", card.GetProperty("result").GetProperty("description").GetString());

        // No text part: invalid params, and no task runs. Unknown method: method not found.
        var empty = await handler.HandleAsync(JsonDocument.Parse("""
            {"jsonrpc":"2.0","id":8,"method":"message/send","params":{"message":{"parts":[{"kind":"text","text":"   "}]}}}
            """).RootElement);
        Assert.Equal(-32602, empty.GetProperty("error").GetProperty("code").GetInt32());
        var unknown = await handler.HandleAsync(JsonDocument.Parse("""{"jsonrpc":"2.0","id":9,"method":"tasks/get"}""").RootElement);
        // -32601 is the JSON-RPC method-not-found code.
        Assert.Equal(-32601, unknown.GetProperty("error").GetProperty("code").GetInt32());
        // Neither error reply started a task.
        Assert.Single(runtime.Tasks);

        // A text part with no text property yields an empty string instead of failing.
        Assert.Equal(string.Empty, A2aAgentTool.TextFromParts(JsonDocument.Parse("""{"kind":"text"}""").RootElement));
    }
}

/// <summary>A runtime that answers from a script and records every task it was given.</summary>
file sealed class ScriptedRuntime(Func<AgentTask, CancellationToken, Task<AgentRunResult>> script) : ILocalAgentRuntime
{
    /// <summary>
    /// Concurrent queue because the concurrent pattern calls RunAsync from several runs at once.
    /// </summary>
    public ConcurrentQueue<AgentTask> Tasks { get; } = new();

    public Task<AgentRunResult> RunAsync(AgentTask task, CancellationToken cancellationToken)
    {
        // Enqueued before the script runs, so tasks whose script throws are still recorded.
        Tasks.Enqueue(task);
        return script(task, cancellationToken);
    }
}

/// <summary>
/// In-memory lifecycle store shaped like 010's InMemoryTaskLifecycleStore, except that, like a
/// database store, every call honours its cancellation token.
/// </summary>
file sealed class FakeLifecycleStore : ITaskLifecycleStore
{
    /// <summary>
    /// One entry per task id. Updates replace the whole tuple through `with`.
    /// </summary>
    private readonly ConcurrentDictionary<TaskId, (AgentTask Task, AgentTaskStatus Status, int Attempts)> _tasks = new();

    public int Count => _tasks.Count;

    /// <summary>
    /// An unknown id reports zero attempts instead of failing.
    /// </summary>
    public int AttemptsOf(TaskId id) => _tasks.TryGetValue(id, out var e) ? e.Attempts : 0;

    public Task<AgentTaskStatus?> GetStatusAsync(TaskId taskId, CancellationToken ct)
    {
        // Every method except GetResumableAsync throws on a cancelled token. The stopped-caller
        // test depends on this.
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(_tasks.TryGetValue(taskId, out var e) ? (AgentTaskStatus?)e.Status : null);
    }

    public Task<AgentTask?> GetAsync(TaskId taskId, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(_tasks.TryGetValue(taskId, out var e) ? e.Task : null);
    }

    public Task SetStatusAsync(TaskId taskId, AgentTaskStatus status, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The add factory throws, so setting the status of an unknown id fails instead of
        // inserting a row.
        _tasks.AddOrUpdate(taskId, _ => throw new InvalidOperationException($"Task {taskId} not found."), (_, e) => e with { Status = status });
        return Task.CompletedTask;
    }

    public Task<int> IncrementAttemptsAsync(TaskId taskId, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Same rule as SetStatusAsync. The return value is the count after the increment, starting
        // from 1.
        return Task.FromResult(_tasks.AddOrUpdate(taskId, _ => throw new InvalidOperationException($"Task {taskId} not found."),
            (_, e) => e with { Attempts = e.Attempts + 1 }).Attempts);
    }

    public Task UpsertAsync(AgentTask task, AgentTaskStatus status, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // A new task starts with zero attempts. An upsert of an existing task replaces its task
        // and status but keeps its attempt count.
        _tasks.AddOrUpdate(task.Id, _ => (task, status, 0), (_, e) => e with { Task = task, Status = status });
        return Task.CompletedTask;
    }

    public Task<TaskId?> FindByIdempotencyKeyAsync(AgentId agentId, string idempotencyKey, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Matches on agent and stored key together. With no match, FirstOrDefault yields a default
        // tuple whose Task is null, which becomes a null id.
        var found = _tasks.Values.FirstOrDefault(e => e.Task.AssignedAgent == agentId && e.Task.IdempotencyKey == idempotencyKey);
        return Task.FromResult(found.Task is null ? (TaskId?)null : found.Task.Id);
    }

    /// <summary>
    /// Only Pending tasks are returned here.
    /// </summary>
    public Task<IReadOnlyList<AgentTask>> GetResumableAsync(CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<AgentTask>>(_tasks.Values.Where(e => e.Status is AgentTaskStatus.Pending).Select(e => e.Task).ToList());
}

file sealed class FakeTransitionStore : ITaskTransitionStore
{
    private readonly ConcurrentQueue<TaskTransition> _log = new();

    public Task AppendAsync(TaskTransition transition, CancellationToken ct)
    {
        // Sequence numbers start at 1 and follow append order.
        _log.Enqueue(transition with { Sequence = _log.Count + 1 });
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<TaskTransition>> GetAsync(TaskId taskId, CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<TaskTransition>>(_log.Where(t => t.TaskId == taskId).ToList());
}

file sealed class FakeCharterStore(params AgentCharter[] charters) : ICharterStore
{
    /// <summary>
    /// ToDictionary throws if two charters share an agent id.
    /// </summary>
    private readonly ConcurrentDictionary<AgentId, AgentCharter> _charters = new(charters.ToDictionary(c => c.AgentId));

    public Task<AgentCharter?> GetAsync(AgentId agentId, CancellationToken ct) =>
        Task.FromResult(_charters.TryGetValue(agentId, out var c) ? c : null);

    public Task PutAsync(AgentCharter charter, CancellationToken ct)
    {
        // Put replaces any charter already stored for the same agent.
        _charters[charter.AgentId] = charter;
        return Task.CompletedTask;
    }
}

/// <summary>
/// Only GetUtcNow is overridden. Tests move time by assigning Now, and nothing advances it on its
/// own.
/// </summary>
file sealed class ManualClock(DateTimeOffset start) : TimeProvider
{
    public DateTimeOffset Now { get; set; } = start;

    public override DateTimeOffset GetUtcNow() => Now;
}
