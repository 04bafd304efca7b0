using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Schema;
using System.Text.Json.Serialization;
using AgentPlatform.Abstractions;

namespace AgentPlatform.ModelRuntime;

/// <summary>
/// JSON Schema for the platform's model-output contracts. Names are camelCase, entity ids are bare
/// UUIDs and enums are strings. Every object type is closed, so a conforming response parses and
/// validates without per-call reshaping. Each schema is generated once per type and cached.
/// </summary>
public static class PlatformSchemas
{
    private static readonly JsonSerializerOptions ExporterOptions = CreateExporterOptions();
    private static readonly ConcurrentDictionary<Type, string> SchemaCache = new();

    public static string For<T>() => For(typeof(T));

    /// <summary>
    /// GetOrAdd may run the factory more than once under contention; the factory is static and
    /// builds the same string every time, so whichever copy is stored doesn't matter.
    /// </summary>
    public static string For(Type type) => SchemaCache.GetOrAdd(type, static t =>
    {
        var node = JsonSchemaExporter.GetJsonSchemaAsNode(ExporterOptions, t, new JsonSchemaExporterOptions
        {
            // null-oblivious reference types are treated as non-nullable
            TreatNullObliviousAsNonNullable = true,
            TransformSchemaNode = ObjectSchemasOnly,
        });

        // Runs after the exporter has applied every transform, so the object schemas built for
        // entity ids and for true/false schemas are closed as well.
        DisallowAdditionalProperties(node);
        // Compact output, so the cached string is the exact text handed to the model service.
        return node.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
    });

    private static JsonNode ObjectSchemasOnly(JsonSchemaExporterContext context, JsonNode node)
    {
        var type = context.TypeInfo.Type;
        var nullable = Nullable.GetUnderlyingType(type);
        // Unwraps Nullable<T> first so that a nullable id struct still gets the uuid shape, with
        // null allowed in its type.
        if (IsEntityId(nullable ?? type))
        {
            return new JsonObject
            {
                // ids round-trip as bare UUID strings (EntityIdJsonConverter); the exporter's view of the wrapped Guid is wrong
                ["type"] = nullable is null ? "string" : new JsonArray("string", "null"),
                ["format"] = "uuid",
            };
        }

        // The exporter can emit bare true or false schemas. These become {} and {"not":{}}, so
        // later steps, which only walk objects and arrays, always see an object.
        return node is JsonValue { } value && value.TryGetValue(out bool flag)
            ? flag ? new JsonObject() : new JsonObject { ["not"] = new JsonObject() }
            : node;
    }

    private static bool IsEntityId(Type type) => type.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEntityId<>));

    private static JsonSerializerOptions CreateExporterOptions()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Converters = { new EntityIdJsonConverterFactory(), new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        };

        // The exporter needs read-only options with a resolver; populateMissingResolver supplies
        // the default one.
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }

    /// <summary>
    /// Strict-output contract: every object type the exporter produced declares
    /// "additionalProperties": false, so the model (and structured-output enforcement) cannot
    /// smuggle extra keys a lenient validator would silently drop.
    /// </summary>
    private static void DisallowAdditionalProperties(JsonNode? node)
    {
        if (node is JsonObject schema)
        {
            if (schema.TryGetPropertyValue("type", out var type) && IsObjectType(type))
            {
                schema["additionalProperties"] = false;
            }

            // Iterates a snapshot because the property set of this object can change while it is
            // being walked. Every value is visited, so nested properties, items and anyOf branches
            // are closed too.
            foreach (var child in schema.ToList())
            {
                DisallowAdditionalProperties(child.Value);
            }
        }
        else if (node is JsonArray array)
        {
            foreach (var item in array)
            {
                DisallowAdditionalProperties(item);
            }
        }
    }

    /// <summary>
    /// "type" can be a single name or an array such as ["object","null"]; either form counts when
    /// it contains "object".
    /// </summary>
    private static bool IsObjectType(JsonNode? type) => type is JsonValue { } value && value.TryGetValue(out string? name) ? name == "object"
        : type is JsonArray array && array.Any(t => t is JsonValue { } tv && tv.TryGetValue(out string? n) && n == "object");
}
