/*
 * Describes one policy rule whose Role, Action and Resource default to "*", whose Id and Effect
 * stay null when omitted, and whose MaxTier defaults to IrreversibleOrHighImpact.
 */
using AgentPlatform.Abstractions;
using AgentPlatform.Policy;

namespace AgentPlatform.Infrastructure.Declarative;

public sealed record DeclarativePolicy(
    string? Id = null,
    PolicyEffect? Effect = null,
    string Role = "*",
    string Action = "*",
    string Resource = "*",
    RiskTier MaxTier = RiskTier.IrreversibleOrHighImpact,
    string Description = "");
