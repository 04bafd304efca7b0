using System.Collections.Immutable;
using System.Text.Json;

namespace AgentPlatform.Abstractions;

/// <summary>Bounded piece of policy input and evidence.</summary>
/// <param name="Subject">Entity, file, thread, hive, or other referent.</param>
/// <param name="Claim">Short natural-language or machine-readable claim.</param>
/// <param name="Confidence">Probability in the range 0..1.</param>
/// <param name="Trust">Trust assigned to the source.</param>
/// <param name="Evidence">Artifact supporting the belief.</param>
/// <param name="UpdatedAt">Last local update time.</param>
public sealed record AgentBelief(
    string Subject,
    string Claim,
    double Confidence,
    TrustLevel Trust,
    ArtifactReference? Evidence,
    DateTimeOffset UpdatedAt);

/// <summary>Result of matching one skill against a turn.</summary>
/// <param name="Skill">Matched skill.</param>
/// <param name="Score">Composite relevance score in [0,1].</param>
/// <param name="Signals">Named signal scores used by the selector.</param>
/// <param name="Activatable">Whether the event/app types clear the structural gate.</param>
/// <param name="Blockers">Reasons the skill cannot activate.</param>
public sealed record SkillMatch(
    ProgrammaticSkill Skill,
    double Score,
    IReadOnlyDictionary<string, double> Signals,
    bool Activatable,
    IReadOnlyList<string> Blockers);

/// <summary>Structured outcome returned by a worker after a skill action.</summary>
/// <param name="SkillId">Skill that ran.</param>
/// <param name="Succeeded">Whether the action completed without a typed failure.</param>
/// <param name="Output">Optional typed or compatibility JSON payload.</param>
/// <param name="ErrorCode">Optional typed failure code.</param>
/// <param name="ErrorMessage">Optional inspectable failure message.</param>
/// <param name="Duration">Measured action duration.</param>
/// <param name="Observations">Stdout/stderr or equivalent observations.</param>
public sealed record SkillExecutionOutcome(
    SkillId SkillId,
    bool Succeeded,
    JsonElement? Output,
    string? ErrorCode,
    string? ErrorMessage,
    TimeSpan Duration,
    IReadOnlyList<string> Observations);

/// <summary>OS- and worker-level resource limits for a skill attempt.</summary>
/// <param name="Timeout">Maximum wall-clock time.</param>
/// <param name="MaxOutputBytes">Maximum retained output bytes.</param>
/// <param name="MaxMemoryMb">Requested memory ceiling.</param>
public sealed record SkillLimits(TimeSpan Timeout, int MaxOutputBytes, int MaxMemoryMb)
{
    /// <summary>Default safe resource envelope.</summary>
    public static SkillLimits Default { get; } = new(TimeSpan.FromSeconds(30), 1_000_000, 256);
}
