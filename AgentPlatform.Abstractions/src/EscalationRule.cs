/*
 * Record that pairs an escalation trigger with a numeric threshold and a description.
 */
namespace AgentPlatform.Abstractions;

public sealed record EscalationRule(
    EscalationTrigger Trigger,
    double Threshold,
    string Description);
