using System.Text.Json;

namespace AgentPlatform.Abstractions;

/// <summary>
/// Draft skills are not run; TestedDraft ones passed validation and Trusted ones were promoted.
/// Quarantined, Deprecated and Rejected skills are refused.
/// </summary>
public enum SkillStatus
{
    Draft,
    TestedDraft,
    Trusted,
    Quarantined,
    Deprecated,
    Rejected,
}

/// <summary>The capabilities a skill needs granted, and the hosts it may reach.</summary>
public sealed record SkillPermissions(IReadOnlyList<string> RequiredCapabilities, IReadOnlySet<string> AllowedNetworkHosts)
{
    public static SkillPermissions None { get; } = new(Array.Empty<string>(), new HashSet<string>());
}

/// <summary>A stored procedure an agent can reuse: its code, runtime, tests, permissions and track record.</summary>
public sealed record ProgrammaticSkill
{
    public required SkillId SkillId { get; init; }
    public required string Name { get; init; }
    public required string Version { get; init; }
    public required string Description { get; init; }
    public IReadOnlyList<float> RetrievalEmbedding { get; init; } = [];
    public IReadOnlyList<string> Triggers { get; init; } = [];
    public required string FunctionName { get; init; }
    public JsonElement InputSchema { get; init; }
    public JsonElement OutputSchema { get; init; }
    public required string Runtime { get; init; }
    public required string SourceCode { get; init; }
    public required string CodeHash { get; init; }
    public IReadOnlyList<string> Preconditions { get; init; } = [];
    public IReadOnlyList<string> TerminationConditions { get; init; } = [];
    public SkillPermissions Permissions { get; init; } = SkillPermissions.None;
    public IReadOnlyList<SkillTest> Tests { get; init; } = [];
    public double SuccessRate { get; init; }
    public int ExecutionCount { get; init; }
    public SkillStatus Status { get; init; }
    public string Provenance { get; init; } = "";
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset LastValidatedAt { get; init; }
}
