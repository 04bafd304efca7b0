/*
 * Drives LocalAgentRuntime end to end with in-memory stores, a scripted model and real file tools
 * rooted in a temporary directory. CreateAsync stores a writer charter and wires the tool
 * registry, policy rules, action gateway, context router and goal verifier. It returns a runtime
 * plus a fresh task. Each test then runs the task and inspects the shared transition, checkpoint,
 * audit, trajectory and escalation records. xUnit creates one instance per test, so these fields
 * start empty for each test. A test that calls CreateAsync several times shares them across its
 * runs, so it filters by task id or reads the latest entry. Dispose deletes the directory.
 */
using System.Text.Json;
using AgentPlatform.Abstractions;
using AgentPlatform.Application;
using AgentPlatform.Domain;
using AgentPlatform.Infrastructure.InMemory;
using AgentPlatform.Memory;
using AgentPlatform.ModelRuntime;
using AgentPlatform.Policy;
using AgentPlatform.Tools;
using AgentPlatform.Tools.Toolkit;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace AgentPlatform.Tests;

public sealed class RuntimeTests : IDisposable
{
    private static readonly TimeProvider Clock = TimeProvider.System;
    /// <summary>
    /// Each test instance gets its own temporary directory. The file tools use it as their root,
    /// and Dispose deletes it recursively.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("runtime-").FullName;
    private readonly InMemoryCharterStore _charters = new();
    private readonly InMemoryCheckpointStore _checkpoints = new();
    private readonly InMemoryTaskTransitionStore _transitions = new();
    private readonly InMemoryTrajectoryRecorder _trajectory = new();
    private readonly InMemoryAuditLog _audit = new();
    private readonly InMemoryApprovalService _approvals = new(Clock);
    /// <summary>
    /// One recorder serves every runtime a test builds, so Seen accumulates across runs. The tests
    /// read its last entry or filter it by task id.
    /// </summary>
    private readonly RecordingEscalation _escalation = new();

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>Counts escalations and answers each with one directive.</summary>
    private sealed class RecordingEscalation : IEscalationService
    {
        public List<AgentEscalation> Seen { get; } = [];
        /// <summary>
        /// The default is Defer. A test may change the answer before a later run, and the change
        /// holds for the rest of that test.
        /// </summary>
        public EscalationDirectiveKind Answer { get; set; } = EscalationDirectiveKind.Defer;

        public Task<EscalationDirective> EscalateAsync(AgentEscalation escalation, CancellationToken cancellationToken)
        {
            Seen.Add(escalation);
            return Task.FromResult(new EscalationDirective(Answer, "try something else"));
        }
    }

    private static AgentDecision Act(string tool, ToolOperation operation, string resource, object arguments) =>
        new(DecisionKind.Act, [new BeliefUpdate("step", tool, 0.8)],
            new AgentActionProposal(ProposalId.New(), tool, operation, JsonSerializer.SerializeToElement(arguments), resource, "needed", "done"),
            null, 0.9, 0.1, 0.1, false, null);

    /// <summary>
    /// A finish with no proposal. Whether it ends the run as Completed is left to the goal
    /// verifier, as the unmet-goal case shows.
    /// </summary>
    private static AgentDecision Finish() => new(DecisionKind.Finish, [], null, null, 0.95, 0.1, 0, false, null);

