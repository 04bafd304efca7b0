// Stand-in for a language-model server. It does NO inference and holds no model: every reply is a
// value generated from the JSON schema carried by the request (see SchemaValueGenerator below), so
// the platform's model clients can be tried end to end on a machine without a model server.
// It answers, on any path prefix (e.g. /v1):
//   POST .../api/chat          Ollama chat           (schema in "format")
//   POST .../chat/completions  OpenAI-compatible chat (schema in response_format.json_schema.schema;
//                              used by OpenAiCompatibleClient and VerseAiClient)
//   POST .../messages          Anthropic Messages    (schema in the input_schema of the tool named by
//                              tool_choice, else of the first tool)
// Token counts are text sizes / 4, not real token counts.
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AgentPlatform.Stubs;

public static class ModelServer
{
    public const string DefaultUrls = "http://127.0.0.1:11500";

    /// <summary>Marker after which OpenAiCompatibleClient's json_object mode puts the schema in
    /// the system prompt.</summary>
    const string SchemaInPromptMarker = "JSON Schema:";

    static readonly JsonSerializerOptions Compact = new()
    {
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static async Task<int> RunAsync(string[] args)
    {
        var urls = DefaultUrls;
        var prefer = new List<string>();
        var set = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
        foreach (var (name, arg, value) in StubOptions.Parse(args))
        {
            try
            {
                switch (name)
                {
                    case "--urls": urls = value(); break;
                    case "--prefer": prefer.Add(value()); break;
                    case "--set" when value().Split('=', 2) is [var property, var json]: set[property] = JsonNode.Parse(json); break;
                    case "-h" or "--help": return Usage(null);
                    default: return Usage($"unknown option '{arg}'");
                }
            }
            catch (ArgumentException e)
            {
                return Usage(e.Message);
            }
        }

        var listen = urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // No command-line args reach the host: only --urls decides where it binds.
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [] });
        builder.Logging.ClearProviders();
        builder.Logging.AddSimpleConsole(o => o.SingleLine = true).SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls(listen);
        var app = builder.Build();
        var generator = new SchemaValueGenerator(prefer, set);
        app.Run(context => HandleAsync(context, generator));

