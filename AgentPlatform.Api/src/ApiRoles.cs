namespace AgentPlatform.Api;

using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;

/// <summary>
/// The claim values and policy names exist in one place so every caller agrees on which word it is using.
/// </summary>
public static class ApiRoles
{
    /// <summary>The claim value every credential may carry: asking, reading, watching.</summary>
    public const string Operator = "operator";

    /// <summary>The claim value a person's session carries when allowed to refuse a proposal.</summary>
    public const string Approver = "approver";

    /// <summary>The policy every API endpoint requires.</summary>
    public const string OperatorPolicy = "agentplatform:operator";

    /// <summary>The policy a refusal requires.</summary>
    public const string ApproverPolicy = "agentplatform:approver";
}
