/*
 * Immutable record that gathers one agent's permitted tools, forbidden actions, escalation rules,
 * budget, risk policy and memory and workspace scopes.
 */
namespace AgentPlatform.Abstractions;

public sealed record AgentCharter(
    AgentId AgentId,
    AgentRole Role,
    string Objective,
    IReadOnlySet<string> Domains,
    IReadOnlySet<string> AllowedTools,
    IReadOnlySet<string> ForbiddenActions,
    IReadOnlyList<EscalationRule> EscalationRules,
    ResourceBudget Budget,
    RiskPolicy RiskPolicy,
    MemoryScope MemoryAccessScope,
    WorkspaceScope WorkspacePublicationScope,
    DataPlacement DataPlacement = DataPlacement.Any,
    string? TenantId = null);
