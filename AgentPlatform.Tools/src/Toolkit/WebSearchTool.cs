using System.ComponentModel;
using System.Text.Json.Serialization;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Tools.Toolkit;

public sealed record WebSearchRequest(
    [property: Description("What to search the web for.")]
    string Query,
    [property: Description("Optional number of results, 1 to 10 (default 5).")]
    int? Count = null);

/// <summary>One search hit: the page's title, its URL and the engine's snippet, as plain text.</summary>
public sealed record WebSearchResult(string Title, string Url, string Snippet);

/// <summary>The query searched and its hits, best first. The hits are untrusted external data.</summary>
public sealed record WebSearchResponse(string Query, IReadOnlyList<WebSearchResult> Results) : IToolOutputTrust
{
    [JsonIgnore]
    public TrustLevel? OutputTrust => TrustLevel.UntrustedExternalData;
}

/// <summary>
/// <c>web-search</c> — searches the web through the host's configured provider (see
/// <see cref="WebSearchProviders"/>) and returns titles, URLs and snippets. The query leaves the
/// host, so the tool declares an external network effect; the resource is <c>web-search</c>.
/// </summary>
public sealed class WebSearchTool : ToolkitTool<WebSearchRequest, WebSearchResponse>
{
    /// <summary>The most results one call returns.</summary>
    public const int MaxCount = 10;

    private const string Name = "web-search";
    private const int MaxQueryChars = 400;

    private readonly Func<string, int, CancellationToken, Task<IReadOnlyList<WebSearchResult>>> _search;

    /// <summary>A tool over <paramref name="search"/>: query, count, cancellation to hits.</summary>
    public WebSearchTool(Func<string, int, CancellationToken, Task<IReadOnlyList<WebSearchResult>>> search)
        : base(Define(Name, "search the web; returns up to count (default 5, at most 10) results, each a title, URL and snippet",
            ToolOperation.Read, SideEffectKind.ExternalNetwork, RiskTier.ReadOnly, Name, 30, 30, true))
        => _search = search ?? throw new ArgumentNullException(nameof(search));

    public override string ResolveResource(WebSearchRequest request) => Name;

    public override async Task<WebSearchResponse> ExecuteAsync(WebSearchRequest request, ToolContext context, CancellationToken cancellationToken)
    {
        var query = string.Join(' ', (request.Query ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (query.Length == 0)
        {
            throw new ToolExecutionException($"{Name}.invalid_query", "the query is empty");
        }

        if (query.Length > MaxQueryChars)
        {
            throw new ToolExecutionException($"{Name}.invalid_query", $"the query is longer than {MaxQueryChars} characters");
        }

        var count = Math.Clamp(request.Count ?? 5, 1, MaxCount);
        var results = await _search(query, count, cancellationToken).ConfigureAwait(false);
        return new WebSearchResponse(query, results.Take(count).ToList());
    }
}
