using System.Text.Json;
using AgentPlatform.Abstractions;
using AgentPlatform.Domain;
using AgentPlatform.Observability;
using AgentPlatform.Tools;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AgentPlatform.Application;

/// <summary>
/// Single guarded path for agent-initiated tool calls. Authorization, validation
/// and audit all happen here; nothing downstream dispatches tools directly.
/// <para>
/// A plain action executes once. An action on a transactional tool is staged and
/// its effect verified: on failure the staged change is rolled back, on success it
/// is committed. Every dispatched proposal ends in an attempt record, so a
/// redelivered call is served from that record rather than acting twice.
/// </para>
/// </summary>
public sealed class AgentActionGateway(
    IToolRegistry tools,
    IRiskEngine riskEngine,
    IPolicyEngine policyEngine,
    ICapabilityTokenService capabilities,
    IApprovalService approvals,
    IToolFirewall firewall,
    IEnumerable<IActionVerifier> verifiers,
    IToolExecutionStore executionStore,
    IResourceLockService resourceLocks,
    ICharterStore charterStore,
    ITaskTransitionStore transitions,
    IAuditLog audit,
    IAgentCompetenceProvider competence,
    TimeProvider timeProvider,
    IOptions<ActionGatewayOptions> options,
    ILogger<AgentActionGateway> logger,
    ToolToggleService? toolToggles = null,
    IEnumerable<IAgentMiddleware>? middleware = null,
    PlatformEvents? events = null) : IAgentActionGateway
{
    /// <summary>
    /// Maximum approval-detail characters appended to the approval subject. The
    /// detail is tool output and can embed page or stream content, so it is capped.
    /// </summary>
    private const int ApprovalDetailChars = 2000;

    private readonly ActionGatewayOptions _options = options.Value;

    private readonly IReadOnlyList<IAgentMiddleware> _middleware = middleware?.ToList() ?? [];

    // Tool output destined for audit and the next model turn is serialized without
    // HTML escaping so that it stays readable.
    private static readonly System.Text.Json.JsonSerializerOptions RelaxedJson = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public async Task<AgentActionResult> ExecuteAsync(
        AgentTask task, AgentState state, AgentDecision decision, CancellationToken cancellationToken)
    {
        var proposal = decision.Action ?? throw new ArgumentException(
            "Gateway invoked without an action proposal.", nameof(decision));

        using var span = AgentTelemetry.StartAgentSpan(
            "action.execute", task.AssignedAgent.ToString(),
            task.Id.ToString(), task.ParentTaskId?.ToString());
        span?.SetTag("tool.name", proposal.ToolName);

        // A proposal that already has an attempt record reaches the end of that
        // attempt: it returns what happened rather than acting again. This is what
        // makes a redelivered call — a crash, a lost response, a parked turn the
        // planner proposed afresh — safe.
        var recorded = await executionStore.GetAsync(proposal.Id, cancellationToken).ConfigureAwait(false);
        if (recorded is not null)
        {
            logger.LogInformation("Duplicate execution of proposal {ProposalId} served from record.", proposal.Id);
            // The tool may have been unregistered since the attempt; a null tool leaves the
            // recorded placement untouched.
            var prior = tools.TryGet(proposal.ToolName, out var priorTool) ? priorTool : null;
            // The served record is reported as allowed and never as rolled back, whatever the
            // first attempt's authorization or rollback was; only success, summary and error code
            // carry over.
            return WithPlacement(ToActionResult(recorded, AuthorizationDecision.Allowed, null, false), prior);
        }

        var charter = await charterStore.GetAsync(task.AssignedAgent, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"No charter for agent {task.AssignedAgent}.");

        if (!tools.TryGet(proposal.ToolName, out var tool))
        {
            return await DenyAsync(task, proposal, "gateway.unknown_tool",
                $"tool '{proposal.ToolName}' is not registered", cancellationToken).ConfigureAwait(false);
        }

        // An operator-disabled tool is refused before anything else is consulted. A
        // toggle changes what the platform may do even inside a charter that would
        // otherwise allow it, so it is checked on this one place every placement uses.
        if (toolToggles is not null && !toolToggles.IsEnabled(proposal.ToolName, charter.Role.Value))
        {
            return await DenyAsync(task, proposal, "gateway.tool_disabled",
                $"tool '{proposal.ToolName}' is disabled by configuration", cancellationToken)
                .ConfigureAwait(false);
        }

        // A side-effecting call must name the resource it touches. Left to the tool's
        // default it would target the tool itself, and the policy, the resource scope,
        // the lock, the audit line and the verifier would all see a different target
        // from the one the call changes.
        string? resolved;
        try
        {
            resolved = tool.ResolveResource(proposal.Arguments);
        }
        catch (Exception exception)
        {
            // Arguments the resolver cannot read are refused and audited, like any other denial.
            return await DenyAsync(task, proposal, "gateway.resource_unresolved",
                $"tool '{proposal.ToolName}' could not read the resource from its arguments: {exception.Message}",
                cancellationToken).ConfigureAwait(false);
        }
        // Only a tool that declares side effects must resolve a concrete resource: a
        // read and a communication run under the scope a token already carries, and
        // requiring one from them would strand every lookup.
        if (
            resolved is null
            && RequiresResolution(tool.Definition)
            && !_options.AllowUnresolvedResources)
        {
            // A tool that validates its own required arguments is refused as such
            // rather than as an unresolved resource, so the model learns what is
            // missing instead of replaying the same empty call. Only a tool that
            // declares such validation takes this path.
            if (tool is IToolArgumentCheck checkedTool
                && checkedTool.ArgumentError(proposal.Arguments) is { } argumentFault)
            {
                // This denial is not audited and carries the default "policy.denied" code, unlike
                // the DenyAsync refusals around it.
                return Denied(task, proposal, "tool validation failed: arguments: " + argumentFault);
            }

            return await DenyAsync(task, proposal, "gateway.resource_unresolved",
                $"tool '{proposal.ToolName}' declares side effects but the resource its arguments touch could not be determined; check that the arguments name the target the tool's schema requires (a tool without a resource resolver is always refused)",
                cancellationToken).ConfigureAwait(false);
        }

        // A tool's resolver may correct the resource a proposal named, when the
        // declared resource is a placeholder but the call names the real target.
        // It may narrow; it may not move the call outside the scope the tool
        // declared, and the rebound resource is what the rest of the guarded path
        // sees.
        if (resolved is not null && resolved != proposal.Resource)
        {
            if (
                resolved.Contains("..", StringComparison.Ordinal)
                || !GlobMatcher.IsMatch(tool.Definition.ResourceScopePattern, resolved))
            {
                return await DenyAsync(task, proposal, "gateway.resource_out_of_scope",
                    $"the arguments target '{resolved}', outside tool scope '{tool.Definition.ResourceScopePattern}'",
                    cancellationToken).ConfigureAwait(false);
            }

            await AuditAsync(task, AuditCategory.Security, proposal.ToolName,
                $"resource rebound: declared '{proposal.Resource}' -> actual '{resolved}'",
                cancellationToken).ConfigureAwait(false);
            // The declared resource is replaced for every later step, and the decision is rebuilt
            // so the risk engine sees the same action the policy and the lock see.
            proposal = proposal with { Resource = resolved };
            decision = decision with { Action = proposal };
        }

        // Registered action middleware gets a veto before the remaining policy
        // checks. A veto is recorded as a denial of the proposal, through the same
        // audited step a policy denial uses, so the action never dispatches.
        foreach (var mw in _middleware)
        {
            var veto = await MiddlewareInvoker.InvokeVetoAsync(
                () => mw.OnToolExecuteAsync(proposal, cancellationToken), logger).ConfigureAwait(false);
            if (veto is not null)
            {
                return await DenyAsync(task, proposal, "middleware.veto", veto.Message, cancellationToken).ConfigureAwait(false);
            }
        }

        if (
            !charter.AllowedTools.Contains(proposal.ToolName)
            || charter.ForbiddenActions.Contains(proposal.ToolName)
            || charter.ForbiddenActions.Contains($"{proposal.ToolName}:{proposal.Operation}"))
        {
            return await DenyAsync(task, proposal, "gateway.charter_violation",
                $"charter does not permit '{proposal.ToolName}:{proposal.Operation}'", cancellationToken)
                .ConfigureAwait(false);
        }

        var competenceScore = await competence.GetCompetenceAsync(task.AssignedAgent, cancellationToken).ConfigureAwait(false);
        var risk = riskEngine.Assess(charter, proposal, tool.Definition, decision, competenceScore);
        span?.SetTag("risk.tier", (int)risk.Tier);

        var authorization = await policyEngine.AuthorizeAsync(new AuthorizationRequest(
            task.AssignedAgent, charter.Role, task.Id,
            $"{proposal.ToolName}:{proposal.Operation}", proposal.Resource,
            new AuthorizationContext(state.Phase, risk, timeProvider.GetUtcNow(), proposal.Id)), cancellationToken)
            .ConfigureAwait(false);

        // Taint only escalates an allowed call to human approval; a call already needing approval
        // or denied is left as the policy decided.
        if (authorization.Decision == AuthorizationDecision.Allowed)
        {
            var tainted = TaintedSinks(tool.Definition, proposal.Arguments, task, charter, state);
            if (tainted.Count > 0)
            {
                await AuditAsync(task, AuditCategory.Security, proposal.ToolName,
                    "policy.tainted_argument: " + string.Join(", ", tainted), cancellationToken).ConfigureAwait(false);
                // The replacement result carries the tainted-argument policy id, so the transition
                // and audit below record this escalation rather than the original allow.
                authorization = new AuthorizationResult(AuthorizationDecision.RequiresHumanApproval,
                    "policy.tainted_argument",
                    ["argument(s) " + string.Join(", ", tainted) + " carry values copied from untrusted content"]);
            }
        }

        // The transition and audit are written before the denial or approval checks, so every
        // evaluated proposal leaves a trace even when it goes no further.
        await transitions.AppendAsync(new TaskTransition(
            task.Id, TaskTransitionKind.PolicyEvaluated, timeProvider.GetUtcNow(),
            $"{authorization.Decision} by {authorization.PolicyId}: {string.Join("; ", authorization.Reasons)}",
            proposal.Id), cancellationToken).ConfigureAwait(false);
        await AuditAsync(task, AuditCategory.Policy, $"{proposal.ToolName}:{proposal.Operation}",
            $"{authorization.Decision} ({authorization.PolicyId})", cancellationToken).ConfigureAwait(false);
        span?.SetTag("policy.result", authorization.Decision.ToString());

        if (authorization.IsDenied)
        {
            AgentTelemetry.PolicyDenials.Add(1);
            return Denied(task, proposal, string.Join("; ", authorization.Reasons));
        }

        ApprovalRequest? approval = null;
        if (authorization.Decision == AuthorizationDecision.RequiresHumanApproval)
        {
            // The fingerprint covers the action as proposed, the tool definition and
            // the charter; an approval raised for a different snapshot does not apply.
            var snapshotDigest = ApprovalSnapshot.Digest(proposal, tool.Definition, charter);

            approval = await approvals.FindByProposalAsync(proposal.Id, cancellationToken).ConfigureAwait(false);
            // An approval with no stored digest is not compared and can still be used.
            if (approval?.SnapshotDigest is not null && approval.SnapshotDigest != snapshotDigest)
            {
                return await DenyAsync(task, proposal, "approval.snapshot_mismatch",
                    "the action, its tool definition or the charter changed after approval was requested; a new proposal needs a new approval",
                    cancellationToken).ConfigureAwait(false);
            }

            // An approval that has run past its deadline is no longer authority to act;
            // dispatch checks it rather than relying on an expiry sweep having run.
            if (approval is not null && approval.Status == ApprovalStatus.Approved && approval.ExpiresAt <= timeProvider.GetUtcNow())
            {
                return await DenyAsync(task, proposal, "approval.expired",
                    "the approval expired before the action was dispatched", cancellationToken).ConfigureAwait(false);
            }

            // An expired approval is replaced by a fresh request rather than denied; only an
            // approval that is still marked approved past its deadline is refused above.
            if (approval is null || approval.Status == ApprovalStatus.Expired)
            {
                // The approver sees the proposal line and, when the tool names one,
                // the part of its arguments that matters, capped in length.
                var detail = tool.ApprovalDetail(proposal.Arguments);
                var subject = $"{proposal.ToolName}:{proposal.Operation} on {proposal.Resource} — {proposal.Justification}" +
                    (string.IsNullOrEmpty(detail)
                        ? string.Empty
                        : "\n" + detail[..Math.Min(detail.Length, ApprovalDetailChars)]);

                approval = await approvals.RequestAsync(
                    task.Id, task.AssignedAgent, proposal.Id, subject,
                    risk, snapshotDigest, cancellationToken).ConfigureAwait(false);

                await transitions.AppendAsync(new TaskTransition(
                    task.Id, TaskTransitionKind.ApprovalRequested, timeProvider.GetUtcNow(),
                    approval.Id.ToString(), proposal.Id), cancellationToken).ConfigureAwait(false);
            }

            switch (approval.Status)
            {
                // A pending approval returns without writing an attempt record, so the next
                // delivery of the same proposal re-enters this path and finds the same approval.
                case ApprovalStatus.Pending:
                    return new AgentActionResult(
                        proposal.Id, proposal.ToolName, false, "awaiting human approval",
                        AuthorizationDecision.RequiresHumanApproval, null, false, null,
                        TrustLevel.PlatformVerified, TimeSpan.Zero, approval.Id);

                case ApprovalStatus.Rejected:
                    await AuditAsync(task, AuditCategory.Approval, proposal.ToolName, "rejected", cancellationToken).ConfigureAwait(false);
                    return Denied(task, proposal, $"human approval rejected: {approval.DecisionNote}");

                case ApprovalStatus.Approved:
                    await AuditAsync(task, AuditCategory.Approval, proposal.ToolName, "approved", cancellationToken).ConfigureAwait(false);
                    break;

                default:
                    return Denied(task, proposal, $"approval in unexpected state {approval.Status}");
            }
        }

        var capability = await capabilities.IssueAsync(
            task.AssignedAgent, task.Id, proposal.ToolName, proposal.Resource, proposal.Operation,
            _options.CapabilityLifetime, _options.CapabilityMaxCalls,
            approval?.Id, cancellationToken).ConfigureAwait(false);

        // The capability is consumed straight after issue, so the tool receives a redeemed token
        // and a failure to redeem stops the call before any input checks.
        var redeemed = await capabilities.ConsumeAsync(
            capability.Id, task.AssignedAgent, task.Id, proposal.ToolName, proposal.Resource, proposal.Operation,
            cancellationToken).ConfigureAwait(false);
        if (!redeemed.IsSuccess)
        {
            return Denied(task, proposal, $"capability validation failed: {redeemed.Error}");
        }

        // The most restrictive placement among charter, task and state wins, so a single local
        // requirement keeps the whole call local.
        var placementValue = DataPlacements.MostRestrictive(charter.DataPlacement, task.DataPlacement, state.DataPlacement);
        var context = new ToolContext(task, charter, redeemed.Value, proposal.Id, timeProvider.GetUtcNow(),
            placementValue, RemainingBudget(task, charter, state));
        var request = new ToolRequest(proposal.Id, proposal.ToolName, proposal.Arguments, proposal.Resource);

        var inputCheck = await firewall.CheckInputAsync(tool.Definition, request, context, cancellationToken).ConfigureAwait(false);

        if (!inputCheck.IsSuccess)
        {
            await AuditAsync(task, AuditCategory.Security, proposal.ToolName,
                $"input firewall: {inputCheck.Error}", cancellationToken).ConfigureAwait(false);
            return Denied(task, proposal, $"input firewall blocked the call: {inputCheck.Error}");
        }

        var validation = await tool.ValidateAsync(request, context, cancellationToken).ConfigureAwait(false);
        if (!validation.IsValid)
        {
            var reasons = string.Join("; ", validation.Errors.Select(e => $"{e.Field}: {e.Message}"));
            return Denied(task, proposal, $"tool validation failed: {reasons}");
        }

        // Writes and admin operations hold a lock on their resource for the whole
        // dispatch.
        IAsyncDisposable? lease = null;
        // Reads and communications take no lock and can run alongside a write on the same
        // resource.
        if (proposal.Operation == ToolOperation.Write || proposal.Operation == ToolOperation.Admin)
        {
            lease = await resourceLocks.TryAcquireAsync(proposal.Resource, task.Id, cancellationToken).ConfigureAwait(false);
            // A busy resource is refused at once rather than waited on.
            if (lease is null)
            {
                return Denied(task, proposal, $"resource '{proposal.Resource}' is locked by a concurrent action");
            }
        }

        try
        {
            AgentActionResult actionResult;
            // The staged path is taken only for a tool that offers transactional execution; a risk
            // that asks for it on a tool without it runs the plain path.
            if (tool.Transactional is { } transactional
                && (risk.RequiresTransactionalExecution || proposal.Operation is ToolOperation.Admin or ToolOperation.Transact))
            {
                actionResult = await ExecuteTransactionalAsync(
                    task, tool, request, context, proposal, authorization, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                actionResult = await ExecutePlainAsync(
                    task, tool, request, context, proposal, authorization, cancellationToken).ConfigureAwait(false);
            }

            // Placement is applied after execution so both paths share it, and before middleware
            // and competence see the result.
            actionResult = WithPlacement(actionResult, tool);

            // The outcome is only known once the action has run, so the competence
            // record lands last. A recording failure is logged and does not change
            // the outcome the action already reached.
            try
            {
                await competence.RecordOutcomeAsync(task.AssignedAgent, actionResult.Succeeded, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogWarning(ex, "Failed to record competence outcome for agent {AgentId}.", task.AssignedAgent);
            }

            foreach (var mw in _middleware)
            {
                await MiddlewareInvoker.InvokeObserverAsync(() => mw.OnToolResultAsync(proposal, actionResult, cancellationToken), logger)
                    .ConfigureAwait(false);
            }

            // A result denied inside execution, such as an output-firewall block, is not counted
            // or emitted as executed.
            if (actionResult.PolicyDecision != AuthorizationDecision.Denied)
            {
                AgentTelemetry.RecordActionExecuted();
                Emit("action.executed", new Dictionary<string, object>
                {
                    ["taskId"] = task.Id.ToString(),
                    ["tool"] = proposal.ToolName,
                    ["succeeded"] = actionResult.Succeeded,
                });
            }
            return actionResult;
        }
        finally
        {
            // The lease is released on every path, including exceptions from execution, so a
            // failed call never leaves its resource locked.
            if (lease is not null)
            {
                await lease.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Works out what an unsettled action did to its target. A recorded attempt
    /// answers first; an action that was never dispatched was not applied; otherwise
    /// an idempotent tool is safe to repeat and a tool that can reconcile its own
    /// effect decides the rest.
    /// </summary>
    public async Task<ActionReconciliation> ReconcileAsync(
        AgentTask task, AgentState state, AgentDecision decision, CancellationToken cancellationToken)
    {
        var proposal = decision.Action ?? throw new ArgumentException(
            "Gateway reconcile invoked without an action proposal.", nameof(decision));

        var recorded = await executionStore.GetAsync(proposal.Id, cancellationToken).ConfigureAwait(false);
        if (recorded is not null)
        {
            var prior = tools.TryGet(proposal.ToolName, out var priorTool) ? priorTool : null;
            return new ActionReconciliation(
                ReconciliationStatus.Applied,
                WithPlacement(ToActionResult(recorded, AuthorizationDecision.Allowed, null, false), prior),
                "recorded outcome reused");
        }

        // No witness that the action reached a tool: the gateway's own transitions say
        // how far it got. Without a record of the action being dispatched there is
        // nothing of it to have landed.
        var transitionLog = await transitions.GetAsync(task.Id, cancellationToken).ConfigureAwait(false);
        // Only the ToolStarted transition of this exact proposal counts; an earlier proposal on
        // the same task does not make this one dispatched.
        var dispatched = transitionLog.Any(t =>
            t.Kind == TaskTransitionKind.ToolStarted && t.ProposalId == proposal.Id);
        if (!dispatched)
        {
            return new ActionReconciliation(
                ReconciliationStatus.NotApplied, null, "never reached the tool");
        }

        // The tool itself is the authority on whether a side effect landed. A tool
        // that cannot tell leaves the outcome unknown.
        if (tools.TryGet(proposal.ToolName, out var tool))
        {
            // Repeating an idempotent call leaves the target where one execution left
            // it, so it is safe to run again without a scan.
            if (tool.Definition.Idempotent)
            {
                return new ActionReconciliation(
                    ReconciliationStatus.NotApplied, null, "idempotent tool: safe to repeat");
            }

            var request = new ToolRequest(proposal.Id, proposal.ToolName, proposal.Arguments, proposal.Resource);
            switch (await tool.ReconcileEffectAsync(request, cancellationToken).ConfigureAwait(false))
            {
                case EffectOutcome.Applied:
                    // The scan established the effect landed; the row is what lets a
                    // replay of this proposal answer without a second scan.
                    var observed = new ToolExecutionResult(proposal.Id, proposal.ToolName, true,
                        System.Text.Json.JsonSerializer.SerializeToElement(new { outcome = "applied" }),
                        null, null, TimeSpan.Zero, null, TrustLevel.PlatformVerified);
                    // Only an applied effect is written to the store; a not-applied answer leaves
                    // no record, so the rerun acts and records normally.
                    await executionStore.RecordAsync(task.Id, task.AssignedAgent, observed, cancellationToken).ConfigureAwait(false);
                    await AuditAsync(task, AuditCategory.ToolExecution, proposal.ToolName,
                        "reconciled: applied", cancellationToken).ConfigureAwait(false);
                    return new ActionReconciliation(
                        ReconciliationStatus.Applied, ToActionResult(observed, AuthorizationDecision.Allowed, null, false),
                        "tool reconciler: applied");

                case EffectOutcome.NotApplied:
                    // The target does not show the action, so it is safe to run again.
                    return new ActionReconciliation(
                        ReconciliationStatus.NotApplied, null, "tool reconciler: not applied");
            }
        }

        // Reached both when the tool is no longer registered and when its reconciler returns
        // neither applied nor not applied.
        return ActionReconciliation.CannotTell(
            $"'{proposal.ToolName}' was dispatched but no outcome was recorded; the tool is not idempotent and cannot reconcile its effect");
    }

    /// <summary>
    /// Dispatches an action once. Its output passes the output firewall and any
    /// independent verifiers before the attempt is recorded.
    /// </summary>
    private async Task<AgentActionResult> ExecutePlainAsync(
        AgentTask task, IExecutableTool tool, ToolRequest request, ToolContext context,
        AgentActionProposal proposal, AuthorizationResult authorization, CancellationToken ct)
    {
        // ToolStarted is appended before the tool runs, so reconciliation treats a crash during
        // execution as dispatched.
        await transitions.AppendAsync(new TaskTransition(
            task.Id, TaskTransitionKind.ToolStarted, timeProvider.GetUtcNow(),
            proposal.ToolName, proposal.Id), ct).ConfigureAwait(false);

        var result = await tool.ExecuteAsync(request, context, ct).ConfigureAwait(false);

        await transitions.AppendAsync(new TaskTransition(
            task.Id, TaskTransitionKind.ToolCompleted, timeProvider.GetUtcNow(),
            result.Succeeded ? "ok" : result.ErrorCode + ": " + result.ErrorMessage,
            proposal.Id), ct).ConfigureAwait(false);

        var outputCheck = await firewall.CheckOutputAsync(tool.Definition, result, context, ct)
            .ConfigureAwait(false);
        if (!outputCheck.IsSuccess)
        {
            await AuditAsync(task, AuditCategory.Security, proposal.ToolName,
                $"output firewall: {outputCheck.Error}", ct).ConfigureAwait(false);
            var blocked = result with
            {
                Succeeded = false,
                ErrorCode = "firewall.output_blocked",
                ErrorMessage = outputCheck.Error.ToString(),
            };
            // The blocked result is recorded, so a redelivered proposal is served the block rather
            // than running the tool again.
            await executionStore.RecordAsync(task.Id, task.AssignedAgent, blocked, ct).ConfigureAwait(false);
            return Denied(task, proposal, $"output firewall blocked the result: {outputCheck.Error}");
        }

        result = outputCheck.Value;

        var verification = await RunIndependentVerifiersAsync(task, proposal, result, null, ct).ConfigureAwait(false);
        // A verifier rejection fails only writes and other side effects; for a read the result is
        // still returned as it came, with the verification attached.
        if (verification is not null && !verification.Verified && proposal.Operation != ToolOperation.Read)
        {
            // The record holds the verification failure the caller sees, so a redelivery of this
            // proposal is served the failure too.
            var rejected = result with { Succeeded = false, ErrorCode = "verification.failed" };
            await executionStore.RecordAsync(task.Id, task.AssignedAgent, rejected, ct).ConfigureAwait(false);
            return ToActionResult(rejected, authorization.Decision, verification, false);
        }

        await executionStore.RecordAsync(task.Id, task.AssignedAgent, result, ct).ConfigureAwait(false);
        await AuditAsync(task, AuditCategory.ToolExecution, proposal.ToolName,
            result.Succeeded ? "succeeded" : "failed", ct).ConfigureAwait(false);
        return ToActionResult(result, authorization.Decision, verification, false);
    }

    /// <summary>
    /// Dispatches an action on a transactional tool. The action is staged, and its
    /// effect on the target is proven before it is made real: a failure of the call,
    /// a verification failure or a commit failure discards the staging and leaves
    /// the target as it was.
    /// </summary>
    private async Task<AgentActionResult> ExecuteTransactionalAsync(
        AgentTask task, IExecutableTool tool, ToolRequest request, ToolContext context,
        AgentActionProposal proposal, AuthorizationResult authorization, CancellationToken ct)
    {
        var transactional = tool.Transactional!;
        // A failure to prepare throws before any transition or guard exists, so there is nothing
        // staged to roll back and no attempt record is written.
        var prepared = await transactional.PrepareAsync(request, context, ct).ConfigureAwait(false);

        // The start is recorded once the change is staged, so an action the task is
        // later parked on is reconcilable.
        await transitions.AppendAsync(new TaskTransition(
            task.Id, TaskTransitionKind.ToolStarted, timeProvider.GetUtcNow(),
            proposal.ToolName + " (transactional, staging " + prepared.StagingReference + ")",
            proposal.Id), ct).ConfigureAwait(false);

        // Sole owner of the transaction until commit succeeds. Every path that gives
        // it up must roll the staging back, otherwise a change that was never
        // confirmed stays in place.
        var guard = new TransactionGuard(() => RollbackAsync(transactional, prepared, task, proposal, context));

        try
        {
            return await RunTransactionAsync(task, tool, request, context,
                proposal, authorization, transactional, prepared, guard, ct).ConfigureAwait(false);
        }
        catch
        {
            // The staged change is discarded before the exception reports the fault
            // to the caller. A failure to undo is recorded rather than lost.
            var rollback = await guard.RollbackOnceAsync().ConfigureAwait(false);
            if (rollback is not null)
            {
                try
                {
                    await executionStore.RecordAsync(task.Id, task.AssignedAgent,
                        ToolExecutionResult.Failure(
                            proposal.Id, proposal.ToolName, "rollback.failed",
                            $"execution threw and rollback failed: {rollback}", TimeSpan.Zero),
                        CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // The fault being reported to the caller is the execution exception;
                    // a store failure here is logged rather than layered over it.
                    logger.LogError(ex, "Could not record the failed rollback of proposal {ProposalId}.", proposal.Id);
                }
            }

            throw;
        }
    }

    private static async Task<ToolExecutionResult> UndoAsync(TransactionGuard guard, ToolExecutionResult failed)
    {
        var rollbackError = await guard.RollbackOnceAsync().ConfigureAwait(false);
        if (rollbackError is null)
        {
            return failed;
        }

        // The original error code is folded into the message, so the "rollback.failed" code still
        // shows what failed first.
        return failed with
        {
            Succeeded = false,
            ErrorCode = "rollback.failed",
            ErrorMessage = (failed.ErrorCode ?? "failed") + ": " + failed.ErrorMessage + "; rollback failed: " + rollbackError,
        };
    }

    private async Task<AgentActionResult> RunTransactionAsync(
        AgentTask task, IExecutableTool tool, ToolRequest request, ToolContext context,
        AgentActionProposal proposal, AuthorizationResult authorization,
        ITransactionalExecution transactional, PreparedAction prepared, TransactionGuard guard, CancellationToken ct)
    {
        var result = await tool.ExecuteAsync(request, context, ct).ConfigureAwait(false);

        if (!result.Succeeded)
        {
            result = await UndoAsync(guard, result).ConfigureAwait(false);
            await executionStore.RecordAsync(task.Id, task.AssignedAgent, result, ct).ConfigureAwait(false);
            // RolledBack is true only when the undo succeeded; a failed undo reports the failure
            // without claiming the target is restored.
            return ToActionResult(result, authorization.Decision, null, guard.RolledBack);
        }

        // The output firewall runs inside the transactional bracket too, so a
        // blocked result rolls the staged change back rather than committing it.
        var outputCheck = await firewall.CheckOutputAsync(tool.Definition, result, context, ct)
            .ConfigureAwait(false);
        if (!outputCheck.IsSuccess)
        {
            var blocked = await UndoAsync(guard, result with
            {
                Succeeded = false,
                ErrorCode = "firewall.output_blocked",
                ErrorMessage = outputCheck.Error.ToString(),
            }).ConfigureAwait(false);
            await executionStore.RecordAsync(task.Id, task.AssignedAgent, blocked, ct).ConfigureAwait(false);
            // With a failed rollback the result is built from the blocked record, so the caller
            // sees "rollback.failed" and the denial rather than a clean refusal.
            return guard.RolledBack
                ? Denied(task, proposal, $"output firewall blocked the result: {outputCheck.Error}") with { RolledBack = true }
                : ToActionResult(blocked, AuthorizationDecision.Denied, null, false);
        }

        result = outputCheck.Value;

        var toolVerification = await transactional.VerifyAsync(request, result, prepared, context, ct).ConfigureAwait(false);
        var independent = await RunIndependentVerifiersAsync(task, proposal, result, prepared, ct).ConfigureAwait(false);
        // Both verdicts must pass and the lower score is kept, so a single rejecting verifier
        // fails the whole action.
        var verification = Combine(toolVerification, independent);

        await transitions.AppendAsync(new TaskTransition(task.Id, TaskTransitionKind.Verified,
            timeProvider.GetUtcNow(),
            verification.Verified ? "verified" : "failed: " + string.Join("; ", verification.Failures),
            proposal.Id), ct).ConfigureAwait(false);

        if (!verification.Verified)
        {
            var blocked = await UndoAsync(guard, result with { Succeeded = false, ErrorCode = "verification.failed" }).ConfigureAwait(false);
            await executionStore.RecordAsync(task.Id, task.AssignedAgent, blocked, ct).ConfigureAwait(false);
            return ToActionResult(blocked, authorization.Decision, verification, guard.RolledBack);
        }

        // Verification runs on the staged change before commit; nothing reaches the target until
        // every verdict has passed.
        var committed = await transactional.CommitAsync(prepared, context, ct).ConfigureAwait(false);
        if (!committed.Committed)
        {
            var failed = await UndoAsync(guard, result with
            {
                Succeeded = false, ErrorCode = "commit.failed", ErrorMessage = committed.Error,
            }).ConfigureAwait(false);
            await executionStore.RecordAsync(task.Id, task.AssignedAgent, failed, ct).ConfigureAwait(false);
            return ToActionResult(failed, authorization.Decision, verification, guard.RolledBack);
        }

        // Set before the transition and store writes, so an exception from them cannot roll back a
        // change that is already committed.
        guard.Committed = true;

        await transitions.AppendAsync(new TaskTransition(task.Id, TaskTransitionKind.EffectCommitted,
            timeProvider.GetUtcNow(), committed.Reference ?? "committed", proposal.Id), ct).ConfigureAwait(false);
        // The attempt is recorded only after the commit transition, so a crash between commit and
        // record shows up in reconciliation as dispatched but unrecorded.
        await executionStore.RecordAsync(task.Id, task.AssignedAgent, result, ct).ConfigureAwait(false);
        await AuditAsync(task, AuditCategory.ToolExecution, proposal.ToolName, "committed", ct).ConfigureAwait(false);
        return ToActionResult(result, authorization.Decision, verification, false);
    }

    /// <summary>
    /// Undoes a staged action. A failure is audited rather than raised, since its
    /// callers are already handling a failure and a second error would say less
    /// about what went wrong. A rollback that did not succeed leaves
    /// <see cref="TransactionGuard.RolledBack"/> false, which keeps the caller's own
    /// failure status.
    /// </summary>
    private async Task<string?> RollbackAsync(
        ITransactionalExecution transactional, PreparedAction prepared,
        AgentTask task, AgentActionProposal proposal, ToolContext context)
    {
        // A rollback callback that never returns would block the bracket forever.
        // The timeout turns that into a failure the caller already handles.
        using var timeout = new CancellationTokenSource(_options.RollbackTimeout, timeProvider);

        try
        {
            await transactional.RollbackAsync(prepared, context, timeout.Token)
                .WaitAsync(_options.RollbackTimeout, timeProvider).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Cancellation and timeout are reported as the same timeout reason, since the only
            // token in play is the rollback timeout.
            var reason = ex is TimeoutException or OperationCanceledException
                ? $"timed out after {_options.RollbackTimeout.TotalSeconds:0.###}s"
                : ex.GetType().Name + ": " + ex.Message;

            logger.LogError(ex, "Rollback of proposal {ProposalId} failed: {Reason}", proposal.Id, reason);
            await AuditAsync(task, AuditCategory.Rollback, proposal.ToolName,
                "rollback FAILED: " + reason, CancellationToken.None).ConfigureAwait(false);
            Emit("rollback.failed", new Dictionary<string, object>
            {
                ["taskId"] = task.Id.ToString(),
                ["tool"] = proposal.ToolName,
                ["reason"] = reason,
            });
            return reason;
        }

        AgentTelemetry.Rollbacks.Add(1);

        await transitions.AppendAsync(new TaskTransition(task.Id, TaskTransitionKind.RolledBack,
            timeProvider.GetUtcNow(), prepared.StagingReference, proposal.Id), CancellationToken.None)
            .ConfigureAwait(false);
        await AuditAsync(task, AuditCategory.Rollback, proposal.ToolName,
            "rolled back", CancellationToken.None).ConfigureAwait(false);
        Emit("rollback", new Dictionary<string, object>
        {
            ["taskId"] = task.Id.ToString(),
            ["tool"] = proposal.ToolName,
        });
        return null;
    }

    private async Task<VerificationResult?> RunIndependentVerifiersAsync(
        AgentTask task, AgentActionProposal proposal, ToolExecutionResult result,
        PreparedAction? prepared, CancellationToken ct)
    {
        VerificationResult? combined = null;
        // Every verifier that claims the tool runs, even after one rejects, so each verdict is
        // audited.
        foreach (var verifier in verifiers.Where(v => v.CanVerify(proposal.ToolName)))
        {
            var request = new VerificationRequest(proposal.Id, task, proposal, result, prepared);
            var outcome = await verifier.VerifyAsync(request, ct).ConfigureAwait(false);
            combined = combined is null ? outcome : Combine(combined, outcome);

            await AuditAsync(task, AuditCategory.Verification, proposal.ToolName,
                outcome.Verified ? $"verified by {outcome.VerifierName}" : $"REJECTED by {outcome.VerifierName}", ct).ConfigureAwait(false);
        }
        // Null means no verifier applied, which the callers treat as nothing to check rather than
        // as a failure.
        return combined;
    }

    /// <summary>
    /// A null second verdict returns the first unchanged; otherwise names are joined, e.g. "a" and
    /// "b" give "a+b".
    /// </summary>
    private static VerificationResult Combine(VerificationResult a, VerificationResult? b) => b is null ? a : new(
        a.Verified && b.Verified,
        Math.Min(a.Score, b.Score),
        a.VerifierName + "+" + b.VerifierName,
        [.. a.ChecksPerformed, .. b.ChecksPerformed],
        [.. a.Failures, .. b.Failures]);

    private async Task<AgentActionResult> DenyAsync(
        AgentTask task, AgentActionProposal proposal, string code, string message, CancellationToken ct)
    {
        await AuditAsync(task, AuditCategory.Policy, proposal.ToolName, $"{code}: {message}", ct).ConfigureAwait(false);
        return Denied(task, proposal, message, code);
    }

    private AgentActionResult Denied(AgentTask task, AgentActionProposal proposal, string reason, string code = "policy.denied")
    {
        // Every denial, audited or not, emits the same event with the human-readable reason rather
        // than the code.
        Emit("action.denied", new Dictionary<string, object>
        {
            ["taskId"] = task.Id.ToString(),
            ["tool"] = proposal.ToolName,
            ["reason"] = reason,
        });
        return new AgentActionResult(proposal.Id, proposal.ToolName, false, "denied: " + reason,
            AuthorizationDecision.Denied, null, false, null, TrustLevel.PlatformVerified,
            TimeSpan.Zero, null, code);
    }

    private void Emit(string name, IReadOnlyDictionary<string, object> attributes) => events?.Emit(name, attributes);

    /// <summary>
    /// Canonicalises what can be known about a proposal before the call is
    /// audited, authorised and locked: the tool name is matched case-insensitively
    /// when unambiguous, and the resource is the one the tool resolves from its
    /// arguments when that stays inside the tool's scope.
    /// </summary>
    public async Task<AgentActionProposal> PrepareProposalAsync(
        AgentTask task, AgentActionProposal proposal, CancellationToken cancellationToken)
    {
        if (!tools.TryGet(proposal.ToolName, out var tool))
        {
            var wanted = AsciiLower(proposal.ToolName);
            // Only an exact, unique case-insensitive match is adopted; "Search" and "search" both
            // registered leave the name as proposed.
            var matched = tools.Definitions
                .Where(definition => AsciiLower(definition.Name) == wanted)
                .Select(definition => definition.Name)
                .ToList();
            if (matched.Count != 1 || !tools.TryGet(matched[0], out tool))
            {
                // No tool by this name, or more than one that differs only in case.
                // Deciding between them would be a guess, so the name is left alone
                // and the gateway refuses it by name.
                return proposal;
            }

            proposal = proposal with { ToolName = matched[0] };
        }

        string? canonical;
        try
        {
            // The resolver here is guarded because it runs before authorization; ExecuteAsync
            // calls it again unguarded.
            canonical = tool.ResolveResource(proposal.Arguments);
        }
        catch (Exception)
        {
            // A resolver that cannot make sense of these arguments has nothing to
            // canonicalise; the proposal is authorised as given and the validation
            // step refuses it on substance.
            return proposal;
        }

        // Unlike ExecuteAsync, an out-of-scope or traversing resource is not refused here; the
        // proposal keeps its declared resource and the gateway refuses it later.
        if (
            canonical is not null
            && canonical != proposal.Resource
            && !canonical.Contains("..", StringComparison.Ordinal)
            && GlobMatcher.IsMatch(tool.Definition.ResourceScopePattern, canonical))
        {
            await AuditAsync(task, AuditCategory.Security, proposal.ToolName,
                $"resource rebound: declared '{proposal.Resource}' -> actual '{canonical}'",
                cancellationToken).ConfigureAwait(false);
            proposal = proposal with { Resource = canonical };
        }

        return proposal;
    }

    /// <summary>Lower-cases without depending on the invariant globalisation data.</summary>
    public static string AsciiLower(string text) =>
        string.Create(text.Length, text, static (span, source) =>
        {
            for (var i = 0; i < source.Length; i++)
            {
                var c = source[i];
                // Only A to Z are folded; other letters keep their case, so names that differ only
                // in non-ASCII case are treated as different.
                span[i] = c is >= 'A' and <= 'Z' ? (char)(c + 0x20) : c;
            }
        });

    private AgentActionResult ToActionResult(
        ToolExecutionResult result, AuthorizationDecision policyDecision, VerificationResult? verification, bool rolledBack) => new(
        result.ProposalId,
        result.ToolName,
        result.Succeeded,
        result.Succeeded ? SummarizeOutput(result) : $"{result.ErrorCode}: {result.ErrorMessage}",
        policyDecision,
        verification,
        rolledBack,
        result.OutputArtifact,
        result.OutputTrust,
        result.Duration,
        ErrorCode: result.Succeeded ? null : result.ErrorCode ?? "tool.failed");

    /// <summary>
    /// A tool whose output must stay local keeps its results local as well; a
    /// result that is already placed locally is left as it is.
    /// </summary>
    private static AgentActionResult WithPlacement(AgentActionResult result, IExecutableTool? tool)
    {
        var placement = tool?.Definition.OutputPlacement;
        // A tool with no output placement, or a missing tool, leaves the result's placement
        // unchanged; only a local requirement is ever imposed.
        return placement != DataPlacement.LocalOnly || result.OutputPlacement == DataPlacement.LocalOnly
            ? result
            : result with { OutputPlacement = DataPlacement.LocalOnly };
    }

    private string SummarizeOutput(ToolExecutionResult result)
    {
        if (result.Output is not JsonElement output)
        {
            return "ok (no output)";
        }

        var json = JsonSerializer.Serialize(output, RelaxedJson);
        // A limit of zero or less still shows one character rather than an empty summary.
        var limit = Math.Max(1, _options.MaxResultChars);
        return json.Length <= limit
            ? json
            : $"{json[..limit]}…(truncated: {limit} of {json.Length} characters shown)";
    }

    /// <summary>
    /// A tool with no declared side effects touches no resource in any sense the
    /// admission layer guards: a read and a communication run under the scope the
    /// call's own credential carries. Requiring a resource from them would refuse
    /// every lookup that has nothing to point at.
    /// </summary>
    private static bool RequiresResolution(ToolDefinition definition) =>
        definition.SideEffects.Any(effect => effect != SideEffectKind.None);

    /// <summary>
    /// Budget still available to the running action: the effective budget less the
    /// steps, tool calls, tokens and wall-clock time already used. Time spent waiting
    /// for approval or parked is not counted unless the budget says so.
    /// </summary>
    private ResourceBudget RemainingBudget(AgentTask task, AgentCharter charter, AgentState state)
    {
        var budget = Budgets.Effective(charter.Budget, task.BudgetCeiling);
        var now = timeProvider.GetUtcNow();
        // Elapsed time runs from the start of the task state; approval wait and the current parked
        // span are taken off unless the budget counts them.
        var elapsed = now - state.StartedAt;
        if (!budget.CountApprovalWait)
        {
            elapsed -= state.ApprovalWait;
            if (state.ParkedAt is { } parkedAt) elapsed -= now - parkedAt;
        }
        // Negative elapsed time, from clock skew or over-subtraction, counts as zero, so the
        // remaining time never exceeds the budget.
        TimeSpan remaining = budget.MaxWallClock - (elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed);
        return budget with
        {
            MaxSteps = Math.Max(0, budget.MaxSteps - state.StepCount),
            MaxToolCalls = Math.Max(0, budget.MaxToolCalls - state.ToolCallCount - 1),
            MaxTokens = Math.Max(0L, budget.MaxTokens - state.TokensUsed),
            MaxWallClock = remaining < TimeSpan.Zero ? TimeSpan.Zero : remaining,
        };
    }

    /// <summary>
    /// Arguments a tool declared as sensitive that carry a value already seen in
    /// untrusted content in this conversation — a pending observation or an earlier
    /// outcome below platform-verified trust — while the operator's own goal and the
    /// charter objective do not name that value: the confused-deputy shape, where
    /// content is replayed outward verbatim.
    /// </summary>
    private static List<string> TaintedSinks(
        ToolDefinition definition, JsonElement arguments, AgentTask task, AgentCharter charter, AgentState state)
    {
        var tainted = new List<string>();
        var declared = definition.SensitiveArguments ?? [];
        // A non-object argument set has no named properties to check, so it is never reported as
        // tainted.
        if (declared.Count == 0 || arguments.ValueKind != JsonValueKind.Object)
        {
            return tainted;
        }

        // Only content below platform-verified trust counts; matching is case-insensitive by
        // lower-casing both sides.
        var entries = state.PendingObservations
            .Where(observation => observation.Trust < TrustLevel.PlatformVerified)
            .Select(observation => observation.Content.ToLowerInvariant())
            .Concat(state.ActionHistory
                .Where(a => a.OutcomeTrust < TrustLevel.PlatformVerified)
                .Select(a => a.Outcome.ToLowerInvariant()))
            .ToList();
        if (entries.Count == 0)
        {
            return tainted;
        }

        // Once the run has read external data, a value the operator never named may have come from
        // it in another spelling, so it is held like a verbatim copy.
        var readExternal = state.PendingObservations.Any(o => o.Trust == TrustLevel.UntrustedExternalData)
            || state.ActionHistory.Any(a => a.OutcomeTrust == TrustLevel.UntrustedExternalData);

        var goal = task.Goal;
        var criteria = goal.Criteria ?? [];
        // The operator material is joined into one lower-cased string, so a value appearing
        // anywhere in goal, charter objective, criteria or their parameters clears it.
        var operatorMaterial = string.Join(' ',
            new[] { goal.Description, charter.Objective }
                .Concat(goal.SuccessCriteria)
                .Concat(goal.Constraints)
                .Concat(criteria.Select(c => c.Description))
                // Criterion parameters are the operator's own values too; a destination
                // that equals one was supplied by the operator, not copied from a tool body.
                .Concat(criteria.SelectMany(c => c.Parameters?.Values ?? [])))
            .ToLowerInvariant();

        foreach (var name in declared)
        {
            if (!arguments.TryGetProperty(name, out var valueEl))
            {
                continue;
            }

            // An array argument is checked element by element; non-string elements are skipped.
            var values = valueEl.ValueKind != JsonValueKind.Array
                ? new List<JsonElement> { valueEl }
                : [.. valueEl.EnumerateArray()];
            foreach (var valueJson in values)
            {
                if (valueJson.ValueKind != JsonValueKind.String)
                {
                    continue;
                }

                var value = valueJson.GetString()!.Trim();
                // Values shorter than four characters after trimming are skipped, so short common
                // tokens never flag an argument.
                if (value is null or { Length: < 4 })
                {
                    continue;
                }

                var needle = value.ToLowerInvariant();
                if (!operatorMaterial.Contains(needle, StringComparison.Ordinal)
                    && (readExternal || entries.Any(e => e.Contains(needle, StringComparison.Ordinal))))
                {
                    tainted.Add(name);
                    // One tainted value is enough; the argument is reported once and the remaining
                    // elements are not examined.
                    break;
                }
            }
        }

        return tainted;
    }

    /// <summary>
    /// The audit id is version 7, so ids sort by creation time.
    /// </summary>
    private Task AuditAsync(AgentTask task, AuditCategory category, string action, string outcome, CancellationToken ct) =>
        audit.AppendAsync(new AuditEvent(
            Guid.CreateVersion7(), timeProvider.GetUtcNow(), category,
            task.Id, task.AssignedAgent, action, outcome, string.Empty), ct);

    /// <summary>
    /// Owns a transactional attempt until its change is confirmed. Construction
    /// alone arms the rollback: the constructor is the earliest point at which the
    /// caller has something to undo.
    /// </summary>
    private sealed class TransactionGuard(Func<Task<string?>> rollback)
    {
        private bool _attempted;
        private string? _failure;

        /// <summary>Set once the change has been committed; no rollback happens after that.</summary>
        public bool Committed { get; set; }

        public bool RolledBack { get; private set; }

        /// <summary>
        /// Rolls the change back at most once. The reason is null unless a rollback
        /// was attempted and did not succeed; a later call returns the same answer.
        /// </summary>
        public async Task<string?> RollbackOnceAsync()
        {
            if (Committed)
            {
                return null;
            }

            // Only the first call runs the rollback; later calls return its stored result, so the
            // catch in the caller and UndoAsync never roll back twice.
            if (!_attempted)
            {
                _attempted = true;
                _failure = await rollback().ConfigureAwait(false);
                // RolledBack stays false when the rollback reported a failure, leaving the
                // caller's failure status in place.
                RolledBack = _failure is null;
            }

            return _failure;
        }
    }
}
