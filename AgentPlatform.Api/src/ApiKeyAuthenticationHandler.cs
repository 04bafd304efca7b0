/*
 * Authenticates requests from the X-Api-Key header: the raw value is looked up in the configured
 * key-to-roles map, and a match becomes a principal named by a hash prefix of the key, with one
 * role claim per role and an optional tenant claim. A missing header yields NoResult so other
 * schemes may still run; an unknown key fails.
 */
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace AgentPlatform.Api;

public sealed class ApiKeyAuthenticationOptions : AuthenticationSchemeOptions
{
    public const string Scheme = "ApiKey";
    public const string KeyIdClaim = "agentplatform:api_key_id";
    public const string TenantClaim = "agentplatform:tenant";
    public Dictionary<string, string[]> Keys { get; set; } = new();
    public Dictionary<string, string> Tenants { get; set; } = new();
}

public sealed class ApiKeyAuthenticationHandler(
    IOptionsMonitor<ApiKeyAuthenticationOptions> options,
    ILoggerFactory logger,
    UrlEncoder encoder)
    : AuthenticationHandler<ApiKeyAuthenticationOptions>(options, logger, encoder)
{
    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if (!Request.Headers.TryGetValue("X-Api-Key", out var values) || values.Count == 0)
            return Task.FromResult(AuthenticateResult.NoResult());

        // StringValues.ToString joins repeated headers with commas, so sending the header twice
        // matches only if that joined text is itself a configured key.
        var provided = values.ToString();
        if (!Options.Keys.TryGetValue(provided, out var roles))
            return Task.FromResult(AuthenticateResult.Fail("Unknown API key."));

        // The first 16 lowercase hex characters of the SHA-256 hash identify the key without
        // putting its raw value in claims.
        var keyId = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(provided)))[..16];
        var claims = new List<Claim> { new(ClaimTypes.Name, "apikey:" + keyId), new(ApiKeyAuthenticationOptions.KeyIdClaim, keyId) };
        claims.AddRange(roles.Select(role => new Claim(ClaimTypes.Role, role)));
        if (Options.Tenants.TryGetValue(provided, out var tenant) && !string.IsNullOrWhiteSpace(tenant))
            claims.Add(new Claim(ApiKeyAuthenticationOptions.TenantClaim, tenant));
        var identity = new ClaimsIdentity(claims, ApiKeyAuthenticationOptions.Scheme);
        var principal = new ClaimsPrincipal(identity);
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(principal, ApiKeyAuthenticationOptions.Scheme)));
    }
}
