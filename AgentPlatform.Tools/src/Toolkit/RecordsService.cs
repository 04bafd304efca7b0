using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using AgentPlatform.Abstractions;
using AgentPlatform.Domain;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// The records directory over its databases: reads entity records through the database backend
/// and, when an entity type has writable fields, offers them as the <c>records</c> change target.
/// A connection is resolved per call, so one disabled connection fails only its own entities.
/// </summary>
public sealed partial class RecordsService
{
    /// <summary>The most rows find-records and get-record-history return.</summary>
    internal const int MaxRows = 100;

    /// <summary>The most rows check-data-quality profiles from one entity.</summary>
    internal const int ProfileRows = 10000;

    private readonly DatabaseConnectionsConfig _databases;
    private readonly IDatabaseBackend _backend;

    public RecordsService(RecordsConfig records, DatabaseConnectionsConfig databases, IDatabaseBackend backend)
    {
        (Config, _databases, _backend) = (records, databases, backend);
        Changes = records.Entities.Any(e => e.Writable.Count > 0) ? new RecordsChangeConnector(this) : null;
    }

    public RecordsConfig Config { get; }

    /// <summary>The <c>records</c> change target; null when no entity type has a writable field.</summary>
    public IChangeConnector? Changes { get; }

    /// <summary>Where record values may go: the databases' placement.</summary>
    public DataPlacement Placement => _databases.Placement;

    /// <summary>
    /// Profiles an entity's records for check-data-quality, the first <see cref="ProfileRows"/>
    /// of them; <paramref name="keyColumn"/> adds the repeated-key analysis.
    /// </summary>
    public async Task<ToolOutputMap> ProfileAsync(string entity, string? keyColumn, CancellationToken ct)
    {
        const string tool = "check-data-quality";
        var type = Entity(entity, tool);
        var rows = await QueryAsync(type, $"SELECT {string.Join(", ", type.Fields)} FROM {type.Table} LIMIT {ProfileRows + 1}", [], tool, ct)
            .ConfigureAwait(false);
        var cells = rows.Take(ProfileRows)
            .Select(r => (IReadOnlyList<object?>)[.. type.Fields.Select(f => r.TryGetProperty(f, out var v) ? TableFiles.JsonValue(v) : null)])
            .ToList();
        var report = new ToolOutputMap { ["source"] = $"records/{type.Name}" };
        foreach (var (name, value) in DataQuality.Profile(type.Fields, cells, false, keyColumn, tool))
        {
            report[name] = value;
        }

        report["truncated"] = rows.Count > ProfileRows;
        return report;
    }

    /// <summary>The entity type by name, or the failure <c>&lt;tool&gt;.unknown_entity</c> listing the names.</summary>
    internal RecordType Entity(string name, string? tool) =>
        Config.Entity(name) ?? throw Fail(tool, "unknown_entity",
            $"no entity '{name}' (entities: {string.Join(", ", Config.Entities.Select(e => e.Name))})");

    /// <summary>One record by its key, or null when no row has that key.</summary>
    internal async Task<JsonElement?> GetAsync(RecordType type, JsonElement id, string? tool, CancellationToken ct)
    {
        var key = type.Key ?? throw Fail(tool, "no_key", $"'{type.Name}' has no key to look a record up by");
        List<JsonElement> values = [];
        var rows = await QueryAsync(type,
            $"SELECT {string.Join(", ", type.Fields)} FROM {type.Table} WHERE {key} = {Parameter(values, id, tool)}", values, tool, ct)
            .ConfigureAwait(false);
        return rows.Count == 0 ? null : rows[0];
    }

    /// <summary>
    /// Records whose <paramref name="field"/> (the key or a searchable field) matches
    /// <paramref name="value"/>; text matches trimmed and case-insensitively.
    /// </summary>
    internal Task<List<JsonElement>> FindAsync(RecordType type, string field, JsonElement value, int limit, string tool, CancellationToken ct)
    {
        if (field != type.Key && !type.Searchable.Contains(field))
        {
            throw Fail(tool, "not_searchable",
                $"'{type.Name}' cannot be searched by '{field}' (fields: {string.Join(", ", new[] { type.Key }.Concat(type.Searchable).OfType<string>().Distinct())})");
        }

        List<JsonElement> values = [];
        var condition = value.ValueKind switch
        {
            JsonValueKind.Null => $"{field} IS NULL",
            JsonValueKind.String => $"LOWER(TRIM({field})) = {Parameter(values, JsonSerializer.SerializeToElement(value.GetString()!.Trim().ToLowerInvariant()), tool)}",
            _ => $"{field} = {Parameter(values, value, tool)}",
        };
        return QueryAsync(type,
            $"SELECT {string.Join(", ", type.Fields)} FROM {type.Table} WHERE {condition} LIMIT {Math.Clamp(limit, 1, MaxRows)}", values, tool, ct);
    }

