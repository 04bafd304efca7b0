using System.Text.Json;
using AgentPlatform.Abstractions;
using AgentPlatform.Domain;
using AgentPlatform.Observability;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AgentPlatform.Application;

/// <summary>
/// The agent run loop. Each step routes the context, asks the model for one structured decision,
/// validates it, and acts through the gateway, folding the result back into the checkpointed
/// state. Budgets are metered per model call; loops, stagnation and repeated failures escalate
/// through a cognitive packet; an action waiting on approval parks the run, and a later run of the
/// same task resumes it; an action left in flight by a crash is reconciled before anything else;
/// a finish is accepted only when the goal verifier agrees.
/// </summary>
public sealed class LocalAgentRuntime(
    ICharterStore charters,
    IContextRouter router,
    IStructuredModelClient model,
    IAgentActionGateway gateway,
    ICheckpointStore checkpoints,
    ITaskTransitionStore transitions,
    ITrajectoryRecorder trajectory,
    IEscalationService escalation,
    IGoalSatisfactionVerifier goalVerifier,
    IPlanCritic planCritic,
    TimeProvider timeProvider,
    IOptions<AgentRuntimeOptions> options,
    ILogger<LocalAgentRuntime> logger) : ILocalAgentRuntime
{
    private readonly AgentRuntimeOptions _options = options.Value;
    private readonly TimeProvider _timeProvider = timeProvider;
    private readonly IContextRouter _router = router;
    private readonly IAgentActionGateway _gateway = gateway;
    private readonly IStructuredModelClient _model = model;
    private readonly ILogger<LocalAgentRuntime> _logger = logger;
    private readonly IGoalSatisfactionVerifier _goalVerifier = goalVerifier;
    private readonly IPlanCritic _planCritic = planCritic;
    private readonly IEscalationService _escalation = escalation;
    private readonly ICheckpointStore _checkpoints = checkpoints;
    private readonly ITaskTransitionStore _transitions = transitions;
    private readonly ITrajectoryRecorder _trajectory = trajectory;
    private readonly DecisionValidator _validator = new();
    private readonly EscalationEvaluator _escalations = new();

    public async Task<AgentRunResult> RunAsync(AgentTask task, CancellationToken cancellationToken)
    {
        var started = timeProvider.GetTimestamp();
        using var span = AgentTelemetry.StartAgentSpan("agent.run", task.AssignedAgent.ToString(), task.Id.ToString(), task.ParentTaskId?.ToString());
        var charter = await charters.GetAsync(task.AssignedAgent, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"No charter for agent {task.AssignedAgent}.");
        AgentState state;
        try
        {
            state = await LoadStateAsync(task, charter, cancellationToken).ConfigureAwait(false);
        }
        catch (NotSupportedException ex)
        {
            // A checkpoint this runtime cannot read (one from a newer runtime) is refused, not misread.
            return new AgentRunResult(task.Id, RunStatus.Failed, "checkpoint refused: " + ex.Message, 0, 0, ModelUsageTotals.Zero);
        }

        var run = new Run(task, charter, state, this);
        try
        {
            return await run.ExecuteAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            AgentTelemetry.RecordRunDuration(timeProvider.GetElapsedTime(started).TotalMilliseconds);
        }
    }

    private async Task<AgentState> LoadStateAsync(AgentTask task, AgentCharter charter, CancellationToken ct)
    {
        if (await checkpoints.GetLatestAsync(task.Id, ct).ConfigureAwait(false) is { } saved)
        {
            return saved;
        }

        var now = timeProvider.GetUtcNow();
        await trajectory.RecordAsync(new TrajectoryEvent(task.Id, task.AssignedAgent, 0, TrajectoryEventKind.TaskStarted, now,
            JsonSerializer.Serialize(new { description = task.Goal.Description }, PlatformJson.Standard)), ct).ConfigureAwait(false);
        await transitions.AppendAsync(new TaskTransition(task.Id, TaskTransitionKind.Started, now, task.Goal.Description), ct).ConfigureAwait(false);
        return AgentState.Initial(task.AssignedAgent, task.Id, now) with
        {
            DataPlacement = DataPlacements.MostRestrictive(charter.DataPlacement, task.DataPlacement),
        };
    }

    /// <summary>One run of one task: its state, its meters and its detectors.</summary>
    private sealed class Run
    {
        private readonly AgentTask _task;
        private readonly AgentCharter _charter;
        private readonly LocalAgentRuntime _rt;
        private readonly BudgetTracker _budget;
        private LoopDetector _loops;
        private StagnationDetector _stagnation;
        private AgentState _state;
        private ModelUsageTotals _usage = ModelUsageTotals.Zero;
        private int _consecutiveFailures;
        private int _modelFailures;
        private int _planCriticRounds;
        private string _lastOutcome = "";

        public Run(AgentTask task, AgentCharter charter, AgentState state, LocalAgentRuntime runtime)
        {
            (_task, _charter, _state, _rt) = (task, charter, state, runtime);
            var limits = Budgets.Effective(charter.Budget, task.BudgetCeiling);
            var now = runtime._timeProvider.GetUtcNow();
            var elapsed = now - state.StartedAt - (limits.CountApprovalWait ? TimeSpan.Zero : state.ApprovalWait);
            _budget = new BudgetTracker(limits, runtime._timeProvider, elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed);
            for (var i = 0; i < state.StepCount; i++) _budget.RecordStep();
            for (var i = 0; i < state.ToolCallCount; i++) _budget.RecordToolCall();
            _budget.RecordTokens(state.TokensUsed);
            _loops = new LoopDetector(runtime._options.LoopRepetitionThreshold, runtime._options.LoopDetectionWindow);
            _stagnation = new StagnationDetector(runtime._options.MaxStagnantSteps);
        }

        private DateTimeOffset Now => _rt._timeProvider.GetUtcNow();

        private DataPlacement Placement => DataPlacements.MostRestrictive(_charter.DataPlacement, _task.DataPlacement, _state.DataPlacement);

        public async Task<AgentRunResult> ExecuteAsync(CancellationToken ct)
        {
            if (await ResumeAsync(ct).ConfigureAwait(false) is { } ended)
            {
                return ended;
            }

            while (true)
            {
                ct.ThrowIfCancellationRequested();
                var budget = _budget.Check();
                if (budget.IsExhausted)
                {
                    return await ExhaustedAsync(budget, null, ct).ConfigureAwait(false);
                }

                var routed = await _rt._router.RouteAsync(_task, _state, _charter, _state.Phase, ct).ConfigureAwait(false);
                var reservation = _budget.CheckTokenReservation(routed.MaxOutputTokens);
                if (reservation.IsExhausted)
                {
                    return await ExhaustedAsync(reservation, null, ct).ConfigureAwait(false);
                }

                // A model call counts as a step whether or not it succeeds.
                _budget.RecordStep();
                _state = _state with { StepCount = _state.StepCount + 1 };
                var decision = await DecideAsync(routed, ct).ConfigureAwait(false);
                if (decision is null)
                {
                    if (_modelFailures >= _rt._options.MaxConsecutiveFailures)
                    {
                        return await FailAsync(TaskTransitionKind.Failed, $"model unavailable after {_modelFailures} failed calls", ct).ConfigureAwait(false);
                    }

                    continue;
                }

                var outcome = await StepAsync(decision, routed.Context.AllowedTools, ct).ConfigureAwait(false);
                if (outcome.Ended is { } result)
                {
                    return result;
                }

                var stagnant = _stagnation.RecordAndDetect(_state, outcome.Succeeded);
                var trigger = _rt._escalations.Evaluate(decision, _charter, _budget.Check(), _consecutiveFailures, outcome.Loop, stagnant);
                if (trigger is null && _consecutiveFailures >= _rt._options.MaxConsecutiveFailures)
                {
                    trigger = EscalationTrigger.RepeatedFailures;
                }

                if (trigger is { } t)
                {
                    var reason = t switch
                    {
                        EscalationTrigger.LoopDetected when stagnant && !outcome.Loop => $"stagnation: no new evidence for {_rt._options.MaxStagnantSteps} steps",
                        EscalationTrigger.LoopDetected => "loop detected: the same action was proposed repeatedly",
                        EscalationTrigger.ExplicitOperatorRequest => decision.EscalationReason ?? "the agent asked to escalate",
                        EscalationTrigger.RepeatedFailures => $"{_consecutiveFailures} consecutive failed steps; last: {_lastOutcome}",
                        EscalationTrigger.BudgetExhausted => _budget.Check().Detail,
                        _ => $"charter escalation rule {t} crossed",
                    };
                    if (await EscalateAsync(t, reason, decision, ct).ConfigureAwait(false) is { } escalated)
                    {
                        return escalated;
                    }
                }
            }
        }

        /// <summary>Settles an action a previous run left parked or in flight; a non-null result ends the run.</summary>
        private async Task<AgentRunResult?> ResumeAsync(CancellationToken ct)
        {
            if (_state.ParkedAt is { } parkedAt)
            {
                _state = _state with { ParkedAt = null, ApprovalWait = _state.ApprovalWait + (Now - parkedAt) };
                if (_state.InFlightAction is { } parked)
                {
                    // The parked proposal goes back through the gateway unchanged: its approval is
                    // found by the proposal id. It was counted when it was parked.
                    return (await ActAsync(parked, ct, resumed: true).ConfigureAwait(false)).Ended;
                }

                return null;
            }

            if (_state.InFlightAction is not { } inflight)
            {
                return null;
            }

            var settled = await _rt._gateway.ReconcileAsync(_task, _state, inflight, ct).ConfigureAwait(false);
            await TransitionAsync(TaskTransitionKind.Reconciled, $"{settled.Status}: {settled.Detail}", inflight.Action?.Id, ct).ConfigureAwait(false);
            return settled.Status switch
            {
                ReconciliationStatus.Applied => (await FoldAsync(inflight, settled.Result!, ct).ConfigureAwait(false)).Ended,
                ReconciliationStatus.NotApplied => (await ActAsync(inflight, ct).ConfigureAwait(false)).Ended,
                _ => await FailAsync(TaskTransitionKind.Unrecoverable, "interrupted action's outcome is unknown: " + settled.Detail, ct).ConfigureAwait(false),
            };
        }

        private async Task<AgentDecision?> DecideAsync(RoutedContext routed, CancellationToken ct)
        {
            var request = new ModelRequest("agent-step", _state.Phase, routed.Context, nameof(AgentDecision), routed.MaxOutputTokens,
                routed.Preference, routed.Depth, _charter.Role, _task.Id, _task.AssignedAgent, Placement);
            StructuredModelResponse<AgentDecision> response;
            try
            {
                response = await _rt._model.GenerateAsync<AgentDecision>(request, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                _modelFailures++;
                _lastOutcome = "model call failed: " + ex.Message;
                _rt._logger.LogWarning(ex, "Model call for task {TaskId} failed ({Count} in a row).", _task.Id, _modelFailures);
                return null;
            }

            _modelFailures = 0;
            _usage = _usage.Add(response.Usage);
            _budget.RecordTokens(response.Usage.TotalTokens);
            _state = _state with { TokensUsed = _state.TokensUsed + response.Usage.TotalTokens, Phase = TaskPhase.Executing };
            var decision = response.Value;
            // Every proposal gets an id of the platform's own; one the model supplies could repeat.
            if (decision.Action is { } action)
            {
                var prepared = await _rt._gateway.PrepareProposalAsync(_task, action with { Id = ProposalId.New() }, ct).ConfigureAwait(false);
                decision = decision with { Action = prepared };
            }

            await RecordAsync(TrajectoryEventKind.Decision, decision, ct).ConfigureAwait(false);
            return decision;
        }

        private async Task<StepOutcome> StepAsync(AgentDecision decision, IReadOnlyList<ToolDefinition> tools, CancellationToken ct)
        {
            var valid = _rt._validator.Validate(decision, _charter, tools);
            if (!valid.IsSuccess)
            {
                _consecutiveFailures++;
                _lastOutcome = $"{valid.Error.Code}: {valid.Error.Message}";
                await TransitionAsync(TaskTransitionKind.ResultRejected, _lastOutcome, decision.Action?.Id, ct).ConfigureAwait(false);
                Observe("decision-validator", $"Your last decision was rejected ({_lastOutcome}). Correct it and decide again.");
                return StepOutcome.Continue;
            }

            FoldBeliefs(decision);
            switch (decision.Kind)
            {
                case DecisionKind.Act:
                    var action = decision.Action!;
                    if (_loops.RecordAndDetect(action))
                    {
                        _consecutiveFailures++;
                        _lastOutcome = $"repeated {action.ToolName}:{action.Operation} on {action.Resource}";
                        return new StepOutcome(null, false, true);
                    }

                    await TransitionAsync(TaskTransitionKind.ActionSelected, $"{action.ToolName}:{action.Operation} on {action.Resource}", action.Id, ct).ConfigureAwait(false);
                    await RecordAsync(TrajectoryEventKind.ToolCalled, new { tool = action.ToolName, arguments = CanonicalJson.Serialize(action.Arguments) }, ct).ConfigureAwait(false);
                    return await ActAsync(decision, ct).ConfigureAwait(false);

                case DecisionKind.RevisePlan:
                    return await RevisePlanAsync(decision.RevisedPlan!, tools, ct).ConfigureAwait(false);

                case DecisionKind.Finish:
                    var satisfaction = await _rt._goalVerifier.VerifyAsync(_task, _state, ct).ConfigureAwait(false);
                    if (satisfaction.Satisfied)
                    {
                        await TransitionAsync(TaskTransitionKind.Finished, "agent finished", null, ct).ConfigureAwait(false);
                        await CheckpointAsync(_state, ct).ConfigureAwait(false);
                        return new StepOutcome(Result(RunStatus.Completed, _lastOutcome.Length > 0 ? _lastOutcome : "finished"), true, false);
                    }

                    _consecutiveFailures++;
                    _lastOutcome = "finish rejected: " + string.Join("; ", satisfaction.Reasons);
                    await TransitionAsync(TaskTransitionKind.ResultRejected, _lastOutcome, null, ct).ConfigureAwait(false);
                    Observe("decision-validator", $"The goal is not met yet ({string.Join("; ", satisfaction.Reasons)}). Keep working on it.");
                    return StepOutcome.Continue;

                default:
                    // An Escalate decision is handled by the escalation evaluation after the step.
                    return StepOutcome.Continue;
            }
        }

        private async Task<StepOutcome> RevisePlanAsync(AgentPlan plan, IReadOnlyList<ToolDefinition> tools, CancellationToken ct)
        {
            if (_rt._options.EnablePlanCritic && _planCriticRounds < _rt._options.MaxPlanCriticRounds)
            {
                _planCriticRounds++;
                var critique = await _rt._planCritic.CritiqueAsync(_task, _charter, plan, tools, Placement, ct).ConfigureAwait(false);
                if (!critique.Approved)
                {
                    _lastOutcome = "plan rejected: " + string.Join("; ", critique.Issues);
                    Observe("plan-critic", $"Your plan was rejected by {critique.Critic}: {string.Join("; ", critique.Issues)}. {string.Join(" ", critique.Suggestions)}");
                    return StepOutcome.Continue;
                }
            }

            _state = _state with { Plan = plan with { CurrentStepIndex = 0 }, Phase = TaskPhase.Executing };
            await TransitionAsync(TaskTransitionKind.Planned, plan.Rationale, null, ct).ConfigureAwait(false);
            return StepOutcome.Continue;
        }

        /// <summary>
        /// Dispatches a decision's action: the intent is checkpointed first (a second worker on the
        /// same checkpoint is refused there), then the gateway runs it, then the result is folded in.
        /// </summary>
        private async Task<StepOutcome> ActAsync(AgentDecision decision, CancellationToken ct, bool resumed = false)
        {
            var action = decision.Action!;
            _state = _state with { InFlightAction = decision };
            await CheckpointAsync(_state, ct).ConfigureAwait(false);
            if (!resumed)
            {
                _budget.RecordToolCall();
                _state = _state with { ToolCallCount = _state.ToolCallCount + 1 };
            }

            AgentActionResult result;
            try
            {
                result = await _rt._gateway.ExecuteAsync(_task, _state, decision, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not CheckpointConflictException && (ex is not OperationCanceledException || !ct.IsCancellationRequested))
            {
                // The action may or may not have landed: the gateway's record decides.
                _rt._logger.LogWarning(ex, "Action {ProposalId} of task {TaskId} failed in dispatch; reconciling.", action.Id, _task.Id);
                var settled = await _rt._gateway.ReconcileAsync(_task, _state, decision, ct).ConfigureAwait(false);
                await TransitionAsync(TaskTransitionKind.Reconciled, $"{settled.Status}: {settled.Detail}", action.Id, ct).ConfigureAwait(false);
                switch (settled.Status)
                {
                    case ReconciliationStatus.Applied:
                        result = settled.Result!;
                        break;
                    case ReconciliationStatus.NotApplied:
                        result = new AgentActionResult(action.Id, action.ToolName, false, "dispatch failed: " + ex.Message,
                            AuthorizationDecision.Allowed, null, false, null, TrustLevel.PlatformVerified, TimeSpan.Zero, ErrorCode: "gateway.error");
                        break;
                    default:
                        return new StepOutcome(await FailAsync(TaskTransitionKind.Unrecoverable,
                            $"outcome of {action.ToolName} is unknown: {settled.Detail}", ct).ConfigureAwait(false), false, false);
                }
            }

            if (result.PendingApproval is { } approval)
            {
                _state = _state with { ParkedAt = Now };
                await CheckpointAsync(_state, ct).ConfigureAwait(false);
                return new StepOutcome(Result(RunStatus.WaitingForApproval, "awaiting human approval of " + action.ToolName, approval), false, false);
            }

            if (resumed)
            {
                await TransitionAsync(TaskTransitionKind.ApprovalResolved, "the parked action's approval was decided", action.Id, ct).ConfigureAwait(false);
            }

            return await FoldAsync(decision, result, ct).ConfigureAwait(false);
        }

        /// <summary>Folds an action's result into the state and checkpoints it with nothing in flight.</summary>
        private async Task<StepOutcome> FoldAsync(AgentDecision decision, AgentActionResult result, CancellationToken ct)
        {
            var action = decision.Action!;
            await RecordAsync(TrajectoryEventKind.ActionCompleted, result, ct).ConfigureAwait(false);
            var now = Now;
            var plan = _state.Plan;
            if (result.Succeeded && plan is { } p && p.CurrentStepIndex < p.Steps.Count && p.Steps[p.CurrentStepIndex].ToolName == action.ToolName)
            {
                var steps = p.Steps.ToList();
                steps[p.CurrentStepIndex] = steps[p.CurrentStepIndex] with { Completed = true };
                plan = p with { Steps = steps, CurrentStepIndex = p.CurrentStepIndex + 1 };
            }

            _state = _state with
            {
                InFlightAction = null,
                Plan = plan,
                ActionHistory = [.. _state.ActionHistory, new ActionSummary(action.Id, action.ToolName, action.Operation.ToString(),
                    result.Succeeded, result.Summary, now, result.OutputTrust)],
                PendingObservations = [.. _state.PendingObservations, new AgentObservation($"tool:{action.ToolName}", result.Summary,
                    result.OutputTrust, now, result.Output)],
                // Output that must stay local keeps the rest of the run local too.
                DataPlacement = DataPlacements.MostRestrictive(_state.DataPlacement, result.OutputPlacement),
            };
            await CheckpointAsync(_state, ct).ConfigureAwait(false);

            _lastOutcome = $"{action.ToolName}: {result.Summary}";
            if (result.ErrorCode == "rollback.failed")
            {
                return new StepOutcome(await FailAsync(TaskTransitionKind.Failed, "rollback.failed: " + result.Summary, ct).ConfigureAwait(false), false, false);
            }

            _consecutiveFailures = result.Succeeded ? 0 : _consecutiveFailures + 1;
            return new StepOutcome(null, result.Succeeded, false);
        }

        /// <summary>Escalates through a cognitive packet; a non-null result ends the run.</summary>
        private async Task<AgentRunResult?> EscalateAsync(EscalationTrigger trigger, string reason, AgentDecision? decision, CancellationToken ct)
        {
            AgentTelemetry.Escalations.Add(1);
            var packet = CognitivePacketBuilder.Build(_task, _state, decision, reason);
            await TransitionAsync(TaskTransitionKind.Escalated, $"{trigger}: {reason}", decision?.Action?.Id, ct).ConfigureAwait(false);
            await RecordAsync(TrajectoryEventKind.Escalated, new { trigger = trigger.ToString(), reason }, ct).ConfigureAwait(false);
            var directive = await _rt._escalation.EscalateAsync(
                new AgentEscalation(_task.Id, _task.AssignedAgent, trigger, reason, packet, Now, Placement), ct).ConfigureAwait(false);

            if (trigger == EscalationTrigger.BudgetExhausted)
            {
                return await EndAsync(RunStatus.BudgetExhausted, TaskTransitionKind.Failed, "budget exhausted: " + reason, ct).ConfigureAwait(false);
            }

            switch (directive.Kind)
            {
                case EscalationDirectiveKind.RevisePlanAndContinue:
                    // The reviewer's guidance is advice the agent reads, not an instruction it must obey.
                    Observe("central-model", directive.Guidance);
                    if (directive.RevisedPlan is { } revised)
                    {
                        _state = _state with { Plan = revised };
                    }

                    _consecutiveFailures = 0;
                    _loops = new LoopDetector(_rt._options.LoopRepetitionThreshold, _rt._options.LoopDetectionWindow);
                    _stagnation = new StagnationDetector(_rt._options.MaxStagnantSteps);
                    return null;

                case EscalationDirectiveKind.Defer:
                    // Parked for a person: a later run of the task picks up from here.
                    _state = _state with { ParkedAt = Now };
                    await CheckpointAsync(_state, ct).ConfigureAwait(false);
                    return Result(RunStatus.Escalated, $"escalated ({trigger}): {reason}; {directive.Guidance}");

                default:
                    return await FailAsync(TaskTransitionKind.Failed, $"aborted on escalation ({trigger}): {directive.Guidance}", ct).ConfigureAwait(false);
            }
        }

        private async Task<AgentRunResult> ExhaustedAsync(BudgetCheck budget, AgentDecision? decision, CancellationToken ct) =>
            await EscalateAsync(EscalationTrigger.BudgetExhausted, budget.Detail, decision, ct).ConfigureAwait(false)
            ?? Result(RunStatus.BudgetExhausted, budget.Detail);

        private Task<AgentRunResult> FailAsync(TaskTransitionKind kind, string reason, CancellationToken ct) =>
            EndAsync(RunStatus.Failed, kind, reason, ct);

        private async Task<AgentRunResult> EndAsync(RunStatus status, TaskTransitionKind kind, string reason, CancellationToken ct)
        {
            await TransitionAsync(kind, reason, null, ct).ConfigureAwait(false);
            await CheckpointAsync(_state, ct).ConfigureAwait(false);
            return Result(status, reason);
        }

        public AgentRunResult Result(RunStatus status, string summary, ApprovalId? approval = null) =>
            new(_task.Id, status, summary, _state.StepCount, _state.ToolCallCount, _usage, approval);

        private void FoldBeliefs(AgentDecision decision)
        {
            if (decision.BeliefUpdates.Count == 0)
            {
                return;
            }

            var now = Now;
            var beliefs = _state.Beliefs.ToList();
            foreach (var update in decision.BeliefUpdates)
            {
                beliefs.RemoveAll(b => b.Subject == update.Subject);
                beliefs.Add(new AgentBelief(update.Subject, update.Claim, update.Confidence, TrustLevel.Derived, null, now));
            }

            _state = _state with { Beliefs = beliefs };
        }

        /// <summary>Feedback from the platform for the next step; it is data the model reads, at Derived trust.</summary>
        private void Observe(string source, string content) =>
            _state = _state with { PendingObservations = [.. _state.PendingObservations, new AgentObservation(source, content, TrustLevel.Derived, Now)] };

        private async Task CheckpointAsync(AgentState state, CancellationToken ct)
        {
            _state = state with { Version = state.Version + 1 };
            await _rt._checkpoints.SaveAsync(_state, ct).ConfigureAwait(false);
        }

        public Task TransitionAsync(TaskTransitionKind kind, string detail, ProposalId? proposal, CancellationToken ct) =>
            _rt._transitions.AppendAsync(new TaskTransition(_task.Id, kind, Now, detail, proposal), ct);

        private Task RecordAsync<T>(TrajectoryEventKind kind, T payload, CancellationToken ct) =>
            _rt._trajectory.RecordAsync(new TrajectoryEvent(_task.Id, _task.AssignedAgent, _state.StepCount, kind, Now,
                JsonSerializer.Serialize(payload, PlatformJson.Standard)), ct);
    }

    /// <summary>What one step did: the run's end, if it ended; whether its action succeeded; whether it was a loop.</summary>
    private sealed record StepOutcome(AgentRunResult? Ended, bool Succeeded, bool Loop)
    {
        public static StepOutcome Continue { get; } = new(null, false, false);
    }
}
