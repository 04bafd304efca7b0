namespace AgentPlatform.Api.Desktop;

/// <summary>
/// An operator's own hand-authored prompt skill — a named, reusable block of
/// instructions.
/// </summary>
public sealed record PromptSkill(
    string Name, string Description, string Instructions, DateTimeOffset UpdatedAt);
