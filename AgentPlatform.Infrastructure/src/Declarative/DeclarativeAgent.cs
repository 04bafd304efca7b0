/*
 * Describes an agent as a record whose members are all optional and default to null: string
 * fields, lists of domains, tools and forbidden actions, and nested budget, risk, escalation,
 * memory and workspace settings.
 */
using AgentPlatform.Abstractions;

namespace AgentPlatform.Infrastructure.Declarative;

public sealed record DeclarativeAgent(
    string? Role = null,
    string? Objective = null,
    string? AgentId = null,
    IReadOnlyList<string>? Domains = null,
    IReadOnlyList<string>? AllowedTools = null,
    IReadOnlyList<string>? ForbiddenActions = null,
    DeclarativeBudget? Budget = null,
    DeclarativeRiskPolicy? RiskPolicy = null,
    IReadOnlyList<EscalationRule>? EscalationRules = null,
    DeclarativeMemory? Memory = null,
    DeclarativeWorkspace? Workspace = null);
