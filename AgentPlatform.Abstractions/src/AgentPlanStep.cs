/*
 * Immutable record for one plan step, the tool it names, and whether it is completed.
 */
namespace AgentPlatform.Abstractions;

public sealed record AgentPlanStep(string Description, string ToolName, bool Completed);
