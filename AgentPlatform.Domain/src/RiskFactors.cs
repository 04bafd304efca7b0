namespace AgentPlatform.Domain;

/// <summary>
/// The inputs of one risk score, each in [0, 1]; AgentCompetence and RollbackStrength lower the
/// score as they rise.
/// </summary>
public sealed record RiskFactors(
    double ActionImpact,
    double Irreversibility,
    double RequiredPrivilege,
    double Novelty,
    double ModelUncertainty,
    double AgentCompetence,
    double RollbackStrength,
    double ResourceSensitivity,
    double DataSensitivity,
    bool HasSideEffects);
