/*
 * Loads and checks the JSON directory of record entities and metrics. Records.Load reads the file
 * and turns each entity object into an immutable RecordType, with an optional RecordHistory. It
 * checks that the entity's connection was declared and that every table and column is a plain
 * identifier. Key, version, writable and searchable columns must come from the entity's own
 * fields. Metrics stay as raw JSON objects that only need a name. Every rule failure becomes a
 * RecordsConfigException that names the entity and the setting.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// The entity types the records tools may read, and the configured metrics.
/// </summary>
public sealed record RecordsConfig(
    IReadOnlyList<RecordType> Entities,
    IReadOnlyList<JsonObject> Metrics)
{
    /// <summary>
    /// Exact, case-sensitive name match that returns the first entity with that name, or null when
    /// none matches.
    /// </summary>
    public RecordType? Entity(string name)
        => Entities.FirstOrDefault(e => e.Name == name);
}

public sealed record RecordType(
    string Name,
    string Description,
    string Connection,
    string Table,
    string? Key,
    IReadOnlyList<string> Fields,
    IReadOnlyList<string> Searchable,
    string? Version,
    IReadOnlyList<string> Writable,
    RecordHistory? History);

public sealed record RecordHistory(
    string Table,
    string Key,
    string OrderBy,
    IReadOnlyList<string> Fields);

public sealed class RecordsConfigException(string message) : Exception(message);

/// <summary>
/// Loads the records directory: a JSON file <c>{"entities": [...], "metrics": [...]}</c>. Each
/// entity names a declared database connection, a table and its columns (<c>fields</c>), and
/// optionally <c>key</c>, <c>searchable</c>, <c>version</c>, <c>writable</c> and
/// <c>history</c> (<c>table</c>, <c>key</c>, <c>orderBy</c>, <c>fields</c>). Every table and
/// column name must be a plain SQL identifier, since names cannot travel as parameters.
/// </summary>
public static class Records
{
    /// <summary>Throws <see cref="RecordsConfigException"/> naming the entity and setting at fault.</summary>
    public static RecordsConfig Load(string path, DatabaseConnectionsConfig databases)
    {
        JsonNode? root;
        try
        {
            // JSON text "null" parses to a null root, which the check below reports as a missing
            // entities array.
            root = JsonNode.Parse(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only file, permission and JSON errors are wrapped; any other exception propagates as
            // is.
            throw new RecordsConfigException($"records file '{path}': {ex.Message}");
        }

        if (root is not JsonObject file || file["entities"] is not JsonArray entities)
        {
            throw new RecordsConfigException($"records file '{path}' needs an \"entities\" array");
        }

        // Each entity gets its position, so an unnamed one is reported as "entity 2". ToList makes
        // every entity get checked inside Load.
        var types = entities.Select((e, i) => Entity(e as JsonObject ?? throw new RecordsConfigException($"entity {i} is not an object"), i, databases)).ToList();
        // Metrics are optional, and a missing or non-array value counts as none. Each must be an
        // object with a non-empty trimmed name, and its other properties are kept unchecked.
        var metrics = (file["metrics"] as JsonArray ?? []).Select((m, i) =>
            m is JsonObject metric && Text(metric, "name") is { Length: > 0 }
                ? metric
                : throw new RecordsConfigException($"metric {i} needs a name")).ToList();
        return new RecordsConfig(types, metrics);
    }

    private static RecordType Entity(JsonObject raw, int index, DatabaseConnectionsConfig databases)
    {
        var name = Text(raw, "name") is { Length: > 0 } n ? n : throw new RecordsConfigException($"entity {index} needs a name");
        // Builds messages such as "entity 'orders': fields must list at least one column".
        RecordsConfigException Bad(string setting, string problem) => new($"entity '{name}': {setting} {problem}");

        var connection = Text(raw, "connection") ?? throw Bad("connection", "is required");
        if (databases.Connections.All(c => c.Name != connection))
        {
            throw Bad("connection", $"'{connection}' is not a declared database connection");
        }

        // Never null here, because a missing table throws inside Identifier rather than returning
        // null.
        var table = Identifier(Text(raw, "table"), "table", Bad, qualified: true)!;
        var fields = Columns(raw, "fields", Bad);
        if (fields.Count == 0)
        {
            throw Bad("fields", "must list at least one column");
        }

        // An optional single column: absent gives null, and a value that is not among the fields
        // throws.
        string? Member(string setting)
        {
            var column = Identifier(Text(raw, setting), setting, Bad, optional: true);
            return column is null || fields.Contains(column) ? column : throw Bad(setting, $"'{column}' is not one of its fields");
        }

        var key = Member("key");
        var version = Member("version");
        // A list of columns in which each must be one of the fields; a missing array gives an
        // empty list.
        IReadOnlyList<string> Subset(string setting)
        {
            var columns = Columns(raw, setting, Bad);
            return columns.FirstOrDefault(c => !fields.Contains(c)) is { } stray
                ? throw Bad(setting, $"'{stray}' is not one of its fields")
                : columns;
        }

        var writable = Subset("writable");
        if (writable.Count > 0 && key is null)
        {
            throw Bad("writable", "needs a key to address one record");
        }

        // For example, key "id" with writable ["id", "status"] throws and names 'id'.
        if (writable.FirstOrDefault(w => w == key || w == version) is { } locked)
        {
            throw Bad("writable", $"cannot include the key or version column '{locked}'");
        }

        RecordHistory? history = null;
        // History is read only when it is a JSON object, and anything else leaves it null. Its
        // columns are checked as identifiers but not against the entity's fields.
        if (raw["history"] is JsonObject h)
        {
            history = new RecordHistory(
                Identifier(Text(h, "table"), "history.table", Bad, qualified: true)!,
                Identifier(Text(h, "key"), "history.key", Bad)!,
                Identifier(Text(h, "orderBy"), "history.orderBy", Bad)!,
                Columns(h, "fields", Bad) is { Count: > 0 } past ? past : throw Bad("history.fields", "must list at least one column"));
        }

        return new RecordType(name, Text(raw, "description") ?? "", connection, table, key, fields,
            Subset("searchable"), version, writable, history);
    }

    /// <summary>
    /// Only JSON strings count, trimmed, so " orders " becomes "orders". Numbers, booleans, objects
    /// and arrays give null, which required settings report as "is required".
    /// </summary>
    private static string? Text(JsonObject raw, string property) =>
        raw[property] is JsonValue value && value.TryGetValue<string>(out var text) ? text.Trim() : null;

    /// <summary>
    /// A non-string element becomes null and fails as "is required"; a missing array yields an
    /// empty list.
    /// </summary>
    private static List<string> Columns(JsonObject raw, string setting, Func<string, string, RecordsConfigException> bad) =>
        raw[setting] is not JsonArray list
            ? []
            : [.. list.Select(c => Identifier(c is JsonValue v && v.TryGetValue<string>(out var s) ? s : null, setting, bad)!)];

    /// <summary>A column (or, qualified, a <c>schema.table</c>) name that is safe to write into SQL.</summary>
    private static string? Identifier(string? name, string setting, Func<string, string, RecordsConfigException> bad,
        bool qualified = false, bool optional = false)
    {
        if (name is null)
        {
            return optional ? null : throw bad(setting, "is required");
        }

        // "dbo.orders" passes only when qualified, "status" passes either way, and "order-items",
        // "1st" and "a.b.c" fail.
        var pattern = qualified ? @"^[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)?$" : "^[A-Za-z_][A-Za-z0-9_]*$";
        return System.Text.RegularExpressions.Regex.IsMatch(name, pattern)
            ? name
            : throw bad(setting, $"'{name}' is not a plain identifier");
    }
}