    /// <summary>
    /// maxSteps goes into the charter's budget and approvalTier into the policy options. These are
    /// the two settings the tests vary between runs.
    /// </summary>
    private async Task<(LocalAgentRuntime Runtime, AgentTask Task)> CreateAsync(
        AgentGoal goal, IEnumerable<AgentDecision> script, int maxSteps = 12, RiskTier approvalTier = RiskTier.SignificantSharedWrite)
    {
        var model = new ScriptedModelClient();
        // Decisions are queued in script order, one for each model call the runtime makes.
        foreach (var decision in script) model.Enqueue(decision);
        var agent = AgentId.New();
        // The charter names only write-file and read-file, the two tools registered below.
        var charter = new AgentCharter(agent, new AgentRole("writer"), "keep notes", new HashSet<string> { "notes" },
            new HashSet<string> { "write-file", "read-file" }, new HashSet<string>(), [],
            ResourceBudget.Default with { MaxSteps = maxSteps }, RiskPolicy.Conservative,
            new MemoryScope(MemoryScopeKind.AgentOnly, MemoryScopeKind.AgentOnly, new HashSet<MemoryKind>()),
            new WorkspaceScope(AccessScope.None));
        await _charters.PutAsync(charter, default);

        var tools = new ToolRegistry([
            new TypedToolAdapter<WriteFileRequest, WriteFileResult>(new WriteFileTool(_root), TrustLevel.Local, Clock),
            new TypedToolAdapter<ReadFileRequest, ReadFileResult>(new ReadFileTool(_root), TrustLevel.Local, Clock)]);
        // With the default approval tier, the first test's write runs straight through. The
        // approval test lowers the tier to ReversibleWrite, and the same kind of write then parks.
        var policy = new PolicyEngineOptions
        {
            ApprovalTier = approvalTier,
            Rules =
            [
                new PolicyRule("write", PolicyEffect.Allow, "writer", "write-file:Write", "workspace/*", RiskTier.SignificantSharedWrite, "notes"),
                new PolicyRule("read", PolicyEffect.Allow, "writer", "read-file:Read", "workspace/*", RiskTier.ReadOnly, "notes"),
            ],
        };
        var gateway = new AgentActionGateway(tools, new DeterministicRiskEngine(Options.Create(new RiskEngineOptions())),
            new InMemoryPolicyEngine(Options.Create(policy)), new CapabilityTokenService(Clock), _approvals,
            new DefaultToolFirewall(new HeuristicInjectionClassifier(), Options.Create(new ToolFirewallOptions())),
            [new StructuralPostconditionVerifier()], new InMemoryToolExecutionStore(), new InMemoryResourceLockService(),
            _charters, _transitions, _audit, new InMemoryAgentCompetenceProvider(Options.Create(new AgentCompetenceOptions())),
            Clock, Options.Create(new ActionGatewayOptions()), NullLogger<AgentActionGateway>.Instance);
        var router = new DefaultContextRouter(tools, new InMemoryMemoryStore(Clock),
            new InMemoryGlobalWorkspace(new DefaultSalienceScorer(Options.Create(new SalienceOptions())), Clock, NullLogger<InMemoryGlobalWorkspace>.Instance),
            new InMemorySemanticMemoryIndex(new HashingEmbeddingGenerator()), Options.Create(new ContextRouterOptions()));
        var verifier = new CriteriaGoalSatisfactionVerifier([new ActionSucceededEvaluator()], Options.Create(new GoalVerificationOptions()));
        // The runtime shares the charter, checkpoint, transition, trajectory and escalation
        // objects held in the fields above. That sharing is how the tests observe its work.
        var runtime = new LocalAgentRuntime(_charters, router, model, gateway, _checkpoints, _transitions, _trajectory,
            _escalation, verifier, new StructuralPlanCritic(), Clock, Options.Create(new AgentRuntimeOptions()), NullLogger<LocalAgentRuntime>.Instance);
        return (runtime, new AgentTask(TaskId.New(), agent, goal, null, Clock.GetUtcNow()));
    }

    /// <summary>
    /// Lists a task's transition kinds in the order the store returns them, for both exact-sequence
    /// and membership checks.
    /// </summary>
    private async Task<List<TaskTransitionKind>> KindsAsync(TaskId task) =>
        (await _transitions.GetAsync(task, default)).Select(t => t.Kind).ToList();

    [Fact]
    public async Task A_task_runs_from_decision_through_the_gateway_to_a_completed_result()
    {
        var (runtime, task) = await CreateAsync(AgentGoal.Simple("note the shopping"),
            [Act("write-file", ToolOperation.Write, "workspace/todo.txt", new { path = "todo.txt", content = "buy milk" }), Finish()]);

        var result = await runtime.RunAsync(task, default);

        Assert.Equal(RunStatus.Completed, result.Status);
        // Two steps because each model call counts, the Act and the Finish. One tool call for the
        // single write.
        Assert.Equal((2, 1), (result.Steps, result.ToolCalls));
        Assert.Equal("buy milk", await File.ReadAllTextAsync(Path.Combine(_root, "todo.txt")));
        Assert.Equal(
            [TaskTransitionKind.Started, TaskTransitionKind.ActionSelected, TaskTransitionKind.PolicyEvaluated, TaskTransitionKind.ToolStarted,
             TaskTransitionKind.Verified, TaskTransitionKind.EffectCommitted, TaskTransitionKind.Finished],
            await KindsAsync(task.Id));
        var checkpoint = (await _checkpoints.GetLatestAsync(task.Id, default))!;
        Assert.True(checkpoint.Version >= 2);
        // After the action is committed, no action remains in flight in the latest checkpoint.
        Assert.Null(checkpoint.InFlightAction);
        Assert.True(Assert.Single(checkpoint.ActionHistory).Succeeded);
        var audit = await _audit.GetForTaskAsync(task.Id, default);
        Assert.Contains(audit, e => e.Category == AuditCategory.Policy);
        Assert.Contains(audit, e => e.Category == AuditCategory.ToolExecution && e.Outcome == "committed");
        // There are two Decision events, one for each model call. Tool events appear only for the
        // write.
        Assert.Equal([TrajectoryEventKind.TaskStarted, TrajectoryEventKind.Decision, TrajectoryEventKind.ToolCalled, TrajectoryEventKind.ActionCompleted, TrajectoryEventKind.Decision],
            (await _trajectory.GetAsync(task.Id, default)).Select(e => e.Kind));
    }

