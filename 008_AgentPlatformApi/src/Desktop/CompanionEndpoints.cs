namespace AgentPlatform.Api.Desktop;

using System;
using System.Collections.Generic;

/// <summary>
/// Delegate is null when the reply hands no task to an agent.
/// </summary>
public sealed record CompanionReply(
    string Reply,
    IReadOnlyList<string> Remember,
    IReadOnlyList<string> Topics,
    CompanionDelegation? Delegate);

public sealed record CompanionDelegation(string Agent, string Goal);

/// <summary>
/// One prior exchange in History, tagged by who spoke.
/// </summary>
public sealed record CompanionTurn(string Speaker, string Text);

/// <summary>The context the Companion sends to the platform — conversation only, no agency.</summary>
public sealed record CompanionRequest(
    string Mode,
    string Message,
    CompanionTurn[] History,
    string[] Memories,
    string[] AgentActivity,
    string LocalTime,
    string? DataPlacement = null,
    string[]? Skills = null);

/// <summary>What the platform returns for a Companion request.</summary>
public sealed record CompanionResponse(
    string Reply,
    IReadOnlyList<string> Remember,
    IReadOnlyList<string> Topics,
    CompanionDelegationView? Delegate,
    string Model,
    long LatencyMs);

/// <summary>
/// Unlike CompanionDelegation, which names its agent by string, this view identifies the agent by
/// Guid and adds a role; Constraints is optional and may be null.
/// </summary>
public sealed record CompanionDelegationView(
    Guid AgentId,
    string Role,
    string Goal,
    IReadOnlyList<string>? Constraints = null);
