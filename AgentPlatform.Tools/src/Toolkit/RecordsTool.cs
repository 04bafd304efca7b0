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

/// <summary>
/// The records tools over one <see cref="RecordsService"/>: describe the directory, read a
/// record, its history, find records by a field, and look up metric definitions. Writes go
/// through the change tools, on the <c>records</c> target.
/// </summary>
public static class RecordTools
{
    /// <summary>The tool names, in registration order.</summary>
    public static readonly IReadOnlyList<string> Names =
        ["describe-records", "get-record", "get-record-history", "find-records", "get-metric-definition"];

    /// <summary>The tools, their output ranked as the host's own data.</summary>
    public static IReadOnlyList<IExecutableTool> Create(RecordsService records, TimeProvider time) =>
    [
        new TypedToolAdapter<DescribeRecordsRequest, ToolOutputMap>(new DescribeRecordsTool(records), TrustLevel.Local, time),
        new TypedToolAdapter<GetRecordRequest, ToolOutputMap>(new GetRecordTool(records), TrustLevel.Local, time),
        new TypedToolAdapter<GetRecordHistoryRequest, ToolOutputMap>(new GetRecordHistoryTool(records), TrustLevel.Local, time),
        new TypedToolAdapter<FindRecordsRequest, ToolOutputMap>(new FindRecordsTool(records), TrustLevel.Local, time),
        new TypedToolAdapter<GetMetricDefinitionRequest, ToolOutputMap>(new GetMetricDefinitionTool(records), TrustLevel.Local, time),
    ];

    /// <summary>The definition of a read-only records tool whose output keeps the databases' placement.</summary>
    internal static ToolDefinition Define<TRequest>(string name, string description, RecordsService records)
        where TRequest : class =>
        ToolkitTool<TRequest, ToolOutputMap>.Define(name, description, ToolOperation.Read, SideEffectKind.None, RiskTier.ReadOnly,
            "records/*", 60, 60, true, records.Placement);
}

/// <summary><c>describe-records</c> — the entity types, their fields and which are writable, and the metric names.</summary>
public sealed class DescribeRecordsTool(RecordsService records)
    : ToolkitTool<DescribeRecordsRequest, ToolOutputMap>(RecordTools.Define<DescribeRecordsRequest>(
        "describe-records",
        "list the stored record entities with their key, fields, searchable and writable fields and whether they keep "
        + "history, and the names of the defined metrics",
        records))
{
    public override Task<ToolOutputMap> ExecuteAsync(DescribeRecordsRequest request, ToolContext context, CancellationToken ct) =>
        Task.FromResult(new ToolOutputMap
        {
            ["entities"] = records.Config.Entities.Select(e => new Dictionary<string, object?>
            {
                ["name"] = e.Name, ["description"] = e.Description, ["key"] = e.Key, ["fields"] = e.Fields,
                ["searchable"] = e.Searchable, ["writable"] = e.Writable, ["history"] = e.History is not null,
            }).ToList(),
            ["metrics"] = records.Config.Metrics.Select(m => (string?)m["name"]).ToList(),
            ["changes"] = records.Changes is null ? null
                : "writable fields change through preview-change on target 'records', action 'update', then apply-change",
        });
}

/// <summary><c>get-record</c> — one record of an entity by its key.</summary>
public sealed class GetRecordTool(RecordsService records)
    : ToolkitTool<GetRecordRequest, ToolOutputMap>(RecordTools.Define<GetRecordRequest>(
        "get-record", "read one record of an entity by its key value", records))
{
    public override string ResolveResource(GetRecordRequest request) => "records/" + request.Entity;

    public override async Task<ToolOutputMap> ExecuteAsync(GetRecordRequest request, ToolContext context, CancellationToken ct)
    {
        var type = records.Entity(request.Entity, "get-record");
        var row = await records.GetAsync(type, request.Id, "get-record", ct).ConfigureAwait(false)
            ?? throw new ToolExecutionException("get-record.not_found", $"no {type.Name} record with {type.Key} {request.Id.GetRawText()}");
        return new ToolOutputMap { ["entity"] = type.Name, ["record"] = row };
    }
}

/// <summary><c>get-record-history</c> — the past versions of one record, newest first.</summary>
public sealed class GetRecordHistoryTool(RecordsService records)
    : ToolkitTool<GetRecordHistoryRequest, ToolOutputMap>(RecordTools.Define<GetRecordHistoryRequest>(
        "get-record-history", $"read the past versions of one record, newest first, at most limit (up to {RecordsService.MaxRows})", records))
{
    public override string ResolveResource(GetRecordHistoryRequest request) => "records/" + request.Entity;

    public override async Task<ToolOutputMap> ExecuteAsync(GetRecordHistoryRequest request, ToolContext context, CancellationToken ct)
    {
        var type = records.Entity(request.Entity, "get-record-history");
        var rows = await records.HistoryAsync(type, request.Id, request.Limit, "get-record-history", ct).ConfigureAwait(false);
        return new ToolOutputMap { ["entity"] = type.Name, ["count"] = rows.Count, ["history"] = rows };
    }
}
