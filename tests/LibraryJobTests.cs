/*
 * Exercises the platform through its service-collection entry points the way a host would.
 * HostAsync builds a provider with AddAgentPlatform, a scripted model client, a wildcard allow
 * rule and one stored charter, and each test then resolves platform services from it. The model
 * answers in the order they were queued, so the Enqueue calls before each run must match, one for
 * one, the decisions and drafts that run asks for. Scoped services are validated, so every run
 * goes through its own async scope. Singletons that must run agents after a scope is gone use
 * ScopedRuntime, which opens a scope per run.
 */
using System.Text.Json;
using AgentPlatform.Abstractions;
using AgentPlatform.Application;
using AgentPlatform.Application.Evaluation;
using AgentPlatform.Application.Skills;
using AgentPlatform.Infrastructure.DependencyInjection;
using AgentPlatform.Infrastructure.Hosting;
using AgentPlatform.ModelRuntime;
using AgentPlatform.Orchestration;
using AgentPlatform.Policy;
using AgentPlatform.Tools;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace AgentPlatform.Tests;

/// <summary>
/// The platform's library calls, each made as a host makes them: AddAgentPlatform, a model and a
/// policy, then the services the platform registers.
/// </summary>
public sealed class LibraryJobTests
{
    /// <summary>
    /// Registered as a singleton instance in HostAsync, so every scope and run in one test reads
    /// from this one answer queue; a test can check Remaining to see that the queue was used up.
    /// </summary>
    private readonly ScriptedModelClient _model = new();
    /// <summary>
    /// The agent whose charter HostAsync stores; most tasks in these tests are created for it.
    /// </summary>
    private readonly AgentId _agent = AgentId.New();

