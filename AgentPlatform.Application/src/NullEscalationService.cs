/*
 * Answers every escalation at once with a Defer directive, without auditing anything or calling
 * any model.
 */
using AgentPlatform.Abstractions;

namespace AgentPlatform.Application;

public sealed class NullEscalationService : IEscalationService
{
    public Task<EscalationDirective> EscalateAsync(AgentEscalation escalation, CancellationToken cancellationToken) =>
        Task.FromResult(new EscalationDirective(
            EscalationDirectiveKind.Defer,
            "No central model is configured; deferring to human review."));
}
