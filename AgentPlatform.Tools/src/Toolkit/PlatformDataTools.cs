/*
 * Exposes two agent tools backed by a RecordsService: one returns records of an entity whose field
 * matches a value, the other returns configured metric definitions. Each tool class passes its
 * tool name, a description and the shared service to RecordTools.Define, and its ExecuteAsync
 * packs results into a ToolOutputMap under fixed keys.
 */
using System.ComponentModel;
using System.Text.Json;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// A null, empty or whitespace-only Name returns the whole metric list instead of one entry.
/// </summary>
public sealed record GetMetricDefinitionRequest(
    [property: Description("The exact metric name to look up such as total_transactions, total_gmv, or authorized_gmv. Leave blank to get all metric definitions.")]
    string? Name = null);

public sealed record FindRecordsRequest(
    [property: Description("The entity name to query. Use exact snake_case schema names such as transactions, refunds, ledger_entries, or merchants. Do NOT use spaces or invented alternatives.")]
    string Entity,
    [property: Description("The exact field or column name to filter on within Entity. Use exact snake_case schema field names such as merchant_id, transaction_id, or status. Do NOT use guessed names such as mid, m_id, or id unless those exact fields exist.")]
    string Field,
    [property: Description("The value to match after trimming whitespace and normalizing similar letter casing.")]
    JsonElement Value,
    [property: Description("The maximum number of matching records to return.")]
    int Limit = 10);

/// <summary><c>find-records</c> — records of an entity whose key or searchable field matches a value.</summary>
public sealed class FindRecordsTool(RecordsService records)
    : ToolkitTool<FindRecordsRequest, ToolOutputMap>(RecordTools.Define<FindRecordsRequest>(
        "find-records",
        $"find records of an entity whose key or a searchable field equals a value (text matches trimmed and ignoring case), "
        + $"at most limit (up to {RecordsService.MaxRows})",
        records))
{
    /// <summary>
    /// Builds the resource key from the raw request text, so entity "transactions" gives
    /// "records/transactions".
    /// </summary>
    public override string ResolveResource(FindRecordsRequest request) => "records/" + request.Entity;

    public override async Task<ToolOutputMap> ExecuteAsync(FindRecordsRequest request, ToolContext context, CancellationToken ct)
    {
        // The entity is resolved before querying, and the output reports the resolved type's Name
        // rather than the caller's text.
        var type = records.Entity(request.Entity, "find-records");
        var rows = await records.FindAsync(type, request.Field, request.Value, request.Limit, "find-records", ct).ConfigureAwait(false);
        // The count is taken from the rows returned, so it equals the number of entries under
        // "records".
        return new ToolOutputMap { ["entity"] = type.Name, ["count"] = rows.Count, ["records"] = rows };
    }
}

/// <summary><c>get-metric-definition</c> — one configured metric by name, or all of them.</summary>
public sealed class GetMetricDefinitionTool(RecordsService records)
    : ToolkitTool<GetMetricDefinitionRequest, ToolOutputMap>(RecordTools.Define<GetMetricDefinitionRequest>(
        "get-metric-definition", "look up how a business metric is defined, by its exact name, or list every definition", records))
{
    /// <summary>
    /// Runs synchronously over in-memory config and wraps each result in a completed task.
    /// </summary>
    public override Task<ToolOutputMap> ExecuteAsync(GetMetricDefinitionRequest request, ToolContext context, CancellationToken ct)
    {
        var metrics = records.Config.Metrics;
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            return Task.FromResult(new ToolOutputMap { ["metrics"] = metrics });
        }

        // Compares the trimmed request case-insensitively and takes the first match, so "
        // Total_GMV " finds "total_gmv". When nothing matches, it throws, and the error message
        // lists every configured name.
        var metric = metrics.FirstOrDefault(m => string.Equals((string?)m["name"], request.Name.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new ToolExecutionException("get-metric-definition.unknown_metric",
                $"no metric '{request.Name}' (metrics: {string.Join(", ", metrics.Select(m => (string?)m["name"]))})");
        return Task.FromResult(new ToolOutputMap { ["metric"] = metric });
    }
}