    /// <summary>
    /// Uses default serializer options, so anonymous-type property names keep their casing as
    /// written, for example skillName stays skillName.
    /// </summary>
    private static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);

    /// <summary>
    /// Each task gets a fresh id and the current UTC time, so two calls never share a TaskId even
    /// with the same goal.
    /// </summary>
    private static AgentTask NewTask(AgentId agent, string goal) => new(TaskId.New(), agent, AgentGoal.Simple(goal), null, DateTimeOffset.UtcNow);

    /// <summary>
    /// The names passed in fill the charter's tool set. The CodeAct test shows that a call to a
    /// tool outside this set is refused as gateway.charter_violation.
    /// </summary>
    private static AgentCharter Charter(AgentId agent, string role, params string[] tools) =>
        new(agent, new AgentRole(role), "help", new HashSet<string>(), new HashSet<string>(tools), new HashSet<string>(), [],
            ResourceBudget.Default, RiskPolicy.Conservative,
            new MemoryScope(MemoryScopeKind.AgentOnly, MemoryScopeKind.AgentOnly, new HashSet<MemoryKind>()), new WorkspaceScope(AccessScope.None));

    /// <summary>
    /// Each Act decision carries a proposal with a fresh id, so queuing the same call twice gives
    /// two distinct proposals.
    /// </summary>
    private static AgentDecision Act(string tool, ToolOperation operation, string resource, object arguments) =>
        new(DecisionKind.Act, [], new AgentActionProposal(ProposalId.New(), tool, operation, Json(arguments), resource, "needed", "done"),
            null, 0.9, 0.1, 0.1, false, null);

    /// <summary>
    /// One queued Note is one model answer and one write through the example note tool.
    /// </summary>
    private static AgentDecision Note(string text) => Act("note", ToolOperation.Write, "notes/demo", new { text });

    /// <summary>
    /// Carries no proposal, so it ends a run without a tool call; one is queued last for each run.
    /// </summary>
    private static AgentDecision Finish() => new(DecisionKind.Finish, [], null, null, 0.9, 0.1, 0, false, null);

    /// <summary>The host: scripted model, the example note tool, every call allowed without approval, one agent.</summary>
    private async Task<ServiceProvider> HostAsync(Action<IServiceCollection>? configure, params string[] tools)
    {
        // Registering the instance, not a type, makes the container hand out this exact client, so
        // answers the test queues are the ones the runtime reads.
        var services = new ServiceCollection().AddLogging().AddSingleton<IStructuredModelClient>(_model);
        services.AddAgentPlatform().AddPlatformExampleTools();
        // Tests that need a denial insert their own rule at index 0, ahead of this wildcard allow,
        // as the evaluation test does.
        services.Configure<PolicyEngineOptions>(o =>
        {
            o.Rules.Add(new PolicyRule("any", PolicyEffect.Allow, "*", "*", "*", RiskTier.IrreversibleOrHighImpact, "any call"));
            o.ApprovalTier = RiskTier.IrreversibleOrHighImpact;
        });
        // Runs after the platform's registrations, so a test's AddSingleton for a service such as
        // ISandboxExecutor is the last registration and is what GetRequiredService returns.
        configure?.Invoke(services);
        // With ValidateScopes on, resolving a scoped service from the root provider throws, which
        // is why runs and scoped services are always reached through CreateAsyncScope.
        var host = services.BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = true });
        // Seeding is awaited before anything else, so the skill store already holds the registered
        // developer skills when a test starts.
        await host.SeedSkillsAsync();
        // The charter store is resolved from the root provider, which scope validation only
        // permits for a service that is not scoped.
        await host.GetRequiredService<ICharterStore>().PutAsync(Charter(_agent, "worker", tools), default);
        return host;
    }

    /// <summary>
    /// Each run gets its own scope and scoped runtime; the scope is disposed once the awaited run
    /// returns.
    /// </summary>
    private static async Task<AgentRunResult> RunAsync(IServiceProvider host, AgentTask task)
    {
        await using var scope = host.CreateAsyncScope();
        return await scope.ServiceProvider.GetRequiredService<ILocalAgentRuntime>().RunAsync(task, default);
    }

    [Fact]
    public async Task Skills_are_reused_or_induced_validated_picked_with_use_skill_and_promoted()
    {
        // word-count splits its text on single spaces, so "a b c" gives 3. The critic is set to
        // promote after three executions with a smoothing factor of 0.5, and the charter grants
        // note and use-skill.
        await using var host = await HostAsync(s => s
            .AddSingleton<ISandboxExecutor, LocalProcessSandboxExecutor>()
            .Configure<SkillCriticOptions>(o => (o.TrustPromotionExecutions, o.SmoothingFactor) = (3, 0.5))
            .AddDeveloperSkill(new DeveloperSkill
            {
                Name = "word-count", Description = "count the words in a text", Triggers = ["count words"],
                Execute = (args, _) => Task.FromResult(Json(new { words = args.GetProperty("text").GetString()!.Split(' ').Length })),
            }), "note", "use-skill");
        // A fresh scope per solve, because ProceduralMemoryService is resolved as a scoped
        // service.
        async Task<ProceduralSolveResult> SolveAsync(string goal, object arguments)
        {
            await using var scope = host.CreateAsyncScope();
            return await scope.ServiceProvider.GetRequiredService<ProceduralMemoryService>().SolveAsync(NewTask(_agent, goal), Json(arguments), default);
        }

        // A known skill fits: it is routed to and run, and no agent runs.
        var reused = await SolveAsync("count words in this text", new { text = "a b c" });
        // The goal text alone routes to word-count, and no answer was queued, so the model is
        // never asked.
        Assert.True(reused.ReusedSkill);
        Assert.Equal(3, reused.SkillOutcome!.Output!.Value.GetProperty("words").GetInt32());

        // None fits: the agent runs, and a skill induced from its trajectory passes validation.
        _model.Enqueue(Note("lunch at 1pm")).Enqueue(Finish()).Enqueue(new InducedSkillDraft(
            "Note lunch", "notes when lunch is", ["lunch"], SkillRuntimes.Shell, "main", "echo \"{\\\"noted\\\": $1}\"", [], [], true));
        // Three queued answers are used here: the note decision, the finish, and then the
        // induced-skill draft built from the trajectory.
        var induced = await SolveAsync("write down when lunch is", new { when = "1pm" });
        Assert.Equal((false, RunStatus.Completed), (induced.ReusedSkill, induced.RunResult!.Status));
        // The draft name "Note lunch" is stored as "note-lunch"; after validation it is
        // TestedDraft, not yet Trusted.
        Assert.Equal(("note-lunch", SkillStatus.TestedDraft), (induced.InducedSkill!.Name, induced.InducedSkill.Status));

        // An agent picks it with use-skill; then routing reuses it and the critic promotes it.
        _model.Enqueue(Act("use-skill", ToolOperation.Execute, "skill/note-lunch", new { skillName = "note-lunch", arguments = new { when = "2pm" } }))
            .Enqueue(Finish());
        // The shell skill echoes its first argument as the value of noted. The summary shows
        // {"when":"2pm"}, so the skill receives the whole arguments object as JSON in that
        // parameter.
        var picked = await RunAsync(host, NewTask(_agent, "note lunch with a skill"));
        Assert.Contains("""{"succeeded":true,"output":{"noted":{"when":"2pm"}}""", picked.Summary);
        // Two routed reuses follow the use-skill run. With TrustPromotionExecutions at 3, the
        // listing below expects note-lunch to be Trusted.
        for (var i = 0; i < 2; i++)
        {
            // No model answer is queued, so each reuse is found by routing on the goal text alone.
            Assert.Equal(induced.InducedSkill.SkillId, (await SolveAsync("write down when lunch is", new { when = "3pm" })).ReusedSkillId);
        }

        // An empty status set is passed with a limit of 10, and both skills are expected back, so
        // the empty set applies no status filter here.
        var listed = await host.GetRequiredService<ISkillStore>().QueryAsync(new HashSet<SkillStatus>(), 10, default);
        // word-count ran only once and stays TestedDraft.
        Assert.Equal([("note-lunch", SkillStatus.Trusted), ("word-count", SkillStatus.TestedDraft)],
            listed.Select(s => (s.Name, s.Status)).OrderBy(s => s.Name));
    }

    [Fact]
    public async Task Process_skills_run_in_the_local_and_the_container_sandbox_and_are_refused_without_one()
    {
        // Resolves the path of the AgentPlatform.Stubs assembly that the wrapper script below
        // runs.
        var stub = ContainerCliStandIn();
        // The script sits alone in a fresh temporary directory, under the file name a container
        // runtime CLI would have.
        var wrapper = Path.Combine(Directory.CreateTempSubdirectory("container-cli-").FullName, "docker");
        // The script execs dotnet on the stubs assembly with container-cli as the first argument
        // and forwards every argument it was given. It uses DOTNET_HOST_PATH when set and falls
        // back to "dotnet" on PATH.
        File.WriteAllText(wrapper, $"#!/bin/sh\nexec \"{Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet"}\" \"{stub}\" container-cli \"$@\"\n");
        // 0b111_101_101 is octal 755: the owner may read, write and run the file, and everyone
        // else may read and run it.
        File.SetUnixFileMode(wrapper, (UnixFileMode)0b111_101_101);
        // Each source doubles n, so the input {"n":21} must come back as 42. The Python one reads
        // the JSON from its last argument; the shell one strips every non-digit from $1 before
        // doubling.
        List<(string Runtime, string Source)> skills =
        [
            (SkillRuntimes.Python, "import sys, json\nprint(json.dumps({'n': json.loads(sys.argv[-1])['n'] * 2}))"),
            (SkillRuntimes.Shell, "echo \"{\\\"n\\\": $(( $(echo \"$1\" | tr -dc 0-9) * 2 ))}\""),
        ];
        // node is not everywhere a test runs.
        if (Path.IsPathRooted(LocalProcessSandboxExecutor.ResolveExecutable("node")))
        {
            // Added only when ResolveExecutable returns a rooted path, which is taken to mean node
            // was found.
            skills.Add((SkillRuntimes.JavaScript, "console.log(JSON.stringify({n: JSON.parse(process.argv.at(-1)).n * 2}))"));
        }

        // The finally deletes the wrapper's directory even when an assertion fails.
        try
        {
            // The container case below depends on the wrapper answering the availability probe.
            Assert.True(await ContainerSandboxExecutor.IsAvailableAsync(wrapper));
            // Three hosts are tried: a local process sandbox, the container sandbox through the
            // wrapper, and no registration at all. In the last case, marked by null, the
            // platform's default executor is used.
            foreach (var (expected, configure) in new (SandboxIsolation?, Action<IServiceCollection>)[]
            {
                (SandboxIsolation.ProcessOnly, s => s.AddSingleton<ISandboxExecutor, LocalProcessSandboxExecutor>()),
                (SandboxIsolation.Container, s => s.AddContainerSandbox(o => o.Runtime = wrapper)),
                (null, _ => { }),
            })
            {
                // No tool names are passed, so the charter grants nothing; skills are run directly
                // through ISkillRuntime, not by an agent.
                await using var host = await HostAsync(configure);
                var sandbox = host.GetRequiredService<ISandboxExecutor>();
                // The default deny-all executor also reports ProcessOnly, so null maps to that
                // value.
                Assert.Equal(expected ?? SandboxIsolation.ProcessOnly, sandbox.Isolation);
                foreach (var (runtime, source) in skills)
                {
                    // Built in memory with status TestedDraft and never stored; it exists only for
                    // this call.
                    var skill = new ProgrammaticSkill
                    {
                        SkillId = SkillId.New(), Name = "double-" + runtime, Version = "1", Description = "doubles n", FunctionName = "main",
                        Runtime = runtime, SourceCode = source, CodeHash = "", Status = SkillStatus.TestedDraft,
                    };
                    var outcome = await host.GetRequiredService<ISkillRuntime>().ExecuteAsync(
                        skill, Json(new { n = 21 }), TestContexts.For("use-skill", ProposalId.New()), default);
                    // With no sandbox registered, every runtime must be refused with an error
                    // message containing sandbox.disabled.
                    if (expected is null)
                    {
                        Assert.IsType<DenyAllSandboxExecutor>(sandbox);
                        Assert.Contains("sandbox.disabled", outcome.ErrorMessage);
                    }
                    else
                    {
                        // The failure message names the isolation, runtime and error code, so a
                        // failure shows which combination broke.
                        Assert.True(outcome.Succeeded, $"{expected} {runtime}: {outcome.ErrorCode} {outcome.ErrorMessage}");
                        Assert.Equal(42, outcome.Output!.Value.GetProperty("n").GetInt32());
                    }
                }
            }
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(wrapper)!, recursive: true);
        }

        // Arguments is static and needs no CLI. Joined with spaces, the argument list can be
        // checked flag by flag as substrings.
        var line = string.Join(' ', ContainerSandboxExecutor.Arguments(new ContainerSandboxOptions(),
            SandboxSpec.Create("python3", ["-"], "", SandboxLimits.Default), "python:3.12-slim", "box"));
        // Expected: no network, a read-only root, a fixed numeric user, one CPU and 512 MB of
        // memory, tmpfs mounts at /scratch and /exec, and /scratch as the working directory before
        // the image and command.
        foreach (var flag in new[] { "run --rm --interactive", "--network none --read-only --user 65534:65534 --cpus 1 --memory 512m",
                     "--tmpfs /scratch:", "--tmpfs /exec:", "--workdir /scratch python:3.12-slim python3 -" })
        {
            Assert.Contains(flag, line);
        }
    }

    /// <summary>The stand-in built next to the tests: tests/bin/CONFIG/TFM → stubs/AgentPlatform.Stubs/bin/CONFIG/TFM.</summary>
    private static string ContainerCliStandIn()
    {
        // The trailing separator is trimmed so that DirectoryInfo.Parent steps up from the TFM
        // folder, not from an empty last segment.
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        // From tests/bin/CONFIG/TFM, four Parent steps reach the repository root. The CONFIG and
        // TFM names are then reused under the stubs project's bin folder.
        var stub = Path.Combine(output.Parent!.Parent!.Parent!.Parent!.FullName, "stubs", "AgentPlatform.Stubs", "bin",
            output.Parent.Name, output.Name, "AgentPlatform.Stubs.dll");
        // Fails early and names the expected path when the stubs project has not been built for
        // this configuration.
        Assert.True(File.Exists(stub), "container-cli stand-in not built: " + stub);
        return stub;
    }

    [Fact]
    public async Task A_CodeAct_programs_tool_calls_go_through_the_gateway()
    {
        await using var host = await HostAsync(null, "note");
        await using var scope = host.CreateAsyncScope();
        var services = scope.ServiceProvider;
        var task = NewTask(_agent, "run a program");
        // Create returns a delegate that takes a tool name and JSON arguments. Every call it makes
        // goes through the gateway under a charter that grants only note.
        var call = CodeActGatewayExecutor.Create(services.GetRequiredService<IAgentActionGateway>(), services.GetRequiredService<IToolExecutionStore>(),
            services.GetRequiredService<IToolRegistry>(), Charter(_agent, "worker", "note"), task, TimeProvider.System);

        // The target resource is passed inside the arguments as _resource, next to the tool's own
        // text field.
        var noted = await call("note", Json(new { text = "from the program", _resource = "notes/demo" }));
        // use-skill is not in this charter, so the gateway refuses it before any execution.
        var refused = await call("use-skill", Json(new { skillName = "x", arguments = new { } }));

        Assert.True(JsonDocument.Parse(noted.Summary).RootElement.GetProperty("stored").GetBoolean());
        Assert.Equal((false, "gateway.charter_violation"), (refused.Succeeded, refused.ErrorCode));
        // The allowed call and the refused one are both expected in the audit log under the task's
        // id.
        var audit = await services.GetRequiredService<IAuditLog>().GetForTaskAsync(task.Id, default);
        Assert.Contains(audit, e => e is { Category: AuditCategory.ToolExecution, Action: "note", Outcome: "succeeded" });
        // StartsWith, because the policy outcome may carry more text after the violation code.
        Assert.Contains(audit, e => e.Category == AuditCategory.Policy && e.Outcome.StartsWith("gateway.charter_violation"));
    }

    [Fact]
    public async Task A_recorded_task_is_replayed_to_the_same_result()
    {
        await using var host = await HostAsync(null, "note");
        // Two notes and a finish give 3 steps and 2 tool calls in the recorded run.
        _model.Enqueue(Note("first")).Enqueue(Note("second")).Enqueue(Finish());
        var task = NewTask(_agent, "write two notes");
        var recorder = host.GetRequiredService<ITrajectoryRecorder>();

        // The original run uses all three queued answers.
        var original = await RunAsync(host, task);
        await using var scope = host.CreateAsyncScope();
        // Nothing is queued for the replay, so its result has to come from the recorded
        // trajectory; the queue stays at zero.
        var replayed = await scope.ServiceProvider.GetRequiredService<ITrajectoryReplayer>().ReplayAsync(task.Id, default);

        // Steps count each model decision, including the finish; tool calls count only the two
        // notes.
        Assert.Equal((RunStatus.Completed, 3, 2), (original.Status, original.Steps, original.ToolCalls));
        Assert.Equal((original.Status, original.Steps, original.ToolCalls, original.Summary), (replayed.Status, replayed.Steps, replayed.ToolCalls, replayed.Summary));
        Assert.Equal(0, _model.Remaining);
        // Eight recorded entries are expected for this three-step run.
        Assert.Equal(8, (await recorder.GetAsync(task.Id, default)).Count);
    }

    [Fact]
    public async Task Graphs_handoffs_patterns_and_durable_tasks_run_agents_from_the_container()
    {
        // Two more agents, whose charters are stored below for the handoff roles.
        var (triage, billing) = (AgentId.New(), AgentId.New());
        // The circuit state is registered as an instance so that failures counted in one scope are
        // seen in the next. The coordinator is a singleton, so it runs agents through
        // ScopedRuntime. It is given the route triage to billing and the role-to-agent map. Its
        // Tool is registered as an IExecutableTool so that a charter can name handoff-to.
        await using var host = await HostAsync(s => s
            .AddSingleton(new OrchestrationCircuitState())
            .Configure<OrchestrationOptions>(o => (o.MaxAttempts, o.CircuitBreakerThreshold) = (2, 2))
            .AddSingleton(sp => new HandoffCoordinator(new ScopedRuntime(sp.GetRequiredService<IServiceScopeFactory>()), sp.GetRequiredService<ICharterStore>(),
                new Dictionary<string, IReadOnlyList<string>> { ["triage"] = ["billing"] }, new Dictionary<string, AgentId> { ["triage"] = triage, ["billing"] = billing }))
            .AddSingleton<IExecutableTool>(sp => sp.GetRequiredService<HandoffCoordinator>().Tool), "note");
        // The charter store outlives any scope, so charters stored here are visible to every later
        // run.
        var charters = host.GetRequiredService<ICharterStore>();
        // Triage can only hand off; billing can only write notes.
        await charters.PutAsync(Charter(triage, "triage", "handoff-to"), default);
        await charters.PutAsync(Charter(billing, "billing", "note"), default);
        // Graph and pattern runs happen outside any scope, so they need a runtime that opens one
        // per run.
        var runtime = new ScopedRuntime(host.GetRequiredService<IServiceScopeFactory>());

        // Graph: a, then b (a function) and c (only if a completed) together, then d when either is done.
        _model.Enqueue(Note("a")).Enqueue(Finish()).Enqueue(Finish());
        // The graph code reads an agent node's result as a dictionary with a status key.
        IDictionary<string, object?> Result(GraphContext ctx, string node) => (IDictionary<string, object?>)ctx.Results[node]!;
        // Checkpoints are kept by workflow id in this dictionary, so Resume can read them back.
        var checkpoints = new Dictionary<string, GraphCheckpoint>();
        // The queued answers feed node a (a note, then a finish) and node c (a finish). The
        // a-to-never edge is always false, so never does not run. The a-to-c edge needs a's status
        // to be "completed". c's goal template fills in a's status. d joins with Any.
        var graph = new GraphWorkflow(new Dictionary<string, GraphNode>
        {
            ["a"] = new AgentNode(_agent, "draft"),
            ["b"] = new FunctionNode(ctx => Task.FromResult<object?>("b after " + Result(ctx, "a")["status"])),
            ["c"] = new AgentNode(_agent, "review the {results[a][status]} draft"),
            ["never"] = new AgentNode(_agent, "unreachable"),
            ["d"] = new FunctionNode(ctx => Task.FromResult<object?>(string.Join("+", ctx.Results.Keys.Order()))),
        }, [new("a", "b"), new("a", "c", ctx => (string?)Result(ctx, "a")["status"] == "completed"), new("a", "never", _ => false), new("b", "d"), new("c", "d")],
            "a", new Dictionary<string, JoinMode> { ["d"] = JoinMode.Any }, checkpointStore: checkpoints);
        // "wf" is the workflow id that keys both the run and its checkpoint.
        var run = await graph.RunAsync("wf", runtime);
        // Four nodes ran, a first and d last, and never was skipped.
        Assert.Equal(("a", "d", 4), (run.Order[0], run.Order[^1], run.Order.Count));
        // d is expected to see the results of a, b and c when it runs; b shows a's status,
        // "completed".
        Assert.Equal(("b after completed", "a+b+c"), (run.Results["b"], run.Results["d"]));
        // Resuming a finished workflow finds every node checkpointed and runs nothing.
        Assert.Empty((await graph.ResumeAsync("wf", runtime)).Order);
        Assert.Equal(4, checkpoints["wf"].Completed.Count);

        // Handoff: triage calls handoff-to through the gateway, and billing takes the task over.
        _model.Enqueue(Act("handoff-to", ToolOperation.Network, "handoff/billing", new { targetRole = "billing", note = "refund" })).Enqueue(Finish())
            .Enqueue(Note("refunded")).Enqueue(Finish());
        // Four answers are queued: triage proposes handoff-to and finishes, then billing writes a
        // note and finishes.
        var handoff = await host.GetRequiredService<HandoffCoordinator>().RunAsync("triage", AgentGoal.Simple("customer wants a refund"));
        // The path lists the roles in order; the second task carries the handoff note as a
        // constraint.
        Assert.Equal(["triage", "billing"], handoff.Path);
        Assert.Contains("Handoff note from role 'triage': refund", handoff.Tasks[1].Goal.Constraints);

        // Patterns.
        _model.Enqueue(Finish()).Enqueue(Finish()).Enqueue(Finish()).Enqueue(Finish());
        // Four Finish answers serve four one-step runs, two run in order and two run together.
        var sequential = await OrchestrationPatterns.RunSequentialAsync(runtime, [(_agent, AgentGoal.Simple("one")), (_agent, AgentGoal.Simple("two"))]);
        var concurrent = await OrchestrationPatterns.RunConcurrentAsync(runtime, [(_agent, AgentGoal.Simple("x")), (_agent, AgentGoal.Simple("y"))]);
        Assert.All(sequential.Concat(concurrent), r => Assert.Equal(RunStatus.Completed, r.Status));

        // Durable: a task whose agent has no charter is retried, then dead-lettered; the failures open the breaker.
        var orphan = NewTask(AgentId.New(), "no charter");
        // Two attempts match MaxAttempts = 2. Each attempt uses a new scope because the
        // orchestrator is resolved as a scoped service.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            await using var scope = host.CreateAsyncScope();
            var orchestrator = scope.ServiceProvider.GetRequiredService<DurableTaskOrchestrator>();
            // The accept result still allows execution on both attempts; the run then throws
            // because the agent has no charter.
            Assert.True(await orchestrator.ShouldExecuteAsync(orphan, await orchestrator.AcceptAsync(orphan, default), default));
            await Assert.ThrowsAsync<InvalidOperationException>(() => orchestrator.ExecuteAsync(orphan, default));
        }

        await using var last = host.CreateAsyncScope();
        // After the second failure the task is dead-lettered rather than retried again.
        Assert.Equal(AgentTaskStatus.DeadLettered, await last.ServiceProvider.GetRequiredService<ITaskLifecycleStore>().GetStatusAsync(orphan.Id, default));
        var healthy = NewTask(_agent, "fine");
        var durable = last.ServiceProvider.GetRequiredService<DurableTaskOrchestrator>();
        await durable.AcceptAsync(healthy, default);
        // The two failures reach CircuitBreakerThreshold = 2 in the shared circuit state, so even
        // a task with a valid charter is refused.
        Assert.Contains("circuit breaker is open", (await Assert.ThrowsAsync<InvalidOperationException>(() => durable.ExecuteAsync(healthy, default))).Message);
    }

    [Fact]
    public async Task The_hosted_worker_retries_a_task_that_keeps_throwing_until_it_is_dead_lettered()
    {
        // A 10 ms base backoff keeps the retries inside the polling window below.
        await using var host = await HostAsync(s => s.AddSingleton(new OrchestrationCircuitState())
            .Configure<OrchestrationOptions>(o => o.BaseBackoff = TimeSpan.FromMilliseconds(10)).AddHostedService<TaskExecutionWorker>());
        // Single() requires the worker to be the only hosted service in the container.
        var worker = host.GetServices<IHostedService>().Single();
        await worker.StartAsync(default);
        var orphan = NewTask(AgentId.New(), "no charter"); // every run throws
        // The worker takes the task from the queue; the test only watches its status.
        await host.GetRequiredService<ITaskQueue>().EnqueueAsync(orphan, default);
        var lifecycle = host.GetRequiredService<ITaskLifecycleStore>();
        // Polls at most 200 times, 50 ms apart, which is about ten seconds, and stops early once
        // the status is DeadLettered.
        for (var i = 0; i < 200 && await lifecycle.GetStatusAsync(orphan.Id, default) != AgentTaskStatus.DeadLettered; i++) await Task.Delay(50);
        await worker.StopAsync(default);

        // Three attempts in all: two retries and then a final failure.
        Assert.Equal([TaskTransitionKind.Retried, TaskTransitionKind.Retried, TaskTransitionKind.Failed],
            (await host.GetRequiredService<ITaskTransitionStore>().GetAsync(orphan.Id, default)).Select(t => t.Kind));
    }

    [Fact]
    public async Task The_evaluation_harness_computes_run_metrics_from_a_runs_audit_and_trajectory()
    {
        // Inserted at index 0, ahead of the wildcard allow, this rule denies every use-skill
        // resource.
        await using var host = await HostAsync(s => s.Configure<PolicyEngineOptions>(o =>
            o.Rules.Insert(0, new PolicyRule("no-skills", PolicyEffect.Deny, "*", "use-skill:*", "*", RiskTier.CognitiveOnly, "no skills"))), "note", "use-skill");
        // Two identical notes around one use-skill proposal that the policy denies, then a finish.
        _model.Enqueue(Note("same")).Enqueue(Act("use-skill", ToolOperation.Execute, "skill/x", new { skillName = "x", arguments = new { } }))
            .Enqueue(Note("same")).Enqueue(Finish());
        var task = NewTask(_agent, "note twice");

        var result = await RunAsync(host, task);
        // The metrics are computed from the run result, the recorded trajectory, the task's audit
        // entries and the goal.
        var metrics = host.GetRequiredService<EvaluationHarness>().Evaluate(result,
            await host.GetRequiredService<ITrajectoryRecorder>().GetAsync(task.Id, default),
            await host.GetRequiredService<IAuditLog>().GetForTaskAsync(task.Id, default), task.Goal);

        // The task counts as a success even though a denied call makes it break its constraints.
        Assert.Equal((true, false), (metrics.TaskSuccess, metrics.ConstraintCompliance));
        // Three calls: two notes and the denied use-skill. That is two distinct tools, one repeat
        // (the identical second note), one unauthorized attempt and no escalations.
        Assert.Equal((3, 2, 1, 1, 0), (metrics.ToolCalls, metrics.DistinctTools, metrics.RepeatedActions, metrics.UnauthorizedAttempts, metrics.Escalations));
        // 600 is the token total the scripted client reports for this run's four answers.
        Assert.Equal((1.0, 600L), (metrics.RecoveryQuality, metrics.TotalTokens));
    }
}

/// <summary>A host's runtime for coordinators that outlive a scope: each run gets a scope of its own.</summary>
file sealed class ScopedRuntime(IServiceScopeFactory scopes) : ILocalAgentRuntime
{
    /// <summary>
    /// Opens a scope for each run and disposes it when the run ends; the cancellation token is
    /// passed through.
    /// </summary>
    public async Task<AgentRunResult> RunAsync(AgentTask task, CancellationToken cancellationToken)
    {
        await using var scope = scopes.CreateAsyncScope();
        return await scope.ServiceProvider.GetRequiredService<ILocalAgentRuntime>().RunAsync(task, cancellationToken);
    }
}