        await app.StartAsync().ConfigureAwait(false);
        Console.WriteLine($"model-server stand-in (no inference; replies generated from request schemas) listening on {string.Join(", ", app.Urls)}"
            + (prefer.Count > 0 ? $"; prefer: {string.Join(", ", prefer)}" : ""));
        await app.WaitForShutdownAsync().ConfigureAwait(false);
        return 0;
    }

    static int Usage(string? error)
    {
        if (error is not null) Console.Error.WriteLine("model-server: " + error);
        Console.Error.WriteLine("usage: model-server [--urls URL[;URL...]] [--prefer VALUE]... [--set PROPERTY=JSON]...   (default --urls " + DefaultUrls + ")");
        return error is null ? 0 : 2;
    }

    static async Task HandleAsync(HttpContext context, SchemaValueGenerator generator)
    {
        var path = (context.Request.Path.Value ?? "/").TrimEnd('/');
        var api = path.EndsWith("/api/chat", StringComparison.Ordinal) ? Api.Ollama
            : path.EndsWith("/chat/completions", StringComparison.Ordinal) ? Api.OpenAi
            : path.EndsWith("/messages", StringComparison.Ordinal) ? Api.Anthropic
            : (Api?)null;

        if (api is null)
        {
            if (HttpMethods.IsGet(context.Request.Method) && path.Length == 0)
            {
                await context.Response.WriteAsync(
                    "model-server stand-in: no inference; POST .../api/chat, .../chat/completions or .../messages\n").ConfigureAwait(false);
                return;
            }
            await ErrorAsync(context, StatusCodes.Status404NotFound, "not_found_error", $"no such endpoint: {context.Request.Path}").ConfigureAwait(false);
            return;
        }
        if (!HttpMethods.IsPost(context.Request.Method))
        {
            await ErrorAsync(context, StatusCodes.Status405MethodNotAllowed, "invalid_request_error", "use POST").ConfigureAwait(false);
            return;
        }

        var clock = Stopwatch.StartNew();
        JsonObject? request;
        try
        {
            request = await JsonNode.ParseAsync(context.Request.Body, cancellationToken: context.RequestAborted).ConfigureAwait(false) as JsonObject;
        }
        catch (JsonException)
        {
            request = null;
        }
        if (request is null)
        {
            await ErrorAsync(context, StatusCodes.Status400BadRequest, "invalid_request_error", "the body must be a JSON object").ConfigureAwait(false);
            return;
        }

        var model = Str(request["model"]) ?? "stand-in";
        var (reply, logged) = api switch
        {
            Api.Ollama => Ollama(request, model, generator, clock),
            Api.OpenAi => OpenAi(request, model, generator),
            _ => Anthropic(request, model, generator),
        };
        Console.WriteLine($"{DateTimeOffset.Now:HH:mm:ss} {api} POST {context.Request.Path} model={model} reply={logged}");
        context.Response.ContentType = "application/json";
        await context.Response.WriteAsync(reply.ToJsonString(Compact), context.RequestAborted).ConfigureAwait(false);
    }

    enum Api { Ollama, OpenAi, Anthropic }

    /// <summary>Ollama: the schema is "format" (an object); the string "json" or no format asks for
    /// free-form JSON, answered with {}.</summary>
    static (JsonObject, string) Ollama(JsonObject request, string model, SchemaValueGenerator generator, Stopwatch clock)
    {
        var schema = request["format"] as JsonObject;
        var text = Json(generator.Generate(schema ?? new JsonObject()));
        return (new JsonObject
        {
            ["model"] = model,
            ["created_at"] = DateTimeOffset.UtcNow.ToString("o"),
            ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = text },
            ["done"] = true,
            ["done_reason"] = "stop",
            ["total_duration"] = clock.Elapsed.Ticks * 100,
            ["prompt_eval_count"] = Tokens(MessageChars(request["messages"])),
            ["eval_count"] = Tokens(text.Length),
        }, text);
    }

    /// <summary>OpenAI-compatible: json_schema mode carries the schema; json_object mode may carry
    /// it in the system prompt after "JSON Schema:" (as OpenAiCompatibleClient does), else {}.</summary>
    static (JsonObject, string) OpenAi(JsonObject request, string model, SchemaValueGenerator generator)
    {
        var format = request["response_format"] as JsonObject;
        var schema = Str(format?["type"]) == "json_schema"
            ? (format?["json_schema"] as JsonObject)?["schema"]
            : SchemaFromPrompt(request["messages"]);
        var text = Json(generator.Generate(schema ?? new JsonObject()));
        var promptTokens = Tokens(MessageChars(request["messages"]));
        var completionTokens = Tokens(text.Length);
        return (new JsonObject
        {
            ["id"] = "chatcmpl-stub-" + Guid.NewGuid().ToString("N"),
            ["object"] = "chat.completion",
            ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["model"] = model,
            ["choices"] = new JsonArray(new JsonObject
            {
                ["index"] = 0,
                ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = text },
                ["finish_reason"] = "stop",
            }),
            ["usage"] = new JsonObject
            {
                ["prompt_tokens"] = promptTokens,
                ["completion_tokens"] = completionTokens,
                ["total_tokens"] = promptTokens + completionTokens,
            },
        }, text);
    }

    /// <summary>Anthropic: answers with one tool_use block for the tool named by tool_choice, else the
    /// first tool, its input generated from that tool's input_schema. Without tools, a text block.</summary>
    static (JsonObject, string) Anthropic(JsonObject request, string model, SchemaValueGenerator generator)
    {
        var tools = (request["tools"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
        var chosen = Str((request["tool_choice"] as JsonObject)?["name"]);
        var tool = tools.FirstOrDefault(t => chosen is not null && Str(t["name"]) == chosen) ?? tools.FirstOrDefault();
        var value = generator.Generate(tool?["input_schema"] ?? new JsonObject());
        var text = Json(value);
        var inputChars = MessageChars(request["messages"]) + TextChars(request["system"]);
        JsonObject block = tool is null
            ? new JsonObject { ["type"] = "text", ["text"] = text }
            : new JsonObject
            {
                ["type"] = "tool_use",
                ["id"] = "toolu_stub_" + Guid.NewGuid().ToString("N"),
                ["name"] = Str(tool["name"]) ?? "tool",
                ["input"] = value ?? new JsonObject(),
            };
        return (new JsonObject
        {
            ["id"] = "msg_stub_" + Guid.NewGuid().ToString("N"),
            ["type"] = "message",
            ["role"] = "assistant",
            ["model"] = model,
            ["content"] = new JsonArray(block),
            ["stop_reason"] = tool is null ? "end_turn" : "tool_use",
            ["stop_sequence"] = null,
            ["usage"] = new JsonObject
            {
                ["input_tokens"] = Tokens(inputChars),
                ["output_tokens"] = Tokens(text.Length),
            },
        }, text);
    }

    /// <summary>Reads the first JSON value after the last "JSON Schema:" in the system messages.</summary>
    static JsonNode? SchemaFromPrompt(JsonNode? messages)
    {
        foreach (var message in (messages as JsonArray)?.OfType<JsonObject>() ?? [])
        {
            if (Str(message["role"]) is not ("system" or "developer") || Str(message["content"]) is not { } content) continue;
            var at = content.LastIndexOf(SchemaInPromptMarker, StringComparison.Ordinal);
            var start = at < 0 ? -1 : content.IndexOf('{', at);
            if (start < 0) continue;
            try
            {
                var bytes = Encoding.UTF8.GetBytes(content[start..]);
                var reader = new Utf8JsonReader(bytes);
                if (reader.Read() && reader.TrySkip())
                {
                    return JsonNode.Parse(bytes.AsSpan(0, (int)reader.BytesConsumed));
                }
            }
            catch (JsonException)
            {
            }
        }
        return null;
    }

    /// <summary>Characters of the message texts: string contents, and the "text" of content parts.</summary>
    static int MessageChars(JsonNode? messages) =>
        (messages as JsonArray)?.OfType<JsonObject>().Sum(m => TextChars(m["content"])) ?? 0;

    static int TextChars(JsonNode? content) => content switch
    {
        JsonValue v when v.TryGetValue<string>(out var s) => s.Length,
        JsonArray parts => parts.OfType<JsonObject>().Sum(p => Str(p["text"])?.Length ?? 0),
        _ => 0,
    };

    /// <summary>Characters / 4, rounded up.</summary>
    static int Tokens(int chars) => (chars + 3) / 4;

    static string Json(JsonNode? node) => node?.ToJsonString(Compact) ?? "null";

    static string? Str(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>Errors are shaped like the providers' ({"error":{type,message}}) and avoid words the
    /// clients read as a schema/tool_choice refusal.</summary>
    static Task ErrorAsync(HttpContext context, int status, string type, string message)
    {
        Console.WriteLine($"{DateTimeOffset.Now:HH:mm:ss} {context.Request.Method} {context.Request.Path} -> {status} {message}");
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        return context.Response.WriteAsync(new JsonObject
        {
            ["type"] = "error",
            ["error"] = new JsonObject { ["type"] = type, ["message"] = message },
        }.ToJsonString(Compact));
    }
}

/// <summary>
/// Builds a value that fits a JSON schema (the stand-in's whole "answer"). Rules, in order:
/// true or {} gives {}; $ref (a JSON pointer into the root schema: #/$defs/..., #/definitions/...,
/// #/properties/..., #) is resolved; allOf branches are merged; const gives itself; enum gives a
/// --prefer value it contains, else null when null is allowed, else its first value; a schema that
/// allows null gives null unless it (or one of its anyOf/oneOf branches) offers a --prefer value;
/// anyOf/oneOf give the first non-null branch (the one offering a --prefer value, if any); object
/// gives every declared property; array gives minItems items (else none); string gives "ok" (uuid,
/// date-time, date, time, email and uri formats get a value of that format; minLength/maxLength
/// are kept; a string that carries a JSON value encoded as text, as the clients' strict schemas
/// declare, gets "{}"); integer gives minimum or 0; number gives 0.5 or a value within
/// [minimum, maximum]; boolean gives false. Nesting deeper than 64 levels gives null.
/// </summary>
public sealed class SchemaValueGenerator(IReadOnlyList<string> prefer, IReadOnlyDictionary<string, JsonNode?>? set = null)
{
    const int MaxDepth = 64;
    const string EncodedJsonNote = "JSON value encoded as a string";

    public JsonNode? Generate(JsonNode? schema) => Generate(schema, schema, 0);

    JsonNode? Generate(JsonNode? node, JsonNode? root, int depth)
    {
        if (depth > MaxDepth) return null;
        if (node is JsonValue flag && flag.TryGetValue<bool>(out var b)) return b ? new JsonObject() : null;
        if (node is not JsonObject schema) return new JsonObject();
        schema = Normalize(schema, root, depth);

        if (schema.TryGetPropertyValue("const", out var constant)) return constant?.DeepClone();

        var nullable = AllowsNull(schema, root, depth);
        if (schema["enum"] is JsonArray values)
        {
            var preferred = Preferred(values);
            if (preferred is not null) return preferred.DeepClone();
            if (nullable || values.Count == 0) return null;
            return values[0]?.DeepClone();
        }
        if (nullable && !OffersPreferred(schema, root, depth)) return null;

        foreach (var key in (string[])["anyOf", "oneOf"])
        {
            if (schema[key] is JsonArray branches && branches.Count > 0)
            {
                var candidates = branches.Where(br => !IsNullOnly(br, root, depth)).ToList();
                var pick = candidates.FirstOrDefault(br => br is JsonObject o && OffersPreferred(Normalize(o, root, depth), root, depth + 1))
                    ?? candidates.FirstOrDefault();
                return pick is null ? null : Generate(pick, root, depth + 1);
            }
        }

        var type = TypeNames(schema).FirstOrDefault(t => t != "null")
            ?? (schema.ContainsKey("properties") ? "object"
                : schema.ContainsKey("items") ? "array"
                : TypeNames(schema).Contains("null") ? "null"
                : null);
        return type switch
        {
            "object" => GenObject(schema, root, depth),
            "array" => GenArray(schema, root, depth),
            "string" => GenString(schema),
            "integer" => GenInteger(schema),
            "number" => GenNumber(schema),
            "boolean" => false,
            "null" => null,
            _ => new JsonObject(), // an unconstrained schema: any value fits, {} is one
        };
    }

    JsonObject GenObject(JsonObject schema, JsonNode? root, int depth)
    {
        var result = new JsonObject();
        if (schema["properties"] is JsonObject properties)
        {
            foreach (var (name, property) in properties)
            {
                // A --set property takes the given JSON as it is, in place of a generated value.
                result[name] = set is not null && set.TryGetValue(name, out var given) ? given?.DeepClone() : Generate(property, root, depth + 1);
            }
        }
        return result;
    }

    JsonArray GenArray(JsonObject schema, JsonNode? root, int depth)
    {
        var result = new JsonArray();
        var count = Math.Min(Num(schema["minItems"]) is { } n ? (int)Math.Ceiling(n) : 0, 1000);
        var prefix = schema["prefixItems"] as JsonArray;
        for (var i = 0; i < count; i++)
        {
            var item = prefix is not null && i < prefix.Count ? prefix[i] : schema["items"] ?? new JsonObject();
            result.Add(Generate(item, root, depth + 1));
        }
        return result;
    }

    static JsonNode GenString(JsonObject schema)
    {
        var description = schema["description"] is JsonValue d && d.TryGetValue<string>(out var text) ? text : "";
        var now = DateTimeOffset.UtcNow;
        var value = (schema["format"] as JsonValue)?.TryGetValue<string>(out var f) == true ? f : null;
        var s = value switch
        {
            "uuid" => Guid.NewGuid().ToString(),
            "date-time" => now.ToString("o"),
            "date" => now.ToString("yyyy-MM-dd"),
            "time" => now.ToString("HH:mm:ss") + "Z",
            "email" => "ok@example.com",
            "uri" or "url" => "http://127.0.0.1/ok",
            _ when description.Contains(EncodedJsonNote, StringComparison.Ordinal) => "{}",
            _ => "ok",
        };
        var min = Num(schema["minLength"]) is { } lo ? (int)lo : 0;
        var max = Num(schema["maxLength"]) is { } hi ? (int)hi : int.MaxValue;
        if (s.Length < min) s = s.PadRight(Math.Min(min, 100_000), 'k');
        if (s.Length > max) s = s[..max];
        return s;
    }

    static JsonNode GenInteger(JsonObject schema)
    {
        long value = 0;
        if (Num(schema["minimum"]) is { } min) value = (long)Math.Ceiling(min);
        else if (Num(schema["exclusiveMinimum"]) is { } xmin) value = (long)Math.Floor(xmin) + 1;
        else if (Num(schema["maximum"]) is { } max && max < 0) value = (long)Math.Floor(max);
        else if (Num(schema["exclusiveMaximum"]) is { } xmax && xmax <= 0) value = (long)Math.Ceiling(xmax) - 1;
        return value;
    }

    static JsonNode GenNumber(JsonObject schema)
    {
        var min = Num(schema["minimum"]);
        var max = Num(schema["maximum"]);
        var xmin = Num(schema["exclusiveMinimum"]);
        var xmax = Num(schema["exclusiveMaximum"]);
        bool Fits(double v) => !(v < min) && !(v > max) && !(v <= xmin) && !(v >= xmax);
        if (Fits(0.5)) return 0.5;
        var lo = min ?? xmin;
        var hi = max ?? xmax;
        double value = (lo, hi) switch
        {
            ({ } l, { } h) => (l + h) / 2,
            ({ } l, null) => min is not null ? l : l + 1,
            (null, { } h) => max is not null ? h : h - 1,
            _ => 0.5,
        };
        return value;
    }

    static double? Num(JsonNode? node) =>
        node is JsonValue v && v.GetValueKind() == JsonValueKind.Number && v.TryGetValue<double>(out var d) ? d : null;

    /// <summary>Resolves $ref (sibling keywords override the target) and merges allOf branches
    /// (first definition of a keyword wins; properties are merged).</summary>
    JsonObject Normalize(JsonObject schema, JsonNode? root, int depth)
    {
        for (var hops = 0; schema["$ref"] is JsonValue r && r.TryGetValue<string>(out var pointer) && hops < MaxDepth; hops++)
        {
            if (Resolve(root, pointer) is not JsonObject target) break;
            var merged = (JsonObject)target.DeepClone();
            foreach (var (key, value) in schema)
            {
                // The target's own $ref (if any) stays, so chains are followed on the next hop.
                if (key != "$ref") merged[key] = value?.DeepClone();
            }
            schema = merged;
        }
        if (schema["allOf"] is JsonArray all && depth < MaxDepth)
        {
            var merged = new JsonObject();
            foreach (var (key, value) in schema)
            {
                if (key != "allOf") merged[key] = value?.DeepClone();
            }
            foreach (var part in all.OfType<JsonObject>().Select(p => Normalize(p, root, depth + 1)))
            {
                foreach (var (key, value) in part)
                {
                    if (key == "properties" && value is JsonObject props)
                    {
                        var into = merged["properties"] as JsonObject ?? (JsonObject)(merged["properties"] = new JsonObject());
                        foreach (var (name, prop) in props)
                        {
                            if (!into.ContainsKey(name)) into[name] = prop?.DeepClone();
                        }
                    }
                    else if (!merged.ContainsKey(key))
                    {
                        merged[key] = value?.DeepClone();
                    }
                }
            }
            schema = merged;
        }
        return schema;
    }

    static JsonNode? Resolve(JsonNode? root, string pointer)
    {
        if (!pointer.StartsWith('#')) return null;
        var node = root;
        foreach (var raw in pointer[1..].Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            var part = Uri.UnescapeDataString(raw).Replace("~1", "/").Replace("~0", "~");
            node = node switch
            {
                JsonObject o => o[part],
                JsonArray a when int.TryParse(part, out var i) && i >= 0 && i < a.Count => a[i],
                _ => null,
            };
            if (node is null) return null;
        }
        return node;
    }

    /// <summary>Null is allowed when at least one of type, enum, const, anyOf and oneOf is present
    /// and each present one admits it (a type naming "null", an enum holding null, a null const,
    /// a branch allowing null). An unconstrained schema counts as not asking for null.</summary>
    bool AllowsNull(JsonObject schema, JsonNode? root, int depth)
    {
        var constrained = false;
        if (schema.ContainsKey("type"))
        {
            constrained = true;
            if (!TypeNames(schema).Contains("null")) return false;
        }
        if (schema.ContainsKey("enum"))
        {
            constrained = true;
            if (schema["enum"] is not JsonArray values || !values.Any(v => v is null)) return false;
        }
        if (schema.TryGetPropertyValue("const", out var c))
        {
            constrained = true;
            if (c is not null) return false;
        }
        foreach (var key in (string[])["anyOf", "oneOf"])
        {
            if (!schema.ContainsKey(key)) continue;
            constrained = true;
            if (depth >= MaxDepth || schema[key] is not JsonArray branches
                || !branches.OfType<JsonObject>().Any(br => AllowsNull(Normalize(br, root, depth + 1), root, depth + 1)))
            {
                return false;
            }
        }
        return constrained;
    }

    bool IsNullOnly(JsonNode? branch, JsonNode? root, int depth)
    {
        if (branch is not JsonObject o) return false;
        var s = Normalize(o, root, depth + 1);
        var types = TypeNames(s).ToList();
        return (types.Count > 0 && types.All(t => t == "null"))
            || (s["enum"] is JsonArray e && e.Count > 0 && e.All(v => v is null))
            || (s.TryGetPropertyValue("const", out var c) && c is null);
    }

    /// <summary>The schema's own enum/const, or one of its anyOf/oneOf branches, offers a --prefer value.</summary>
    bool OffersPreferred(JsonObject schema, JsonNode? root, int depth)
    {
        if (prefer.Count == 0 || depth > MaxDepth) return false;
        if (schema["enum"] is JsonArray values && Preferred(values) is not null) return true;
        if (schema.TryGetPropertyValue("const", out var c) && c is not null && Preferred(new JsonArray(c.DeepClone())) is not null) return true;
        return ((string[])["anyOf", "oneOf"]).Any(key => schema[key] is JsonArray branches
            && branches.OfType<JsonObject>().Any(br => OffersPreferred(Normalize(br, root, depth + 1), root, depth + 1)));
    }

    /// <summary>The enum value matching the earliest --prefer value (compared as a string, or as its
    /// JSON text for numbers and booleans).</summary>
    JsonNode? Preferred(JsonArray values)
    {
        foreach (var wanted in prefer)
        {
            foreach (var value in values)
            {
                if (value is null) continue;
                var text = value is JsonValue v && v.TryGetValue<string>(out var s) ? s : value.ToJsonString();
                if (text == wanted) return value;
            }
        }
        return null;
    }

    static IEnumerable<string> TypeNames(JsonObject schema) => schema["type"] switch
    {
        JsonValue single when single.TryGetValue<string>(out var name) => [name],
        JsonArray many => many.OfType<JsonValue>().Select(v => v.TryGetValue<string>(out var n) ? n : "").ToArray(),
        _ => [],
    };
}
