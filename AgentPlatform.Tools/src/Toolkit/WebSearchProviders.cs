using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// The web search engines web-search can use, each called with its public API: Brave
/// (<c>GET https://api.search.brave.com/res/v1/web/search?q=&amp;count=</c>, key in
/// <c>X-Subscription-Token</c>), Tavily (<c>POST https://api.tavily.com/search</c>, bearer key,
/// <c>{query, max_results}</c>) and Exa (<c>POST https://api.exa.ai/search</c>, key in
/// <c>x-api-key</c>, <c>{query, numResults}</c>). When the given HttpClient has a BaseAddress the
/// request goes there instead, on the same path (<c>res/v1/web/search</c> or <c>search</c>), so a
/// stand-in can answer.
/// </summary>
public static class WebSearchProviders
{
    private const string Tool = "web-search";
    private const int MaxSnippetChars = 600;
    private const int MaxTitleChars = 300;

    /// <summary>The provider names Create takes.</summary>
    public static readonly IReadOnlyList<string> Providers = ["brave", "tavily", "exa"];

    /// <summary>The environment variable each provider's API key is read from by default.</summary>
    public static readonly IReadOnlyDictionary<string, string> DefaultKeyEnv = new Dictionary<string, string>
    {
        ["brave"] = "BRAVE_API_KEY",
        ["tavily"] = "TAVILY_API_KEY",
        ["exa"] = "EXA_API_KEY",
    };

    /// <summary>
    /// The search function of <paramref name="provider"/> over <paramref name="http"/>: query and
    /// count to hits. Throws <see cref="ArgumentException"/> for an unknown provider or a blank key;
    /// the function throws <see cref="ToolExecutionException"/> when the provider fails.
    /// </summary>
    public static Func<string, int, CancellationToken, Task<IReadOnlyList<WebSearchResult>>> Create(string provider, string apiKey, HttpClient http)
    {
        ArgumentNullException.ThrowIfNull(http);
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new ArgumentException($"web search provider '{provider}' needs an API key", nameof(apiKey));
        }

