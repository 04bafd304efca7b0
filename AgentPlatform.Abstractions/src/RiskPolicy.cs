/*
 * Immutable record of four thresholds for autonomous action: a risk score, a highest tier, a
 * minimum confidence and a novelty cap.
 */
namespace AgentPlatform.Abstractions;

/// <summary>
/// Configurable ceiling for fully autonomous action.
/// </summary>
public sealed record RiskPolicy(
    double MaxAutonomousRiskScore,
    RiskTier MaxAutonomousTier,
    double MinActionConfidence,
    double MaxNovelty)
{
    /// <summary>
    /// Created once; every read returns this same instance.
    /// </summary>
    public static RiskPolicy Conservative { get; } = new(
        MaxAutonomousRiskScore: 0.4,
        MaxAutonomousTier: RiskTier.ReversibleWrite,
        MinActionConfidence: 0.5,
        MaxNovelty: 0.8);
}