    /// <summary>The newest past versions of one record, at most <paramref name="limit"/>.</summary>
    internal Task<List<JsonElement>> HistoryAsync(RecordType type, JsonElement id, int limit, string tool, CancellationToken ct)
    {
        var history = type.History ?? throw Fail(tool, "no_history", $"'{type.Name}' keeps no history");
        List<JsonElement> values = [];
        return QueryAsync(type,
            $"SELECT {string.Join(", ", history.Fields)} FROM {history.Table} WHERE {history.Key} = {Parameter(values, id, tool)} "
            + $"ORDER BY {history.OrderBy} DESC LIMIT {Math.Clamp(limit, 1, MaxRows)}", values, tool, ct);
    }

    /// <summary>
    /// A record's version: its version column when the type has one, else a digest of all its
    /// fields, so a change to any field is a new version.
    /// </summary>
    internal static string Version(RecordType type, JsonElement row)
    {
        if (type.Version is null)
        {
            return ContentHash.Compute(CanonicalJson.Serialize(row));
        }

        return !row.TryGetProperty(type.Version, out var version) ? "null"
            : version.ValueKind == JsonValueKind.String ? version.GetString()! : version.GetRawText();
    }

    /// <summary>Runs a statement that returns rows; a failure or a non-row answer is the tool's failure.</summary>
    internal async Task<List<JsonElement>> QueryAsync(RecordType type, string sql, IReadOnlyList<JsonElement> values, string? tool, CancellationToken ct)
    {
        var result = await ExecuteAsync(type, sql, values, tool, ct).ConfigureAwait(false);
        if (!result.Succeeded)
        {
            throw Fail(tool, "query_failed", $"the database refused the query: {result.Error}");
        }

        return result.Rows is { ValueKind: JsonValueKind.Array } rows && rows.EnumerateArray().All(r => r.ValueKind == JsonValueKind.Object)
            ? [.. rows.EnumerateArray().Select(r => r.Clone())]
            : throw Fail(tool, "not_rows", $"the '{type.Connection}' connection did not answer with rows");
    }

    /// <summary>
    /// Runs a statement on the entity's connection. Values travel apart from the text as
    /// <c>$1</c>, <c>$2</c>… and are bound here, the one place they meet it: the backend port
    /// takes a single SQL string, so each is written as a quoted literal (names are checked
    /// identifiers from the records file).
    /// </summary>
    internal async Task<DatabaseResult> ExecuteAsync(RecordType type, string sql, IReadOnlyList<JsonElement> values, string? tool, CancellationToken ct)
    {
        var connection = _databases.Enabled(type.Connection)
            ?? throw Fail(tool, "connection_unavailable", $"the '{type.Connection}' database connection is not enabled");
        var bound = Placeholder().Replace(sql, m => Literal(values[int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) - 1], connection.Engine));
        return await _backend.ExecuteAsync(connection, bound, connection.Timeout, ct).ConfigureAwait(false);
    }

    /// <summary>Adds a value and answers its placeholder; only JSON scalars are values.</summary>
    internal static string Parameter(List<JsonElement> values, JsonElement value, string? tool)
    {
        if (value.ValueKind is JsonValueKind.Object or JsonValueKind.Array or JsonValueKind.Undefined
            || (value.ValueKind == JsonValueKind.String && value.GetString()!.Contains('\0')))
        {
            throw Fail(tool, "invalid_value", $"{value.GetRawText()} is not a plain value");
        }

        values.Add(value);
        return "$" + values.Count.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A refusal: a change connector refuses with <see cref="ChangeException"/> (no tool), a tool
    /// fails with <c>&lt;tool&gt;.&lt;reason&gt;</c>.
    /// </summary>
    internal static Exception Fail(string? tool, string reason, string message) =>
        tool is null ? new ChangeException(reason, message) : new ToolExecutionException(tool + "." + reason, message);

    /// <summary>
    /// A scalar as a SQL literal: text single-quoted with quotes doubled (and backslashes
    /// doubled on MySQL-family engines, where they escape), numbers in their JSON form, which
    /// holds only digits, sign, point and exponent.
    /// </summary>
    private static string Literal(JsonElement value, string engine) => value.ValueKind switch
    {
        JsonValueKind.String => "'" + (engine.Contains("mysql", StringComparison.OrdinalIgnoreCase) || engine.Contains("maria", StringComparison.OrdinalIgnoreCase)
            ? value.GetString()!.Replace("\\", "\\\\")
            : value.GetString()!).Replace("'", "''") + "'",
        JsonValueKind.Number => value.GetRawText(),
        JsonValueKind.True => "TRUE",
        JsonValueKind.False => "FALSE",
        _ => "NULL",
    };

    [GeneratedRegex(@"\$([0-9]+)")]
    private static partial Regex Placeholder();
}

