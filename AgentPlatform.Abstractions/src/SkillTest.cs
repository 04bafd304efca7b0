using System.Text.Json;

namespace AgentPlatform.Abstractions;

/// <summary>
/// One canned invocation a skill must pass after promotion — see <see
/// cref="ProgrammaticSkill.Tests"/>.
/// </summary>
public sealed record SkillTest(
    string Name,
    JsonElement Input,
    string ExpectedOutputContains,
    bool ShouldSucceed);
