using AgentPlatform.Abstractions;
using AgentPlatform.Application;
using AgentPlatform.Application.Trajectory;
using AgentPlatform.Infrastructure.InMemory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AgentPlatform.Infrastructure.Trajectory;

// Replays a task by reconstructing both the task and its charter from the
// recorded trajectory. Recorded model and gateway responses are substituted.
// The production LocalAgentRuntime is re-run through replay adapters; no
// second engine is used.

public sealed class TrajectoryReplayer : ITrajectoryReplayer
{
    private readonly ITrajectoryRecorder recorder;
    private readonly ICharterStore charterStore;
    private readonly TimeProvider timeProvider;
    private readonly ILoggerFactory loggerFactory;
    private readonly IToolRegistry tools;

    /// <summary>The registry supplies the tool definitions the replayed decisions are validated against.</summary>
    public TrajectoryReplayer(
        ITrajectoryRecorder recorder,
        ICharterStore charterStore,
        TimeProvider timeProvider,
        ILoggerFactory loggerFactory,
        IToolRegistry tools)
    {
        this.recorder = recorder;
        this.charterStore = charterStore;
        this.timeProvider = timeProvider;
        this.loggerFactory = loggerFactory;
        this.tools = tools;
    }

    public async Task<AgentRunResult> ReplayAsync(TaskId recordedTaskId, CancellationToken ct)
    {
        var events = await recorder.GetAsync(recordedTaskId, ct).ConfigureAwait(false);
        if (events.Count == 0)
            throw new InvalidOperationException($"No trajectory recorded for task {recordedTaskId}.");

        // Throws if events exist but none is TaskStarted. The first TaskStarted event supplies the
        // agent id and the payload the task is rebuilt from.
        var start = events.First(e => e.Kind == TrajectoryEventKind.TaskStarted);
        var charter = await charterStore.GetAsync(start.AgentId, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"No charter for agent {start.AgentId} to replay against.");

        // The task keeps the recorded task id. The agent id comes from the stored charter rather
        // than from the event.
        var task = ReconstructTask(start, recordedTaskId, charter.AgentId);
        // Both adapters are built from the full event list, so recorded responses stand in for
        // live model and gateway calls.
        var replayModel = ReplayModelClient.FromTrajectory(events);
        var replayGateway = ReplayActionGateway.FromTrajectory(events);

        // A private store holding only this charter, so the runtime resolves exactly the replayed
        // charter.
        var charters = new InMemoryCharterStore();
        await charters.PutAsync(charter, ct).ConfigureAwait(false);

        // Fresh in-memory stores and a new recorder mean the replay writes nothing into the shared
        // stores or into the recorder it read from. Escalations go to a null service, and options
        // are defaults.
        var runtime = new LocalAgentRuntime(
            charters,
            new ReplayContextRouter(charter, tools.Definitions.Where(t => charter.AllowedTools.Contains(t.Name)).ToList()),
            replayModel,
            replayGateway,
            new InMemoryCheckpointStore(),
            new InMemoryTaskTransitionStore(),
            new InMemoryTrajectoryRecorder(),
            new NullEscalationService(),
            new HeuristicGoalSatisfactionVerifier(),
            new Domain.StructuralPlanCritic(),
            timeProvider,
            Options.Create(new AgentRuntimeOptions()),
            loggerFactory.CreateLogger<LocalAgentRuntime>());

        return await runtime.RunAsync(task, ct).ConfigureAwait(false);
    }

    private static AgentTask ReconstructTask(TrajectoryEvent start, TaskId taskId, AgentId agentId)
    {
        var root = System.Text.Json.JsonDocument.Parse(start.PayloadJson).RootElement;
        // A missing or null description falls back to "replayed".
        var description = root.TryGetProperty("description", out var d) ? d.GetString() ?? "replayed" : "replayed";
        return new AgentTask(taskId, agentId, AgentGoal.Simple(description),
            null, DateTimeOffset.UnixEpoch);
    }
}

/// <summary>Fixed route; context assembly is irrelevant under replay.</summary>
internal sealed class ReplayContextRouter : IContextRouter
{
    private readonly AgentCharter charter;
    private readonly IReadOnlyList<ToolDefinition> tools;

    public ReplayContextRouter(AgentCharter charter, IReadOnlyList<ToolDefinition> tools) => (this.charter, this.tools) = (charter, tools);

    public Task<RoutedContext> RouteAsync(
        AgentTask task, AgentState state, AgentCharter charter, TaskPhase phase, CancellationToken cancellationToken)
    {
        // Every call returns the same context: the constructor's charter objective as one verified
        // item plus the goal and the charter's registered tools (the decision validator checks
        // each replayed action against them), with a 1000-token budget. State, phase and the
        // charter argument do not change it.
        var context = new ModelContext(
            [new ContextItem("charter", this.charter.Objective, Abstractions.TrustLevel.SystemPolicy)],
            task.Goal,
            [],
            tools,
            new TokenAllocation(1000, 0, 0, 0, 0));
        return Task.FromResult(new RoutedContext(
            context, ModelPreference.Executor, ReasoningDepth.Fast, 1000));
    }
}
