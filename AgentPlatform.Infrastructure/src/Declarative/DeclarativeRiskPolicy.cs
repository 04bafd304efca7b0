/*
 * Holds four autonomy limits with defaults: a risk score of 0.4, a tier of SignificantSharedWrite,
 * a confidence of 0.5 and a novelty of 0.8.
 */
using AgentPlatform.Abstractions;

namespace AgentPlatform.Infrastructure.Declarative;

public sealed record DeclarativeRiskPolicy(
    double MaxAutonomousRiskScore = 0.4,
    RiskTier MaxAutonomousTier = RiskTier.SignificantSharedWrite,
    double MinActionConfidence = 0.5,
    double MaxNovelty = 0.8);
