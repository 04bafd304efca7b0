using System.ComponentModel;
using System.Text.Json;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// A null Name, the default, requests every metric definition instead of one.
/// </summary>
public sealed record GetMetricDefinitionRequest(
    [property: Description("The exact metric name to look up such as total_transactions, total_gmv, or authorized_gmv. Leave blank to get all metric definitions.")]
    string? Name = null);

/// <summary>
/// Value is a JsonElement, so the filter value keeps its JSON type (string, number, boolean) rather
/// than being forced to text; Limit defaults to 10 when the caller omits it.
/// </summary>
public sealed record FindRecordsRequest(
    [property: Description("The entity name to query. Use exact snake_case schema names such as transactions, refunds, ledger_entries, or merchants. Do NOT use spaces or invented alternatives.")]
    string Entity,
    [property: Description("The exact field or column name to filter on within Entity. Use exact snake_case schema field names such as merchant_id, transaction_id, or status. Do NOT use guessed names such as mid, m_id, or id unless those exact fields exist.")]
    string Field,
    [property: Description("The value to match after trimming whitespace and normalizing similar letter casing.")]
    JsonElement Value,
    [property: Description("The maximum number of matching records to return.")]
    int Limit = 10);
