namespace AgentPlatform.Infrastructure.InMemory;

public sealed class AgentCompetenceOptions
{
    /// <summary>
    /// The competence an agent with no recorded history is assumed to have. The default is a
    /// genuinely uninformative prior.
    /// </summary>
    public double InitialCompetence { get; set; } = 0.5;

    /// <summary>
    /// Weight a new outcome carries in the running average. The smoothing is deliberately
    /// light: an early failure must not blacklist an agent, and one good run must not exile
    /// its peer.
    /// </summary>
    public double SmoothingFactor { get; set; } = 0.1;

    /// <summary>
    /// Outcomes required before recorded history is trusted. Until then the reported value
    /// stays at <see cref="InitialCompetence"/> — the prior, not the smoothed estimate,
    /// so a single failure cannot push an agent below the prior.
    /// </summary>
    public int WarmupOutcomes { get; set; } = 5;
}
