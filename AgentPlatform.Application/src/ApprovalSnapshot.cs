using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AgentPlatform.Abstractions;
using AgentPlatform.Domain;

namespace AgentPlatform.Application;

/// <summary>
/// Binds an approval to one exact proposal. The digest folds the canonical
/// proposal, its registered definition, and its charter. If anything in that
/// set changes between the decision and its resolution — a tweaked argument, an
/// edited charter, a re-derived scope — the snapshot changes too, and the
/// approval goes stale instead of silently authorising a different action.
///
/// This is a semantic digest of a stated projection, not a byte hash of a
/// serializer's output: a serializer upgrade or a key reorder must not
/// invalidate an approval for the same action. Levels and strings only, so it
/// stays stable across .NET versions.
/// </summary>
public static class ApprovalSnapshot
{
    /// <summary>
    /// Any change to the projected fields changes every digest, so outstanding approvals go stale;
    /// bump v when the projection changes.
    /// </summary>
    public static string Digest(AgentActionProposal proposal, ToolDefinition definition, AgentCharter charter)
    {
        // Side effects, allowed tools and forbidden actions are sorted ordinally so set order in
        // the source cannot change the digest.
        var snapshot = JsonSerializer.SerializeToElement(new
        {
            v = 1,
            tool = proposal.ToolName,
            operation = CamelCase(proposal.Operation.ToString()),
            resource = proposal.Resource,
            arguments = proposal.Arguments,
            requestSchema = definition.RequestSchema,
            sideEffects = definition.SideEffects.Select(s => CamelCase(s.ToString())).Order(StringComparer.Ordinal).ToArray(),
            riskTier = (int)definition.BaseRiskTier,
            scopePattern = definition.ResourceScopePattern,
            idempotent = definition.Idempotent,
            charterAgent = charter.AgentId.ToString(),
            charterRole = charter.Role.Value,
            charterTools = charter.AllowedTools.Order(StringComparer.Ordinal).ToArray(),
            charterForbidden = charter.ForbiddenActions.Order(StringComparer.Ordinal).ToArray()
        });
        // Hashes the canonical form rather than the raw serializer output, so property order in
        // the anonymous object does not matter.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(CanonicalJson.Serialize(snapshot))));
    }

    /// <summary>
    /// Enum names go through the same camel-case policy, so a digest depends on the member name,
    /// not its numeric value.
    /// </summary>
    private static string CamelCase(string name) => JsonNamingPolicy.CamelCase.ConvertName(name);
}
