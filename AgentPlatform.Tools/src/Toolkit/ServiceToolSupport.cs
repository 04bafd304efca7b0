using System.Security.Cryptography;
using System.Text;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>Small helpers shared by the service tools (memory, workspace, human loop, artifacts).</summary>
internal static class ServiceToolSupport
{
    /// <summary>
    /// Reads an id as a model writes it back: a bare UUID, or the printed form with its prefix
    /// (<c>approval:0f…</c>, <c>artifact:0f…</c>).
    /// </summary>
    public static bool TryParseId(string? text, string prefix, out Guid id)
    {
        var value = (text ?? string.Empty).Trim();
        if (value.StartsWith(prefix + ":", StringComparison.OrdinalIgnoreCase))
        {
            value = value[(prefix.Length + 1)..];
        }

        return Guid.TryParse(value, out id) && id != Guid.Empty;
    }

    /// <summary>
    /// A proposal id of its own for a request a tool raises on behalf of a call, derived from the
    /// call's proposal: a retried call finds its earlier request, and the gateway's approval of the
    /// call itself (keyed by the call's proposal) is never mistaken for it.
    /// </summary>
    public static ProposalId DerivedProposal(ProposalId call, string tool)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{tool}|{call.Value:N}"));
        return ProposalId.From(new Guid(hash.AsSpan(0, 16)));
    }

    /// <summary>The text, trimmed; a tool failure when it is empty or longer than the limit.</summary>
    public static string Required(string? text, int maxChars, string tool, string field)
    {
        var value = text?.Trim() ?? string.Empty;
        if (value.Length == 0)
        {
            throw new ToolExecutionException($"{tool}.empty_{field}", $"{tool} needs a non-empty '{field}'");
        }

        if (value.Length > maxChars)
        {
            throw new ToolExecutionException($"{tool}.too_long", $"'{field}' is longer than {maxChars} characters");
        }

        return value;
    }
}
