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
    /// Names match case-sensitively and the first entry wins when two types share a name; an
    /// unknown name yields null.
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

/// <summary>
/// Describes the table holding a record's past versions, read in OrderBy order.
/// </summary>
public sealed record RecordHistory(
    string Table,
    string Key,
    string OrderBy,
    IReadOnlyList<string> Fields);

public sealed class RecordsConfigException(string message) : Exception(message);