/// <summary>
/// The <c>records</c> change target: one action, <c>update</c>, sets writable fields of one
/// entity record. A preview's version is the record's version. The write is guarded on the
/// previewed values of the fields it sets, so a record changed since the preview is left alone
/// and a replay of an applied change writes nothing; the idempotency key is not stored.
/// </summary>
internal sealed class RecordsChangeConnector : IChangeConnector
{
    private readonly RecordsService _records;

    public RecordsChangeConnector(RecordsService records)
    {
        _records = records;
        var writable = records.Config.Entities.Where(e => e.Writable.Count > 0).ToList();
        var schema = new JsonObject
        {
            ["type"] = "object",
            ["required"] = new JsonArray("entity", "id", "fields"),
            ["properties"] = new JsonObject
            {
                ["entity"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray([.. writable.Select(e => (JsonNode)e.Name)]) },
                ["id"] = new JsonObject { ["description"] = "the record's key value" },
                ["fields"] = new JsonObject
                {
                    ["type"] = "object",
                    ["description"] = "writable field to its new value: "
                        + string.Join("; ", writable.Select(e => $"{e.Name}: {string.Join(", ", e.Writable)}")),
                },
            },
        };
        Actions = [new ChangeAction("update", "set writable fields of one entity record", JsonSerializer.SerializeToElement(schema))];
    }

    public string Name => "records";

    public string Description => "entity records of the records directory (describe-records lists them)";

    public IReadOnlyList<ChangeAction> Actions { get; }

    public async Task<ChangePreview> PreviewAsync(string action, JsonObject arguments, CancellationToken ct)
    {
        var (type, id, fields) = Update(action, arguments);
        var row = await _records.GetAsync(type, id, null, ct).ConfigureAwait(false)
            ?? throw new ChangeException("not_found", $"no {type.Name} record with {type.Key} {Text(id)}");
        JsonObject before = [], after = [];
        List<string> effects = [];
        foreach (var (field, value) in fields)
        {
            var current = row.TryGetProperty(field, out var c) ? c : default;
            before[field] = JsonSerializer.SerializeToNode(current);
            after[field] = JsonSerializer.SerializeToNode(value);
            if (!Same(current, value))
            {
                effects.Add($"{field}: {Show(current)} -> {value.GetRawText()}");
            }
        }

        return new ChangePreview($"set {string.Join(", ", fields.Select(f => f.Key))} of {type.Name} {Text(id)}",
            before, after, effects, RecordsService.Version(type, row));
    }

    /// <summary>Null when the arguments no longer name a record or the read fails.</summary>
    public async Task<string?> CurrentVersionAsync(string action, JsonObject arguments, CancellationToken ct)
    {
        try
        {
            var (type, id, _) = Update(action, arguments);
            return await _records.GetAsync(type, id, null, ct).ConfigureAwait(false) is { } row ? RecordsService.Version(type, row) : null;
        }
        catch (ChangeException)
        {
            return null;
        }
    }

