namespace AgentPlatform.Abstractions;

/// <summary>
/// Strongly-typed identity of a registered <see cref="ProgrammaticSkill"/> — prevents a raw
/// <see cref="Guid"/> from being confused with a task or agent id.
/// </summary>
public readonly record struct SkillId(Guid Value) : IEntityId<SkillId>
{
    public static SkillId From(Guid value) => new(value);

    /// <summary>
    /// Version 7 GUIDs lead with a timestamp, so newer ids sort after older ones.
    /// </summary>
    public static SkillId New() => new(Guid.CreateVersion7());

    public override string ToString() => $"skill:{Value:N}";
}
