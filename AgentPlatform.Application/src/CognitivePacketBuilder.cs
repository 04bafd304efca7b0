using AgentPlatform.Abstractions;

namespace AgentPlatform.Application;

/// <summary>
/// The cognitive packet is the single sanctioned path for context to reach a
/// model. It pulls from state and applies confidence and recency limits. The
/// model never reads storage directly; if something is not here, the model does
/// not see it.
/// </summary>
public static class CognitivePacketBuilder
{
    // Running counts are bounded long before the token budget bites, so the
    // packet stays small and predictable over thousands of iterations.
    private const int MaxBeliefs = 12;
    private const int MaxActions = 10;
    private const int MaxEvidence = 10;

    public static CognitivePacket Build(
        AgentTask task,
        AgentState state,
        AgentDecision? lastDecision,
        string escalationReason)
    {
        // Keeps the most confident beliefs, not the most recent ones; ties keep state order.
        var beliefs = state.Beliefs
            .OrderByDescending(b => b.Confidence)
            .Take(MaxBeliefs)
            .ToList();

        // Evidence from beliefs comes first, then pending observation artifacts, deduplicated by
        // id, so belief evidence wins the ten slots.
        var evidence = state.Beliefs
            .Where(b => b.Evidence is not null)
            .Select(b => b.Evidence!)
            .Concat(state.PendingObservations.Where(o => o.Artifact is not null).Select(o => o.Artifact!))
            .DistinctBy(a => a.Id)
            .Take(MaxEvidence)
            .ToList();

        var history = state.ActionHistory.TakeLast(MaxActions).ToList();

        // With no last decision, confidence and risk are 0 and uncertainty is 1. Uncertainty is
        // always the complement, e.g. confidence 0.7 gives uncertainty 0.3.
        var confidence = lastDecision?.Confidence ?? 0.0;
        return new CognitivePacket(
            AgentId: state.AgentId,
            TaskId: task.Id,
            Goal: task.Goal,
            Beliefs: beliefs,
            Evidence: evidence,
            ActionsTaken: history,
            ProposedNextAction: lastDecision?.Action,
            Confidence: confidence,
            Uncertainty: 1.0 - confidence,
            Risk: lastDecision?.EstimatedRisk ?? 0.0,
            EscalationReason: escalationReason);
    }
}
