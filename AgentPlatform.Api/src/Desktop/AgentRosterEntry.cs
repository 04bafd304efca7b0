namespace AgentPlatform.Api.Desktop;

// One entry of the desktop companion's agent roster: everything the
// chooser needs about one agent. What is configured (the tool
// allow-list, the domains, the forbidden actions and the autonomy
// ceiling) is reported as it stands.
public sealed record AgentRosterEntry(
    Guid AgentId,
    string Role,
    string Objective,
    IReadOnlyCollection<string> Tools,
    IReadOnlyCollection<string> Domains,
    IReadOnlyCollection<string> ForbiddenActions,
    // Ceiling; the policy engine may downgrade an individual request.
    string MaxAutonomousTier,
    AgentBudgetView Budget,
    // Where this agent's data may be processed, e.g. "any" or "local-only".
    string DataPlacement);

/// <summary>
/// Budget limits for one agent, reported as configured. Steps, tool calls and tokens are counts;
/// the wall-clock limit is whole seconds.
/// </summary>
public sealed record AgentBudgetView(
    int MaxSteps,
    int MaxToolCalls,
    long MaxTokens,
    int MaxWallClockSeconds);
