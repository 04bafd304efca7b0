/*
 * Pairs one criterion's id with its verdict and a free-text detail.
 */
namespace AgentPlatform.Abstractions;

public sealed record CriterionResult(string CriterionId, CriterionVerdict Verdict, string Detail);
