using System;

namespace AgentPlatform.Infrastructure.Persistence;

/// <summary>
/// One row of the skill library table. The full skill body lives in <see cref="SkillJson"/> - the exact
/// canonical JSON whose SHA-256 is the skill's digest and identity, so a reload never changes the
/// digest or silently rewrites an artifact. <see cref="Version"/> is a plain SEMANTIC version STRING on
/// purpose, NOT a SQL concurrency token.
/// </summary>
public sealed class SkillRow
{
    /// <summary>
    /// Primary identity of the row; SkillJson's digest identifies the content.
    /// </summary>
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>A semantic-version STRING, never a SQL concurrency token (see the class doc).</summary>
    public string Version { get; set; } = "";
    /// <summary>The skill status, as TEXT.</summary>
    public string Status { get; set; } = "";
    /// <summary>The skill runtime, as TEXT.</summary>
    public string Runtime { get; set; } = "";
    /// <summary>How the skill came to be, as TEXT.</summary>
    public string Provenance { get; set; } = "";
    /// <summary>
    /// Stored as its own column next to ExecutionCount rather than derived from the execution log
    /// here.
    /// </summary>
    public double SuccessRate { get; set; }
    public int ExecutionCount { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>
    /// Can trail CreatedAt; the two are kept separately.
    /// </summary>
    public DateTimeOffset LastValidatedAt { get; set; }
    /// <summary>The exact canonical skill JSON; its SHA-256 is the skill's identity.</summary>
    public string SkillJson { get; set; } = "";
}
