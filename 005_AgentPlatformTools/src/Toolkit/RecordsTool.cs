using System.Text.Json;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// The parameterless request for describing the records.
/// </summary>
public sealed record DescribeRecordsRequest;

/// <summary>Requests one record of an entity by its id.</summary>
public sealed record GetRecordRequest(string Entity, JsonElement Id);

/// <summary>
/// Requests the history of one record of an entity, at most
/// <paramref name="Limit"/> entries.
/// </summary>
public sealed record GetRecordHistoryRequest(
    string Entity, JsonElement Id, int Limit = 20);
