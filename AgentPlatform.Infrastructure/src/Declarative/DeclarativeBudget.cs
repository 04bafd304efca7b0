/*
 * Holds optional step, tool-call, token and wall-clock limits, each defaulting to null.
 */
namespace AgentPlatform.Infrastructure.Declarative;

public sealed record DeclarativeBudget(
    int? MaxSteps = null,
    int? MaxToolCalls = null,
    long? MaxTokens = null,
    double? MaxWallClockSeconds = null,
    double? MaxWallClockMs = null);
