using System.Globalization;
using System.Net;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// The hosts fetch-url may reach: exact names (<c>docs.example.com</c>) or every subdomain of a
/// domain (<c>*.example.com</c>). Names are compared in their ASCII (punycode) form, ignoring case
/// and a trailing dot. An empty list allows nothing.
/// </summary>
public sealed class AllowedHosts
{
    private readonly HashSet<string> _exact = new(StringComparer.Ordinal);
    private readonly List<string> _suffixes = [];

    /// <summary>Throws <see cref="ArgumentException"/> for an entry that is not a host name.</summary>
    public AllowedHosts(params IEnumerable<string> hosts)
    {
        foreach (var entry in hosts)
        {
            var wildcard = entry.Trim().StartsWith("*.", StringComparison.Ordinal);
            var name = Normalize(wildcard ? entry.Trim()[2..] : entry);
            if (name is null || name.Contains('*'))
            {
                throw new ArgumentException($"fetch-url: '{entry}' is not a host name or *.domain");
            }

            if (wildcard)
            {
                _suffixes.Add("." + name);
            }
            else
            {
                _exact.Add(name);
            }
        }
    }

    /// <summary>Whether <paramref name="host"/> is on the list.</summary>
    public bool Allows(string host) =>
        Normalize(host) is { } name
        && (_exact.Contains(name) || _suffixes.Exists(suffix => name.EndsWith(suffix, StringComparison.Ordinal)));

    /// <summary>The lower-case ASCII form of a host name without its trailing dot; null when it is none.</summary>
    internal static string? Normalize(string? host)
    {
        var name = (host ?? string.Empty).Trim().Trim('[', ']').TrimEnd('.').ToLowerInvariant();
        if (name.Length == 0 || IPAddress.TryParse(name, out _))
        {
            return name.Length == 0 ? null : name;
        }

        try
        {
            name = new IdnMapping().GetAscii(name);
        }
        catch (ArgumentException)
        {
            return null;
        }

        return Uri.CheckHostName(name) == UriHostNameType.Dns ? name : null;
    }
}

/// <summary>
/// Checks a URL before fetch-url sends it, on the parsed <see cref="Uri"/> that is then sent, so the
/// host checked is the host connected to however the text was spelled or escaped: http or https
/// only, no credentials, no backslashes, not a literal internal address or a localhost name, and on
/// the allowlist when there is one. Names are vetted again at connect time by <see cref="EgressGuard"/>.
/// </summary>
public sealed class HostValidator
{
    private const string Tool = "fetch-url";

    /// <summary>The URL to send; throws <see cref="ToolExecutionException"/> naming the refusal.</summary>
    public Uri Validate(string? url, AllowedHosts? allowed)
    {
        var text = (url ?? string.Empty).Trim();
        // A backslash or a control character left in the text is an escape the model did not
        // resolve, or a trick: parsers disagree about both, so neither is guessed at.
        if (text.Length == 0 || text.Any(c => c == '\\' || char.IsControl(c) || char.IsWhiteSpace(c)))
        {
            throw new ToolExecutionException($"{Tool}.invalid_url", $"'{Excerpt(text)}' is not a plain absolute http(s) URL");
        }

        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri))
        {
            throw new ToolExecutionException($"{Tool}.invalid_url", $"'{Excerpt(text)}' is not an absolute http(s) URL");
        }

        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new ToolExecutionException($"{Tool}.scheme_not_allowed", $"fetch-url only fetches http and https URLs, not {uri.Scheme}:");
        }

        if (uri.UserInfo.Length > 0)
        {
            throw new ToolExecutionException($"{Tool}.invalid_url", "a URL with credentials (user@host) is not fetched");
        }

        var host = AllowedHosts.Normalize(uri.IdnHost)
            ?? throw new ToolExecutionException($"{Tool}.invalid_url", $"'{Excerpt(text)}' has no valid host");
        if (IPAddress.TryParse(host, out var address) ? EgressGuard.IsBlockedAddress(address)
            : host == "localhost" || host.EndsWith(".localhost", StringComparison.Ordinal))
        {
            throw new ToolExecutionException($"{Tool}.egress_denied", $"egress denied: {host} is an internal address");
        }

        if (allowed is not null && !allowed.Allows(host))
        {
            throw new ToolExecutionException($"{Tool}.host_not_allowed", $"{host} is not on fetch-url's list of allowed hosts");
        }

        return uri;
    }

    /// <summary>The <c>web/&lt;host&gt;</c> resource of an absolute http(s) URL; null for anything else.</summary>
    internal static string? Resource(string? url) =>
        Uri.TryCreate((url ?? string.Empty).Trim(), UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
        && AllowedHosts.Normalize(uri.IdnHost) is { } host
            ? "web/" + host
            : null;

    private static string Excerpt(string text) => text.Length <= 200 ? text : text[..200] + "…";
}
