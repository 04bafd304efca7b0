/*
 * Authorizes each call by asking an OPA server. OpaOptions gives the server address and the policy
 * path. OpaPolicyEngine posts the request's fields to that policy and turns the returned decision
 * string into an AuthorizationDecision. Transport errors, error statuses, unreadable JSON and
 * timeouts the caller did not cause all come back as denials; only the caller's own cancellation
 * propagates.
 */
using System.Net.Http.Json;
using System.Text.Json;
using AgentPlatform.Abstractions;
using Microsoft.Extensions.Options;

namespace AgentPlatform.Policy;

/// <summary>Where the OPA server is and which policy decides.</summary>
public sealed class OpaOptions
{
    public bool Enabled { get; set; }

    public Uri BaseUrl { get; set; } = new("http://localhost:8181");

    /// <summary>The policy document that answers, as in <c>/v1/data/{PolicyPath}</c>.</summary>
    public string PolicyPath { get; set; } = "agentplatform/authz";
}

/// <summary>
/// Asks an OPA server for each authorization: POST <c>/v1/data/{PolicyPath}</c> with the request
/// as input; the result's <c>decision</c> ("allow", "deny" or "requireApproval") and
/// <c>reasons</c> come back. An undefined result or an unreachable server denies.
/// </summary>
public sealed class OpaPolicyEngine(HttpClient http, IOptions<OpaOptions> options) : IPolicyEngine
{
    public async Task<AuthorizationResult> AuthorizeAsync(AuthorizationRequest request, CancellationToken cancellationToken)
    {
        var risk = request.Context.Risk;
        // OPA reads its query from a top-level "input" property. The tier and phase are sent as
        // enum names, so rules compare strings.
        var input = new
        {
            input = new
            {
                agentId = request.AgentId.Value,
                role = request.Role.Value,
                taskId = request.TaskId.Value,
                action = request.Action,
                resource = request.Resource,
                phase = request.Context.Phase.ToString(),
                riskTier = risk.Tier.ToString(),
                riskScore = risk.Score,
                requiresApproval = risk.RequiresApproval,
            },
        };
        var uri = new Uri(options.Value.BaseUrl, "v1/data/" + options.Value.PolicyPath.Trim('/'));
        JsonElement body;
        try
        {
            using var response = await http.PostAsJsonAsync(uri, input, cancellationToken).ConfigureAwait(false);
            // A non-success status throws HttpRequestException, which the filter below turns into
            // a denial.
            response.EnsureSuccessStatusCode();
            body = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return new AuthorizationResult(AuthorizationDecision.Denied, "opa.unavailable", [ex.Message]);
        }

        // OPA omits "result" when the policy is undefined for this input.
        if (!body.TryGetProperty("result", out var result) || result.ValueKind != JsonValueKind.Object)
        {
            return new AuthorizationResult(AuthorizationDecision.Denied, "opa.undefined", ["the policy gave no decision"]);
        }

        // Non-string entries keep their raw JSON text.
        var reasons = result.TryGetProperty("reasons", out var r) && r.ValueKind == JsonValueKind.Array
            ? r.EnumerateArray().Select(e => e.ToString()).ToList()
            : [];
        // With the default path this falls back to "opa:agentplatform/authz".
        var policyId = result.TryGetProperty("policyId", out var id) ? id.ToString() : "opa:" + options.Value.PolicyPath;
        // Matching is exact and case-sensitive, so "Allow" or a missing decision denies.
        var decision = (result.TryGetProperty("decision", out var d) ? d.GetString() : null) switch
        {
            "allow" => AuthorizationDecision.Allowed,
            "requireApproval" => AuthorizationDecision.RequiresHumanApproval,
            _ => AuthorizationDecision.Denied,
        };
        return new AuthorizationResult(decision, policyId, reasons);
    }
}
