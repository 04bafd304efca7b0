namespace AgentPlatform.ModelRuntime.Adapters;

using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Schema and reply rewrites for strict structured output. Strict mode needs every object closed
/// (additionalProperties false) with all its properties required. Optional properties are
/// required as declared rather than made nullable: the reply parser (PlatformJson.Strict) rejects
/// null where the contract type has none, so a null standing for "absent" would fail to parse.
/// Subschemas strict mode cannot express (free-form objects and untyped "any" values, e.g. tool
/// arguments) are sent as JSON-encoded strings; their paths come back from <see cref="ToStrict"/>
/// so the reply can be decoded. A path lists property names from the root, with
/// <see cref="AnyItem"/> standing for every item of an array.
/// </summary>
public static class StrictSchema
{
    /// <summary>Path segment meaning "each item of the array".</summary>
    public const string AnyItem = "*";

    const string Thought = "thought";
    const string EncodedNote = "A JSON value encoded as a string.";

    /// <summary>
    /// Returns a strict copy of <paramref name="schema"/> (the input is not changed) and the
    /// paths of the values it sends as JSON strings. A root that is itself free-form is copied
    /// unchanged, since the root must stay an object.
    /// </summary>
    public static (JsonNode Schema, IReadOnlyList<string[]> StringPaths) ToStrict(JsonNode schema)
    {
        var paths = new List<string[]>();
        var strict = schema is JsonObject root && !IsFreeForm(root) ? Strict(root, [], paths) : schema.DeepClone();
        return (strict, paths);
    }

    /// <summary>
    /// Parses the string values at <paramref name="paths"/> back into JSON, in place, and returns
    /// <paramref name="reply"/>. Values that are missing, not strings or not valid JSON are left
    /// as they are, so the caller's schema check rejects them.
    /// </summary>
    public static JsonNode? DecodeJsonStrings(JsonNode? reply, IReadOnlyList<string[]> paths)
    {
        foreach (var path in paths)
        {
            if (path.Length > 0)
            {
                Decode(reply, path, 0);
            }
        }

        return reply;
    }

    /// <summary>
    /// Returns a copy of an object schema with an optional "thought" string property placed first,
    /// so the model writes its reasoning before the answer. A schema without properties, or one
    /// that already has "thought", is returned unchanged.
    /// </summary>
    public static JsonNode AddThoughtField(JsonNode schema)
    {
        if (schema is not JsonObject source
            || source["properties"] is not JsonObject properties
            || properties.ContainsKey(Thought))
        {
            return schema;
        }

        var withThought = new JsonObject
        {
            [Thought] = new JsonObject
            {
                ["type"] = "string",
                ["description"] = "Brief reasoning before the answer.",
            },
        };
        foreach (var (name, value) in properties)
        {
            withThought[name] = value?.DeepClone();
        }

        var result = (JsonObject)source.DeepClone();
        result["properties"] = withThought;
        return result;
    }

    /// <summary>
    /// Decodes the string-encoded <paramref name="stringPaths"/> of a JSON reply and, when
    /// <paramref name="stripThought"/>, removes its top-level "thought" property. A reply that is
    /// not JSON, or needs neither change, is returned unchanged.
    /// </summary>
    public static string RewriteReply(string reply, IReadOnlyList<string[]> stringPaths, bool stripThought)
    {
        if (stringPaths.Count == 0 && !stripThought)
        {
            return reply;
        }

        JsonNode? node;
        try
        {
            node = JsonNode.Parse(reply);
        }
        catch (JsonException)
        {
            return reply;
        }

        node = DecodeJsonStrings(node, stringPaths);
        if (stripThought && node is JsonObject root)
        {
            root.Remove(Thought);
        }

        return node?.ToJsonString() ?? reply;
    }