    public async Task<ChangeOutcome> ApplyAsync(string action, JsonObject arguments, ChangePreview preview, string idempotencyKey, CancellationToken ct)
    {
        var (type, id, fields) = Update(action, arguments);
        List<JsonElement> values = [];
        var set = string.Join(", ", fields.Select(f => $"{f.Key} = {RecordsService.Parameter(values, f.Value, null)}"));
        var guard = string.Join(" AND ", fields.Select(f =>
            JsonSerializer.SerializeToElement(preview.Before?[f.Key]) is { ValueKind: not JsonValueKind.Null } was
                ? $"{f.Key} = {RecordsService.Parameter(values, was, null)}"
                : $"{f.Key} IS NULL"));
        var result = await _records.ExecuteAsync(type,
            $"UPDATE {type.Table} SET {set} WHERE {type.Key} = {RecordsService.Parameter(values, id, null)} AND {guard}", values, null, ct)
            .ConfigureAwait(false);
        if (!result.Succeeded)
        {
            // The port does not tell a refusal from a timeout, so the write may still land.
            throw new ChangeOutcomeUnknownException($"the database did not confirm the write: {result.Error}");
        }

        JsonElement? row;
        try
        {
            row = await _records.GetAsync(type, id, null, ct).ConfigureAwait(false);
        }
        catch (ChangeException ex)
        {
            throw new ChangeOutcomeUnknownException($"the record could not be read back after the write: {ex.Message}");
        }

        if (row is not { } written)
        {
            throw new ChangeOutcomeUnknownException($"the {type.Name} record {Text(id)} was gone after the write");
        }

        return fields.All(f => Same(written.TryGetProperty(f.Key, out var now) ? now : default, f.Value))
            ? new ChangeOutcome($"{type.Name}/{Text(id)}@{RecordsService.Version(type, written)}", JsonSerializer.SerializeToNode(written)!)
            : throw new ChangeException("conflict", $"the {type.Name} record {Text(id)} changed since the preview and was left as it is");
    }

    /// <summary>The update's entity type, record id and fields, refused unless every field is writable.</summary>
    private (RecordType Type, JsonElement Id, List<KeyValuePair<string, JsonElement>> Fields) Update(string action, JsonObject arguments)
    {
        if (action != "update")
        {
            throw new ChangeException("unknown_action", $"records has no action '{action}' (actions: update)");
        }

        var entity = arguments["entity"] is JsonValue e && e.TryGetValue<string>(out var name)
            ? name : throw new ChangeException("invalid_arguments", "entity is required");
        var type = _records.Entity(entity, null);
        if (type.Writable.Count == 0)
        {
            throw new ChangeException("not_writable", $"'{type.Name}' has no writable fields");
        }

        var id = arguments["id"] is JsonValue idValue ? JsonSerializer.SerializeToElement(idValue) : throw new ChangeException("invalid_arguments", "id is required");
        if (arguments["fields"] is not JsonObject { Count: > 0 } fields)
        {
            throw new ChangeException("invalid_arguments", "fields must map at least one writable field to its new value");
        }

        List<KeyValuePair<string, JsonElement>> changes = [];
        foreach (var (field, value) in fields)
        {
            if (!type.Writable.Contains(field))
            {
                throw new ChangeException("not_writable",
                    $"'{field}' of '{type.Name}' is not writable (writable: {string.Join(", ", type.Writable)})");
            }

            if (value is JsonObject or JsonArray)
            {
                throw new ChangeException("invalid_value", $"{field} must be a plain value");
            }

            changes.Add(new(field, JsonSerializer.SerializeToElement(value)));
        }

        return (type, id, changes);
    }

    private static string Text(JsonElement value) => value.ValueKind == JsonValueKind.String ? value.GetString()! : value.GetRawText();

    private static string Show(JsonElement value) => value.ValueKind == JsonValueKind.Undefined ? "null" : value.GetRawText();

    /// <summary>
    /// Equal as stored values: databases hand back what they were given in their own form
    /// (1.50 as 1.5, TRUE as 1), so values compare as trimmed text and numbers by value.
    /// </summary>
    private static bool Same(JsonElement stored, JsonElement given) => Loose(stored) == Loose(given);

    private static string? Loose(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString()!.Trim(),
        JsonValueKind.Number => value.GetDouble().ToString("R", CultureInfo.InvariantCulture),
        JsonValueKind.True => "1",
        JsonValueKind.False => "0",
        _ => null,
    };
}
