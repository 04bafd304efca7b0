/*
 * Defines typed identifiers: eight Guid-wrapping record structs that implement IEntityId of
 * themselves, three string-wrapping ones, and a JSON converter factory for the Guid kind. Each
 * Guid id builds new values through New and wraps existing ones through From, which the JSON
 * reader also calls. The factory checks a type in CanConvert, then builds a private generic
 * converter that reads and writes the bare Guid string.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AgentPlatform.Abstractions;

public readonly record struct TaskId(Guid Value) : IEntityId<TaskId>
{
    public static TaskId From(Guid value) => new(value);
    /// <summary>
    /// CreateVersion7 yields time-ordered UUIDs, so ids made later sort after earlier ones; From
    /// wraps any Guid without validation, Guid.Empty included.
    /// </summary>
    public static TaskId New() => new(Guid.CreateVersion7());
    /// <summary>
    /// The prefixed 32-digit "N" form is for display only; JSON uses the hyphenated form, and the
    /// reader does not accept this prefixed text.
    /// </summary>
    public override string ToString() => $"task:{Value:N}";
}

public readonly record struct WorkspaceItemId(Guid Value) : IEntityId<WorkspaceItemId>
{
    public static WorkspaceItemId From(Guid value) => new(value);
    public static WorkspaceItemId New() => new(Guid.CreateVersion7());
    public override string ToString() => $"ws:{Value:N}";
}

public readonly record struct ArtifactId(Guid Value) : IEntityId<ArtifactId>
{
    public static ArtifactId From(Guid value) => new(value);
    public static ArtifactId New() => new(Guid.CreateVersion7());
    public override string ToString() => $"artifact:{Value:N}";
}

public readonly record struct CapabilityTokenId(Guid Value) : IEntityId<CapabilityTokenId>
{
    public static CapabilityTokenId From(Guid value) => new(value);
    public static CapabilityTokenId New() => new(Guid.CreateVersion7());
    public override string ToString() => $"cap:{Value:N}";
}

public readonly record struct ProposalId(Guid Value) : IEntityId<ProposalId>
{
    public static ProposalId From(Guid value) => new(value);
    public static ProposalId New() => new(Guid.CreateVersion7());
    public override string ToString() => $"proposal:{Value:N}";
}

public readonly record struct PlanId(Guid Value) : IEntityId<PlanId>
{
    public static PlanId From(Guid value) => new(value);
    public static PlanId New() => new(Guid.CreateVersion7());
    public override string ToString() => $"plan:{Value:N}";
}

public readonly record struct MemoryId(Guid Value) : IEntityId<MemoryId>
{
    public static MemoryId From(Guid value) => new(value);
    public static MemoryId New() => new(Guid.CreateVersion7());
    public override string ToString() => $"memory:{Value:N}";
}

public readonly record struct ApprovalId(Guid Value) : IEntityId<ApprovalId>
{
    public static ApprovalId From(Guid value) => new(value);
    public static ApprovalId New() => new(Guid.CreateVersion7());
    public override string ToString() => $"approval:{Value:N}";
}

/// <summary>Identifies a model from a specific provider.</summary>
public readonly record struct ModelId(string Value)
{
    /// <summary>
    /// The string ids do not implement IEntityId, so the converter factory below never matches
    /// them.
    /// </summary>
    public override string ToString() => Value;
}

/// <summary>Identifies a model adapter (e.g. "openai", "anthropic", "ollama").</summary>
public readonly record struct AdapterId(string Value)
{
    public override string ToString() => Value;
}

public readonly record struct AgentRole(string Value)
{
    public override string ToString() => Value;
}

/// <summary>
/// Serializes all typed IDs consistently as their underlying UUID string.
/// </summary>
public sealed class EntityIdJsonConverterFactory : JsonConverterFactory
{
    /// <summary>
    /// A type matches only if it is a value type that implements IEntityId closed over itself, so a
    /// struct implementing IEntityId&lt;TaskId&gt; is rejected unless it is TaskId.
    /// </summary>
    public override bool CanConvert(Type typeToConvert) =>
        typeToConvert.IsValueType
        && Array.Exists(typeToConvert.GetInterfaces(), i =>
               i.IsGenericType
               && i.GetGenericTypeDefinition() == typeof(IEntityId<>)
               && i.GenericTypeArguments[0] == typeToConvert);

    /// <summary>
    /// The type check in CanConvert ensures the closed generic type meets the struct and IEntityId
    /// constraints of the converter.
    /// </summary>
    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options) =>
        (JsonConverter)Activator.CreateInstance(
            typeof(EntityIdJsonConverter<>).MakeGenericType(typeToConvert))!;

    private sealed class EntityIdJsonConverter<T> : JsonConverter<T>
        where T : struct, IEntityId<T>
    {
        /// <summary>
        /// Writes the wrapped Guid as a JSON string in its standard hyphenated form.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.Value);

        /// <summary>
        /// A non-string token makes GetString throw, and malformed text makes Guid.Parse throw
        /// FormatException.
        /// </summary>
        public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            T.From(Guid.Parse(reader.GetString()!));
    }
}
