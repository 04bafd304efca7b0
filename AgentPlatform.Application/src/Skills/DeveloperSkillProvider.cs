using AgentPlatform.Abstractions;
using AgentPlatform.Domain;
using System.Text.Json;

namespace AgentPlatform.Application.Skills;

/// <summary>
/// A developer-authored, in-process skill: a real C# delegate instead of a
/// generated program. Trusted by construction — compiled by the host, never
/// authored by an LLM at runtime — so it runs in-process without going through
/// <c>ProcessSkillInterpreter</c>.
/// </summary>
public sealed class DeveloperSkill
{
    public required string Name { get; init; }

    public string Version { get; init; } = "1.0.0";

    public required string Description { get; init; }

    public IReadOnlyList<string> Triggers { get; init; } = Array.Empty<string>();

    public SkillPermissions Permissions { get; init; } = SkillPermissions.None;

    public IReadOnlyList<SkillTest> Tests { get; init; } = Array.Empty<SkillTest>();

    /// <summary>The delegate body. Must be deterministic enough to match its declared <see cref="SkillTest"/>s.</summary>
    public required Func<JsonElement, CancellationToken, Task<JsonElement>> Execute { get; init; }

    internal ProgrammaticSkill ToRecord(DateTimeOffset now)
    {
        // One empty-object element is used for both the input and the output schema.
        var emptyObject = JsonDocument.Parse("{}").RootElement;
        return new ProgrammaticSkill
        {
            SkillId = SkillId.New(),
            Name = Name,
            Version = Version,
            Description = Description,
            RetrievalEmbedding = Array.Empty<float>(),
            Triggers = Triggers,
            FunctionName = Name,
            InputSchema = emptyObject,
            OutputSchema = emptyObject,
            Runtime = "builtin",
            SourceCode = "// developer-authored delegate: " + Name,
            CodeHash = ContentHash.Compute("builtin:" + Name + ":" + Version),
            Preconditions = Array.Empty<string>(),
            TerminationConditions = Array.Empty<string>(),
            Permissions = Permissions,
            Tests = Tests,
            SuccessRate = 1.0, // in-process: host-vetted, not subject to subprocess/timeout failure modes
            ExecutionCount = 0,
            Status = SkillStatus.TestedDraft,
            Provenance = "developer",
            CreatedAt = now,
            LastValidatedAt = now,
        };
    }
}

/// <summary>
/// An <see cref="IDeveloperSkillProvider"/> built from an explicit list of
/// <see cref="DeveloperSkill"/>s — it serves both the skill records and the
/// delegate lookup <see cref="BuiltinSkillInterpreter"/> needs, so the same
/// in-process delegate is both discoverable AND runnable.
/// </summary>
public sealed class DeveloperSkillProvider : IDeveloperSkillProvider
{
    private readonly Dictionary<string, DeveloperSkill> _byName;
    private readonly TimeProvider _timeProvider;

    public DeveloperSkillProvider(IEnumerable<DeveloperSkill> skills, TimeProvider timeProvider)
    {
        _timeProvider = timeProvider;
        // Names are case-sensitive, and a duplicate name makes construction throw.
        _byName = skills.ToDictionary(s => s.Name, StringComparer.Ordinal);
    }

    public IReadOnlyList<ProgrammaticSkill> GetSkills()
    {
        // Records are rebuilt on each call, with new ids and the current time as creation and
        // validation time.
        return _byName.Values.Select(s => s.ToRecord(_timeProvider.GetUtcNow())).ToList();
    }

    public bool TryGetDelegate(
        string functionName,
        out Func<JsonElement, CancellationToken, Task<JsonElement>>? body)
    {
        if (_byName.TryGetValue(functionName, out var skill))
        {
            // Returns the same delegate instance the skill was registered with.
            body = skill.Execute;
            return true;
        }

        body = null;
        return false;
    }
}