    /// <summary>
    /// Builds a new strict schema from <paramref name="source"/>, sharing no nodes with it, and
    /// records the paths of the subschemas it string-encodes.
    /// </summary>
    static JsonObject Strict(JsonObject source, string[] path, List<string[]> paths)
    {
        var result = new JsonObject();
        foreach (var (key, value) in source)
        {
            if (key == "default")
            {
                // Meaningless once every property is required, and refused by OpenAI strict mode.
                continue;
            }

            result[key] = (key, value) switch
            {
                ("properties", JsonObject properties) => StrictProperties(properties, path, paths),
                ("items", JsonObject items) => Child(items, [.. path, AnyItem], paths),
                // Branches describe the same value, so they share its path.
                ("anyOf", JsonArray branches) => new JsonArray(
                    branches.Select(b => b is JsonObject branch ? Child(branch, path, paths) : b?.DeepClone()).ToArray()),
                _ => value?.DeepClone(),
            };
        }

        // OpenAI strict mode wants a type on every schema; string enums are exported without one.
        if (!result.ContainsKey("type") && result["enum"] is JsonArray values
            && values.Any(v => v is not null) && values.All(v => v is null || v.GetValueKind() == JsonValueKind.String))
        {
            result["type"] = values.Any(v => v is null) ? new JsonArray("string", "null") : "string";
        }

        if (source["properties"] is JsonObject declared)
        {
            result["required"] = new JsonArray(declared.Select(p => (JsonNode?)p.Key).ToArray());
            result["additionalProperties"] = false;
        }

        return result;
    }

    static JsonObject StrictProperties(JsonObject properties, string[] path, List<string[]> paths)
    {
        var result = new JsonObject();
        foreach (var (name, value) in properties)
        {
            result[name] = value is JsonObject property ? Child(property, [.. path, name], paths) : value?.DeepClone();
        }

        return result;
    }

    static JsonObject Child(JsonObject schema, string[] path, List<string[]> paths)
    {
        if (!IsFreeForm(schema))
        {
            return Strict(schema, path, paths);
        }

        paths.Add(path);
        var description = schema["description"] is JsonValue d && d.TryGetValue<string>(out var text)
            ? text + " " + EncodedNote
            : EncodedNote;
        return new JsonObject
        {
            ["type"] = AllowsNull(schema) ? new JsonArray("string", "null") : "string",
            ["description"] = description,
        };
    }

    /// <summary>
    /// An object without declared properties, or a schema that constrains nothing (<c>{}</c>).
    /// </summary>
    static bool IsFreeForm(JsonObject schema)
    {
        if (schema["properties"] is JsonObject)
        {
            return false;
        }

        if (TypeNames(schema).Contains("object"))
        {
            return true;
        }

        string[] constraints = ["type", "items", "anyOf", "oneOf", "allOf", "not", "$ref", "enum", "const"];
        return !constraints.Any(schema.ContainsKey);
    }

    static bool AllowsNull(JsonObject schema) => TypeNames(schema).Contains("null");

    static IEnumerable<string> TypeNames(JsonObject schema) => schema["type"] switch
    {
        JsonValue single when single.TryGetValue<string>(out var name) => [name],
        JsonArray many => many.OfType<JsonValue>().Select(v => v.TryGetValue<string>(out var n) ? n : "").ToArray(),
        _ => [],
    };

    static void Decode(JsonNode? node, string[] path, int depth)
    {
        var last = depth == path.Length - 1;
        if (path[depth] == AnyItem)
        {
            if (node is JsonArray array)
            {
                for (var i = 0; i < array.Count; i++)
                {
                    if (!last)
                    {
                        Decode(array[i], path, depth + 1);
                    }
                    else if (TryParseString(array[i], out var parsed))
                    {
                        array[i] = parsed;
                    }
                }
            }
        }
        else if (node is JsonObject obj && obj.TryGetPropertyValue(path[depth], out var child))
        {
            if (!last)
            {
                Decode(child, path, depth + 1);
            }
            else if (TryParseString(child, out var parsed))
            {
                obj[path[depth]] = parsed;
            }
        }
    }

    static bool TryParseString(JsonNode? value, out JsonNode? parsed)
    {
        parsed = null;
        if (value is not JsonValue v || !v.TryGetValue<string>(out var text))
        {
            return false;
        }

        try
        {
            parsed = JsonNode.Parse(text);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