    [Fact]
    public async Task A_parked_approval_resumes_the_same_action_once_approved()
    {
        var (runtime, task) = await CreateAsync(AgentGoal.Simple("write the plan"),
            [Act("write-file", ToolOperation.Write, "workspace/plan.txt", new { path = "plan.txt", content = "v1" }), Finish()],
            approvalTier: RiskTier.ReversibleWrite);

        // The write meets the lowered approval tier, so this run stops before the tool runs and
        // the file does not exist yet.
        var parked = await runtime.RunAsync(task, default);
        Assert.Equal(RunStatus.WaitingForApproval, parked.Status);
        Assert.False(File.Exists(Path.Combine(_root, "plan.txt")));

        // After the request is approved, the task is run again. The parked write is carried out,
        // and the file's v1 content shows it is the same action.
        await _approvals.DecideAsync(parked.PendingApproval!.Value, true, "operator", "fine", default);
        var resumed = await runtime.RunAsync(task, default);

        Assert.Equal(RunStatus.Completed, resumed.Status);
        Assert.Equal("v1", await File.ReadAllTextAsync(Path.Combine(_root, "plan.txt")));
        var kinds = await KindsAsync(task.Id);
        Assert.Contains(TaskTransitionKind.ApprovalRequested, kinds);
        Assert.Contains(TaskTransitionKind.ApprovalResolved, kinds);
        // Exactly one commit across both runs, so the write was not dispatched twice.
        Assert.Single(kinds, k => k == TaskTransitionKind.EffectCommitted);
    }

    [Fact]
    public async Task The_loop_escalates_on_repetition_and_stops_at_the_budget_and_on_unmet_goals()
    {
        // The same read three times is a loop: the third is not run, and the run is escalated.
        var (looping, loopTask) = await CreateAsync(AgentGoal.Simple("read"),
            Enumerable.Range(0, 3).Select(_ => Act("read-file", ToolOperation.Read, "workspace/a.txt", new { path = "a.txt" })));
        // With the default Defer answer, the test expects the run to end as Escalated with a loop
        // trigger.
        var looped = await looping.RunAsync(loopTask, default);
        Assert.Equal((RunStatus.Escalated, EscalationTrigger.LoopDetected), (looped.Status, _escalation.Seen.Last().Trigger));
        // Only the first two reads ran. The third identical read was stopped as a repeat.
        Assert.Equal(2, looped.ToolCalls);

        // Steps are metered per model call; the budget ends the run whatever the model wants.
        _escalation.Answer = EscalationDirectiveKind.RevisePlanAndContinue;
        // Five reads of different files, so no loop is seen. With maxSteps 3 the run ends after
        // the third model call, even though escalation answers RevisePlanAndContinue.
        var (metered, meteredTask) = await CreateAsync(AgentGoal.Simple("read a lot"),
            Enumerable.Range(0, 5).Select(i => Act("read-file", ToolOperation.Read, $"workspace/{i}.txt", new { path = $"{i}.txt" })), maxSteps: 3);
        var exhausted = await metered.RunAsync(meteredTask, default);
        Assert.Equal((RunStatus.BudgetExhausted, 3), (exhausted.Status, exhausted.Steps));
        Assert.Equal(EscalationTrigger.BudgetExhausted, _escalation.Seen.Last().Trigger);

        // A finish the goal's criteria do not support is never Completed.
        var goal = new AgentGoal("write the report", [], [],
            [new GoalCriterion("written", "the report was written", "action-succeeded", new Dictionary<string, string> { ["tool"] = "write-file" })]);
        // Four Finish decisions and no action, so the criterion that write-file succeeded can
        // never hold. Each finish is rejected, and the repeated rejections are escalated.
        var (finishing, finishTask) = await CreateAsync(goal, Enumerable.Range(0, 4).Select(_ => Finish()), maxSteps: 4);
        var unmet = await finishing.RunAsync(finishTask, default);
        Assert.NotEqual(RunStatus.Completed, unmet.Status);
        Assert.Contains(TaskTransitionKind.ResultRejected, await KindsAsync(finishTask.Id));
        Assert.Contains(_escalation.Seen, e => e.TaskId == finishTask.Id && e.Trigger == EscalationTrigger.RepeatedFailures);
    }

    [Fact]
    public async Task An_action_checkpointed_but_never_dispatched_runs_once_on_resume()
    {
        var (runtime, task) = await CreateAsync(AgentGoal.Simple("write once"), [Finish()]);
        var intent = Act("write-file", ToolOperation.Write, "workspace/once.txt", new { path = "once.txt", content = "1" });
        // Seeds version 1 of a checkpoint whose in-flight action was saved but never executed. The
        // next run must reconcile it.
        await _checkpoints.SaveAsync(AgentState.Initial(task.AssignedAgent, task.Id, Clock.GetUtcNow()) with { InFlightAction = intent, Version = 1 }, default);

        // The script holds only Finish, so the file can only come from the checkpointed intent.
        var result = await runtime.RunAsync(task, default);

        Assert.Equal(RunStatus.Completed, result.Status);
        Assert.Equal("1", await File.ReadAllTextAsync(Path.Combine(_root, "once.txt")));
        Assert.Contains(TaskTransitionKind.Reconciled, await KindsAsync(task.Id));
    }
}
