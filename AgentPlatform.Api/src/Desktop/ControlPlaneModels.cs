/*
 * Immutable records carry tool, policy and skill data as plain strings, numbers and read-only
 * lists, with policy sets nesting their rules.
 */
namespace AgentPlatform.Api.Desktop;

/// <summary>
/// Record equality compares the list members by reference, so two views with equal list contents
/// differ unless they share the lists.
/// </summary>
public sealed record ToolView(
    string Name,
    string Description,
    string Operation,
    string RiskTier,
    IReadOnlyList<string> SideEffects,
    IReadOnlyList<string> Roles);

public sealed record PolicyRuleView(
    string Id,
    string Effect,
    string Role,
    string Action,
    string Resource,
    string MaxTier,
    string Description);

public sealed record PolicySetView(
    string Engine,
    string ApprovalTier,
    IReadOnlyList<PolicyRuleView> Rules);

public sealed record SkillView(
    Guid Id,
    string Name,
    string Version,
    string Description,
    string Status,
    string Runtime,
    string Provenance,
    int ExecutionCount,
    double SuccessRate,
    int Tests,
    IReadOnlyList<string> Capabilities,
    DateTimeOffset CreatedAt);