        return provider switch
        {
            "brave" => (query, count, ct) => SearchAsync(http, provider, Brave(http, apiKey, query, count), ParseBrave, ct),
            "tavily" => (query, count, ct) => SearchAsync(http, provider, Tavily(http, apiKey, query, count), ParseTavily, ct),
            "exa" => (query, count, ct) => SearchAsync(http, provider, Exa(http, apiKey, query, count), ParseExa, ct),
            _ => throw new ArgumentException($"unknown web search provider '{provider}' (use {string.Join(", ", Providers)})", nameof(provider)),
        };
    }

    private static HttpRequestMessage Brave(HttpClient http, string key, string query, int count)
    {
        var message = new HttpRequestMessage(HttpMethod.Get,
            Endpoint(http, "https://api.search.brave.com/", $"res/v1/web/search?q={Uri.EscapeDataString(query)}&count={Math.Clamp(count, 1, 20)}"));
        message.Headers.Add("X-Subscription-Token", key);
        return message;
    }

    private static HttpRequestMessage Tavily(HttpClient http, string key, string query, int count)
    {
        var message = Post(Endpoint(http, "https://api.tavily.com/", "search"),
            new JsonObject { ["query"] = query, ["max_results"] = Math.Clamp(count, 1, 20) });
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        return message;
    }

    private static HttpRequestMessage Exa(HttpClient http, string key, string query, int count)
    {
        var message = Post(Endpoint(http, "https://api.exa.ai/", "search"), new JsonObject
        {
            ["query"] = query,
            ["numResults"] = Math.Clamp(count, 1, 100),
            ["contents"] = new JsonObject { ["highlights"] = new JsonObject { ["numSentences"] = 3, ["highlightsPerUrl"] = 1 } },
        });
        message.Headers.Add("x-api-key", key);
        return message;
    }

    private static Uri Endpoint(HttpClient http, string publicBase, string path) =>
        http.BaseAddress is null ? new Uri(new Uri(publicBase), path) : new Uri(path, UriKind.Relative);

    private static HttpRequestMessage Post(Uri uri, JsonObject body) =>
        new(HttpMethod.Post, uri) { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };

    private static async Task<IReadOnlyList<WebSearchResult>> SearchAsync(
        HttpClient http, string provider, HttpRequestMessage message, Func<JsonElement, IEnumerable<(string? Title, string? Url, string? Snippet)>> parse, CancellationToken ct)
    {
        using (message)
        {
            message.Headers.Accept.ParseAdd("application/json");
            HttpStatusCode status;
            string reply;
            try
            {
                using var response = await http.SendAsync(message, ct).ConfigureAwait(false);
                status = response.StatusCode;
                reply = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new ToolExecutionException($"{Tool}.timeout", $"{provider} did not answer in time");
            }
            catch (HttpRequestException e)
            {
                throw new ToolExecutionException($"{Tool}.unreachable", $"{provider} cannot be reached: {e.Message}");
            }

            if (status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                throw new ToolExecutionException($"{Tool}.unauthorized", $"{provider} refused the API key ({(int)status}): {Excerpt(reply)}");
            }

            if (status == HttpStatusCode.TooManyRequests)
            {
                throw new ToolExecutionException($"{Tool}.rate_limited", $"{provider} is rate limiting the searches (429)");
            }

            if ((int)status is < 200 or > 299)
            {
                throw new ToolExecutionException($"{Tool}.provider_error", $"{provider} answered {(int)status} {status}: {Excerpt(reply)}");
            }

            try
            {
                using var document = JsonDocument.Parse(reply);
                var hits = new List<WebSearchResult>();
                foreach (var (title, url, snippet) in parse(document.RootElement))
                {
                    // Only http(s) links are passed on; titles and snippets become plain text.
                    if (Uri.TryCreate(url, UriKind.Absolute, out var link) && (link.Scheme == Uri.UriSchemeHttp || link.Scheme == Uri.UriSchemeHttps))
                    {
                        var text = HtmlText.Inline(title);
                        hits.Add(new WebSearchResult(Cut(text.Length > 0 ? text : link.AbsoluteUri, MaxTitleChars), link.AbsoluteUri, Cut(HtmlText.Inline(snippet), MaxSnippetChars)));
                    }
                }

                return hits;
            }
            catch (Exception e) when (e is JsonException or InvalidOperationException)
            {
                throw new ToolExecutionException($"{Tool}.bad_reply", $"{provider}'s answer is not the expected JSON: {e.Message}");
            }
        }
    }

    // { "web": { "results": [ { "title", "url", "description" } ] } } — descriptions carry <strong> marks.
    private static IEnumerable<(string?, string?, string?)> ParseBrave(JsonElement root) =>
        root.TryGetProperty("web", out var web) && web.TryGetProperty("results", out var results) && results.ValueKind == JsonValueKind.Array
            ? results.EnumerateArray().Select(r => (Text(r, "title"), Text(r, "url"), Text(r, "description")))
            : [];

    // { "results": [ { "title", "url", "content", "score" } ] }
    private static IEnumerable<(string?, string?, string?)> ParseTavily(JsonElement root) =>
        Results(root).Select(r => (Text(r, "title"), Text(r, "url"), Text(r, "content")));

    // { "results": [ { "title", "url", "highlights": [..], "text"?, "summary"? } ] }
    private static IEnumerable<(string?, string?, string?)> ParseExa(JsonElement root) =>
        Results(root).Select(r => (Text(r, "title"), Text(r, "url"),
            r.TryGetProperty("highlights", out var h) && h.ValueKind == JsonValueKind.Array && h.GetArrayLength() > 0
                ? string.Join(" … ", h.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()))
                : Text(r, "text") ?? Text(r, "summary")));

    private static IEnumerable<JsonElement> Results(JsonElement root) =>
        root.ValueKind == JsonValueKind.Object && root.TryGetProperty("results", out var results) && results.ValueKind == JsonValueKind.Array
            ? results.EnumerateArray().ToList()
            : throw new InvalidOperationException("no results array");

    private static string? Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static string Cut(string text, int max) => text.Length <= max ? text : text[..(max - 1)].TrimEnd() + "…";

    private static string Excerpt(string reply) => Cut(reply.ReplaceLineEndings(" ").Trim(), 300);
}
