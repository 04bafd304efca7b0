/*
 * Turns an escalation into one structured model call and returns the directive that comes back.
 * The escalation is logged, a packet is taken from it or built from its reason, and an audit event
 * is appended. A request is then built whose evidence lists the reason, the confidence figures,
 * the beliefs, past actions and any proposed next action. A failed call becomes a Defer directive,
 * while cancellation still propagates.
 */
using AgentPlatform.Abstractions;
using Microsoft.Extensions.Logging;

namespace AgentPlatform.Application;

/// <summary>
/// Consults the central model about an escalated agent. Applies the returned
/// directive as <i>guidance</i> only — the plan, risks, and next-action keys are
/// advisory inputs to the agent's next decision, never an authorization. Falls
/// back to "defer to human" on any model/parse failure so escalation cannot wedge
/// a task.
/// </summary>
public sealed class CentralModelEscalationService : IEscalationService
{
    private readonly IStructuredModelClient _modelClient;
    private readonly IAuditLog _audit;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<CentralModelEscalationService> _logger;

    public CentralModelEscalationService(
        IStructuredModelClient modelClient,
        IAuditLog audit,
        TimeProvider timeProvider,
        ILogger<CentralModelEscalationService> logger)
    {
        _modelClient = modelClient;
        _audit = audit;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    public async Task<EscalationDirective> EscalateAsync(AgentEscalation escalation, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Escalating task {TaskId} to central model: {Trigger} — {Reason}",
            escalation.TaskId, escalation.Trigger, escalation.Reason);
        // An escalation may come without a packet; the model then gets the reason alone.
        var packet = escalation.Packet ?? new CognitivePacket(escalation.AgentId, escalation.TaskId,
            AgentGoal.Simple(escalation.Reason), [], [], [], null, 0, 1, 1, escalation.Reason);
        // The audit event is appended before the model is called, so the raise is recorded even if
        // the call later fails. Its detail counts beliefs and evidence refs, and both counts are
        // zero for a synthesized packet.
        await _audit.AppendAsync(new AuditEvent(
            Guid.CreateVersion7(), _timeProvider.GetUtcNow(), AuditCategory.Escalation, escalation.TaskId, escalation.AgentId,
            escalation.Trigger.ToString(), "raised",
            $"packet: {packet.Beliefs.Count} beliefs, {packet.Evidence.Count} evidence refs"), cancellationToken).ConfigureAwait(false);

        // The response is capped separately at 2000 tokens by MaxOutputTokens, apart from the five
        // positional TokenAllocation figures.
        var request = new ModelRequest(
            Purpose: "escalation-review",
            Phase: TaskPhase.Reasoning,
            Context: new ModelContext(
                [new ContextItem("escalation-policy",
                    "You are the central reasoning model. A local agent has escalated. Review its beliefs and evidence and return a structured directive. Continue with guidance (optionally a revised plan), abort, or defer to a human. Your guidance is advice, not authority: authorization, budgets, and human approval still apply downstream.",
                    TrustLevel.SystemPolicy)],
                packet.Goal,
                BuildEvidence(packet, escalation.Reason),
                [],
                new TokenAllocation(3000, 0, 0, 6000, 2000)),
            SchemaName: "EscalationDirective",
            MaxOutputTokens: 2000,
            Preference: ModelPreference.Quality,
            Depth: ReasoningDepth.Deep,
            Role: new AgentRole("central-reviewer"),
            Placement: escalation.Placement);

        try
        {
            var response = await _modelClient.GenerateAsync<EscalationDirective>(request, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Central model directive for {TaskId}: {Kind}", escalation.TaskId, response.Value.Kind);
            return response.Value;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Central model escalation failed for {TaskId}; deferring to human.", escalation.TaskId);
            return new EscalationDirective(EscalationDirectiveKind.Defer, "Central model unavailable; a human should review this escalation.");
        }
    }

    /// <summary>
    /// Reason and confidence items are marked Derived, while each belief keeps its own trust level
    /// and evidence reference and each action its effective trust. The figures print to two
    /// decimals, so a confidence of 0.8567 appears as 0.86.
    /// </summary>
    private static IReadOnlyList<ContextItem> BuildEvidence(CognitivePacket packet, string reason)
    {
        var items = new List<ContextItem>
        {
            new("escalation-reason", reason, TrustLevel.Derived),
            new("confidence", $"agent confidence {packet.Confidence:F2}, uncertainty {packet.Uncertainty:F2}, risk {packet.Risk:F2}", TrustLevel.Derived),
        };
        foreach (var belief in packet.Beliefs)
            items.Add(new ContextItem("belief", $"{belief.Subject}: {belief.Claim} (confidence {belief.Confidence:F2})", belief.Trust, belief.Evidence));
        foreach (var action in packet.ActionsTaken)
            items.Add(new ContextItem("action", $"{action.ToolName}: {(action.Succeeded ? "ok" : "failed")} — {action.Outcome}", action.EffectiveTrust));
        // This item is added only when the packet carries a proposed action. The synthesized
        // packet passes null there, so its evidence holds just the reason and a line reading
        // confidence 0.00, uncertainty 1.00, risk 1.00.
        if (packet.ProposedNextAction is { } proposed)
            items.Add(new ContextItem("proposed-next-action", $"{proposed.ToolName}:{proposed.Operation} on {proposed.Resource} — {proposed.Justification}", TrustLevel.Derived));
        return items;
    }
}
