// Stand-in for the web search providers (Brave, Tavily, Exa). It does NOT search the web: it
// searches a small local set of documents (the .md, .markdown and .txt files under --docs DIR),
// ranking them by how many of the query's terms they contain and then by BM25, with snippets cut
// around the best cluster of matches, so the platform's web-search tool can be tried end to end on a
// machine that cannot reach those providers. There are no canned answers: a query matching no
// document gets no results. It answers, on any path prefix:
//   GET  .../res/v1/web/search?q=&count=   Brave Web Search (key in X-Subscription-Token)
//   POST .../search                         Tavily ({query, max_results}; bearer key or api_key)
//                                           or Exa ({query, numResults, contents}; key in x-api-key),
//                                           told apart by the key header and the body's fields,
//                                           or forced with a .../tavily/search or .../exa/search path
//   GET  /docs/<path>                       the document itself; every result URL points here
// Any non-empty key is accepted unless --key KEY is given. The documents are read once at start.
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AgentPlatform.Stubs;

public static partial class SearchServer
{
    public const string DefaultUrls = "http://127.0.0.1:11502";

    static readonly JsonSerializerOptions Compact = new()
    {
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static async Task<int> RunAsync(string[] args)
    {
        var urls = DefaultUrls;
        string? docs = null;
        string? key = null;
        foreach (var (name, arg, value) in StubOptions.Parse(args))
        {
            try
            {
                switch (name)
                {
                    case "--urls": urls = value(); break;
                    case "--docs": docs = value(); break;
                    case "--key": key = value(); break;
                    case "-h" or "--help": return Usage(null);
                    default: return Usage($"unknown option '{arg}'");
                }
            }
            catch (ArgumentException e)
            {
                return Usage(e.Message);
            }
        }
        if (docs is null) return Usage("--docs DIR is required");
        if (!Directory.Exists(docs)) return Usage($"no such directory: {docs}");

        var index = DocumentIndex.Load(docs);
        if (index.Count == 0) Console.Error.WriteLine($"search-server: no .md, .markdown or .txt files under {docs}; every search will be empty");

        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [] });
        builder.Logging.ClearProviders();
        builder.Logging.AddSimpleConsole(o => o.SingleLine = true).SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls(urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        var app = builder.Build();
        app.Run(context => HandleAsync(context, index, key));

        await app.StartAsync().ConfigureAwait(false);
        Console.WriteLine($"search-server stand-in (searches {index.Count} local documents under {Path.GetFullPath(docs)}, not the web) listening on {string.Join(", ", app.Urls)}");
        await app.WaitForShutdownAsync().ConfigureAwait(false);
        return 0;
    }

    static int Usage(string? error)
    {
        if (error is not null) Console.Error.WriteLine("search-server: " + error);
        Console.Error.WriteLine("usage: search-server --docs DIR [--urls URL[;URL...]] [--key KEY]   (default --urls " + DefaultUrls + ")");
        return error is null ? 0 : 2;
    }

    static async Task HandleAsync(HttpContext context, DocumentIndex index, string? key)
    {
        var request = context.Request;
        var path = (request.Path.Value ?? "/").TrimEnd('/');
        if (HttpMethods.IsGet(request.Method) && path.StartsWith("/docs/", StringComparison.Ordinal))
        {
            var document = index.Find(Uri.UnescapeDataString(path["/docs/".Length..]));
            if (document is null)
            {
                await ErrorAsync(context, StatusCodes.Status404NotFound, new JsonObject { ["error"] = $"no such document: {path}" }).ConfigureAwait(false);
                return;
            }
            context.Response.ContentType = (document.Path.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) ? "text/plain" : "text/markdown") + "; charset=utf-8";
            await context.Response.WriteAsync(document.Raw, context.RequestAborted).ConfigureAwait(false);
            return;
        }
        if (path.EndsWith("/res/v1/web/search", StringComparison.Ordinal))
        {
            if (!HttpMethods.IsGet(request.Method))
            {
                await ErrorAsync(context, StatusCodes.Status405MethodNotAllowed, BraveError(405, "METHOD_NOT_ALLOWED", "use GET")).ConfigureAwait(false);
                return;
            }
            await BraveAsync(context, index, key).ConfigureAwait(false);
            return;
        }
        if (path.EndsWith("/search", StringComparison.Ordinal))
        {
            if (!HttpMethods.IsPost(request.Method))
            {
                await ErrorAsync(context, StatusCodes.Status405MethodNotAllowed, new JsonObject { ["error"] = "use POST" }).ConfigureAwait(false);
                return;
            }
            JsonObject? body;
            try
            {
                body = await JsonNode.ParseAsync(request.Body, cancellationToken: context.RequestAborted).ConfigureAwait(false) as JsonObject;
            }
            catch (JsonException)
            {
                body = null;
            }
            if (body is null)
            {
                await ErrorAsync(context, StatusCodes.Status400BadRequest, new JsonObject { ["error"] = "the body must be a JSON object" }).ConfigureAwait(false);
                return;
            }
            var exa = path.EndsWith("/exa/search", StringComparison.Ordinal)
                || (!path.EndsWith("/tavily/search", StringComparison.Ordinal)
                    && (request.Headers.ContainsKey("x-api-key") || body.ContainsKey("numResults")));
            await (exa ? ExaAsync(context, index, key, body) : TavilyAsync(context, index, key, body)).ConfigureAwait(false);
            return;
        }
        if (HttpMethods.IsGet(request.Method) && path.Length == 0)
        {
            await context.Response.WriteAsync(
                $"search-server stand-in: searches {index.Count} local documents, not the web; GET .../res/v1/web/search (Brave), POST .../search (Tavily, Exa)\n").ConfigureAwait(false);
            return;
        }
        await ErrorAsync(context, StatusCodes.Status404NotFound, new JsonObject { ["error"] = $"no such endpoint: {request.Path}" }).ConfigureAwait(false);
    }

    static async Task BraveAsync(HttpContext context, DocumentIndex index, string? key)
    {
        if (!KeyOk(context.Request.Headers["X-Subscription-Token"].ToString(), key))
        {
            await ErrorAsync(context, StatusCodes.Status401Unauthorized,
                BraveError(401, "SUBSCRIPTION_TOKEN_INVALID", "The provided subscription token is invalid.")).ConfigureAwait(false);
            return;
        }
        var query = context.Request.Query["q"].ToString().Trim();
        if (query.Length == 0)
        {
            await ErrorAsync(context, StatusCodes.Status422UnprocessableEntity, BraveError(422, "VALIDATION", "q: field required")).ConfigureAwait(false);
            return;
        }
        // Only q and count are read. Brave's other query parameters, such as offset, country or
        // safesearch, are ignored here, so a request that pages with offset gets the same first
        // results again, unlike the Brave API.
        var count = Count(context.Request.Query["count"].ToString(), 20, 20);
        var hits = index.Search(query, count);
        var results = new JsonArray();
        foreach (var hit in hits)
        {
            // Every result is labelled language "en" whatever its document contains, where Brave
            // reports the language it detects for each page.
            results.Add(new JsonObject
            {
                ["type"] = "search_result",
                ["title"] = hit.Document.Title,
                ["url"] = DocUrl(context, hit.Document),
                ["description"] = hit.Snippet(strong: true),
                ["language"] = "en",
            });
        }
        Log(context, "brave", query, hits.Count);
        await JsonAsync(context, new JsonObject
        {
            ["type"] = "search",
            ["query"] = new JsonObject { ["original"] = query },
            ["web"] = new JsonObject { ["type"] = "search", ["results"] = results },
        }).ConfigureAwait(false);
    }

    static async Task TavilyAsync(HttpContext context, DocumentIndex index, string? key, JsonObject body)
    {
        var presented = Bearer(context) ?? Str(body["api_key"]) ?? "";
        if (!KeyOk(presented, key))
        {
            await ErrorAsync(context, StatusCodes.Status401Unauthorized,
                new JsonObject { ["detail"] = new JsonObject { ["error"] = "Unauthorized: missing or invalid API key." } }).ConfigureAwait(false);
            return;
        }
        var query = Str(body["query"])?.Trim() ?? "";
        if (query.Length == 0)
        {
            await ErrorAsync(context, StatusCodes.Status400BadRequest,
                new JsonObject { ["detail"] = new JsonObject { ["error"] = "query is required" } }).ConfigureAwait(false);
            return;
        }
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Only query and max_results (and a key) are read. Tavily options such as search_depth,
        // include_answer, include_images, include_raw_content and include_domains are ignored, so
        // answer, images and raw_content below stay null or empty even when a request asks for
        // them.
        var hits = index.Search(query, Count(body["max_results"]?.ToString(), 5, 20));
        var results = new JsonArray();
        foreach (var hit in hits)
        {
            results.Add(new JsonObject
            {
                ["title"] = hit.Document.Title,
                ["url"] = DocUrl(context, hit.Document),
                ["content"] = hit.Snippet(strong: false),
                ["score"] = Math.Round(hit.Relevance, 4),
                ["raw_content"] = null,
            });
        }
        Log(context, "tavily", query, hits.Count);
        await JsonAsync(context, new JsonObject
        {
            ["query"] = query,
            ["follow_up_questions"] = null,
            ["answer"] = null,
            ["images"] = new JsonArray(),
            ["results"] = results,
            ["response_time"] = Math.Round(clock.Elapsed.TotalSeconds, 3),
        }).ConfigureAwait(false);
    }

    static async Task ExaAsync(HttpContext context, DocumentIndex index, string? key, JsonObject body)
    {
        var presented = context.Request.Headers["x-api-key"].ToString() is { Length: > 0 } header ? header : Bearer(context) ?? "";
        if (!KeyOk(presented, key))
        {
            await ErrorAsync(context, StatusCodes.Status401Unauthorized,
                new JsonObject { ["error"] = "Invalid API key", ["tag"] = "INVALID_API_KEY" }).ConfigureAwait(false);
            return;
        }
        var query = Str(body["query"])?.Trim() ?? "";
        if (query.Length == 0)
        {
            await ErrorAsync(context, StatusCodes.Status400BadRequest,
                new JsonObject { ["error"] = "query is required", ["tag"] = "INVALID_REQUEST_BODY" }).ConfigureAwait(false);
            return;
        }
        var contents = body["contents"] as JsonObject;
        var highlights = contents?["highlights"] is { } h && h.GetValueKind() != JsonValueKind.False;
        var textNode = contents?["text"];
        var text = textNode is not null && textNode.GetValueKind() != JsonValueKind.False;
        var maxCharacters = (textNode as JsonObject)?["maxCharacters"]?.GetValue<int>() ?? 1000;
        // Only query, numResults and the contents options read above are used. Exa's type,
        // includeDomains and date filters are ignored: resolvedSearchType below is always
        // "keyword" whatever type was asked for, and publishedDate and author are always null.
        var hits = index.Search(query, Count(body["numResults"]?.ToString(), 10, 100));
        var results = new JsonArray();
        foreach (var hit in hits)
        {
            var url = DocUrl(context, hit.Document);
            var result = new JsonObject
            {
                ["id"] = url,
                ["title"] = hit.Document.Title,
                ["url"] = url,
                ["publishedDate"] = null,
                ["author"] = null,
                ["score"] = Math.Round(hit.Relevance, 4),
            };
            if (highlights)
            {
                // A result gets a single highlight, the snippet around its densest cluster of
                // matches, with one score. Exa's highlight options, such as numSentences and
                // highlightsPerUrl, are not read.
                result["highlights"] = new JsonArray(hit.Snippet(strong: false).Trim('…').Trim());
                result["highlightScores"] = new JsonArray(Math.Round(hit.Relevance, 4));
            }
            if (text)
            {
                var plain = hit.Document.Text;
                result["text"] = plain.Length <= maxCharacters ? plain : plain[..maxCharacters];
            }
            results.Add(result);
        }
        Log(context, "exa", query, hits.Count);
        await JsonAsync(context, new JsonObject
        {
            ["requestId"] = Guid.NewGuid().ToString("N"),
            ["resolvedSearchType"] = "keyword",
            ["results"] = results,
        }).ConfigureAwait(false);
    }

    static bool KeyOk(string presented, string? key) =>
        presented.Length > 0 && (key is null || string.Equals(presented, key, StringComparison.Ordinal));

    static string? Bearer(HttpContext context) =>
        context.Request.Headers.Authorization.ToString() is var value && value.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? value[7..].Trim()
            : null;

    static int Count(string? value, int fallback, int max) =>
        int.TryParse(value, out var count) ? Math.Clamp(count, 1, max) : fallback;

    static string? Str(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    static string DocUrl(HttpContext context, Document document) =>
        $"{context.Request.Scheme}://{context.Request.Host}/docs/{string.Join('/', document.Path.Split('/').Select(Uri.EscapeDataString))}";

    static JsonObject BraveError(int status, string code, string detail) => new()
    {
        ["type"] = "ErrorResponse",
        ["error"] = new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["status"] = status, ["code"] = code, ["detail"] = detail },
        ["time"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
    };

    static void Log(HttpContext context, string provider, string query, int hits) =>
        Console.WriteLine($"{DateTimeOffset.Now:HH:mm:ss} {provider} {context.Request.Method} {context.Request.Path} q=\"{query}\" results={hits}");

    static Task JsonAsync(HttpContext context, JsonObject reply)
    {
        context.Response.ContentType = "application/json";
        return context.Response.WriteAsync(reply.ToJsonString(Compact), context.RequestAborted);
    }

    static Task ErrorAsync(HttpContext context, int status, JsonObject reply)
    {
        Console.WriteLine($"{DateTimeOffset.Now:HH:mm:ss} {context.Request.Method} {context.Request.Path} -> {status} {reply.ToJsonString(Compact)}");
        context.Response.StatusCode = status;
        return JsonAsync(context, reply);
    }

    /// <summary>A document of the set: its path under the folder (with /), title, raw content, and
    /// plain text with its terms and their offsets.</summary>
    sealed record Document(string Path, string Title, string Raw, string Text, IReadOnlyList<Token> Tokens,
        IReadOnlyDictionary<string, int> Frequencies, IReadOnlySet<string> TitleTerms);

    readonly record struct Token(string Term, int Start, int End);

    /// <summary>A ranked document and the query terms it matched.</summary>
    sealed record Hit(Document Document, IReadOnlySet<string> Matched, double Relevance)
    {
        /// <summary>About 240 characters around the densest cluster of matched terms, the
        /// matches wrapped in &lt;strong&gt; (and the text HTML-encoded) when asked, as Brave does.</summary>
        public string Snippet(bool strong)
        {
            const int window = 40, maxChars = 240;
            var tokens = Document.Tokens;
            var text = Document.Text;
            if (tokens.Count == 0) return "";

            // The window of tokens holding the most distinct matched terms, then the most matches.
            var inWindow = new Dictionary<string, int>();
            var (best, bestDistinct, bestHits, hits) = (0, -1, -1, 0);
            for (var i = 0; i < tokens.Count; i++)
            {
                if (Matched.Contains(tokens[i].Term))
                {
                    inWindow[tokens[i].Term] = inWindow.GetValueOrDefault(tokens[i].Term) + 1;
                    hits++;
                }
                var first = i - window + 1;
                if (first > 0 && Matched.Contains(tokens[first - 1].Term))
                {
                    if (--inWindow[tokens[first - 1].Term] == 0) inWindow.Remove(tokens[first - 1].Term);
                    hits--;
                }
                if (inWindow.Count > bestDistinct || (inWindow.Count == bestDistinct && hits > bestHits))
                {
                    (best, bestDistinct, bestHits) = (Math.Max(first, 0), inWindow.Count, hits);
                }
            }
            // Start a little before the first match of the window, end at the character cap.
            var firstMatch = best;
            while (firstMatch < tokens.Count - 1 && !Matched.Contains(tokens[firstMatch].Term)) firstMatch++;
            var startToken = Math.Max(0, firstMatch - 6);
            var start = tokens[startToken].Start;
            // A sentence start shortly before the first match is a better place to begin.
            var sentence = tokens[firstMatch].Start == 0 ? -1 : text.LastIndexOfAny(['.', '!', '?', '\n'], tokens[firstMatch].Start - 1);
            if (tokens[firstMatch].Start - (sentence + 1) <= 60) start = sentence + 1;
            var end = Math.Min(text.Length, start + maxChars);
            if (end < text.Length && text.LastIndexOf(' ', end - 1, end - start) is var space and > 0 && space > start) end = space;

            var piece = text[start..end];
            var builder = new StringBuilder();
            if (!strong)
            {
                builder.Append(Collapse(piece));
            }
            else
            {
                var at = start;
                foreach (var token in tokens.Where(t => t.Start >= start && t.End <= end && Matched.Contains(t.Term)))
                {
                    builder.Append(WebUtility.HtmlEncode(Collapse(text[at..token.Start], keepEdges: true)));
                    builder.Append("<strong>").Append(WebUtility.HtmlEncode(text[token.Start..token.End])).Append("</strong>");
                    at = token.End;
                }
                builder.Append(WebUtility.HtmlEncode(Collapse(text[at..end], keepEdges: true)));
            }
            return (start > 0 ? "…" : "") + builder.ToString().Trim() + (end < text.Length ? "…" : "");
        }
    }

    /// <summary>The document set and its term statistics; searched by distinct matched terms, then BM25.</summary>
    sealed class DocumentIndex
    {
        const double K1 = 1.2, B = 0.75, TitleWeight = 3;
        static readonly HashSet<string> Stopwords =
        [
            "a", "an", "and", "are", "as", "at", "be", "by", "do", "for", "from", "how", "i", "in", "is", "it", "of", "on", "or",
            "that", "the", "this", "to", "was", "what", "when", "where", "which", "who", "why", "with", "you", "your",
        ];

        readonly List<Document> _documents = [];
        readonly Dictionary<string, int> _documentFrequency = new(StringComparer.Ordinal);
        double _averageLength = 1;

        public int Count => _documents.Count;

        public static DocumentIndex Load(string folder)
        {
            var index = new DocumentIndex();
            var root = Path.GetFullPath(folder);
            foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
            {
                var extension = Path.GetExtension(file).ToLowerInvariant();
                if (extension is not (".md" or ".markdown" or ".txt") || new FileInfo(file).Length > 2_000_000) continue;
                var raw = File.ReadAllText(file);
                var relative = Path.GetRelativePath(root, file).Replace('\\', '/');
                var text = extension == ".txt" ? raw : PlainMarkdown(raw);
                var tokens = Tokenize(text).ToList();
                var title = Title(raw, extension) ?? Path.GetFileNameWithoutExtension(file);
                var frequencies = tokens.GroupBy(t => t.Term).ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
                var titleTerms = Tokenize(title).Select(t => t.Term).ToHashSet(StringComparer.Ordinal);
                var document = new Document(relative, title, raw, text, tokens, frequencies, titleTerms);
                index._documents.Add(document);
                foreach (var term in frequencies.Keys.Union(titleTerms))
                {
                    index._documentFrequency[term] = index._documentFrequency.GetValueOrDefault(term) + 1;
                }
            }
            index._averageLength = index._documents.Count == 0 ? 1 : Math.Max(1, index._documents.Average(d => d.Tokens.Count));
            return index;
        }

        public Document? Find(string path) => _documents.FirstOrDefault(d => d.Path == path);

        public IReadOnlyList<Hit> Search(string query, int count)
        {
            var all = Tokenize(query).Select(t => t.Term).Distinct().ToList();
            var terms = all.Where(t => !Stopwords.Contains(t)).ToList();
            if (terms.Count == 0) terms = all; // a query of stopwords only still searches them
            var hits = new List<Hit>();
            foreach (var document in _documents)
            {
                var matched = new HashSet<string>(StringComparer.Ordinal);
                var score = 0.0;
                foreach (var term in terms)
                {
                    var frequency = document.Frequencies.GetValueOrDefault(term) + (document.TitleTerms.Contains(term) ? TitleWeight : 0);
                    if (frequency == 0) continue;
                    matched.Add(term);
                    var n = _documentFrequency.GetValueOrDefault(term);
                    var idf = Math.Log(1 + (_documents.Count - n + 0.5) / (n + 0.5));
                    score += idf * frequency * (K1 + 1) / (frequency + K1 * (1 - B + B * document.Tokens.Count / _averageLength));
                }
                if (matched.Count > 0) hits.Add(new Hit(document, matched, score));
            }
            var ranked = hits
                .OrderByDescending(h => h.Matched.Count)
                .ThenByDescending(h => h.Relevance)
                .ThenBy(h => h.Document.Path, StringComparer.Ordinal)
                .Take(count)
                .ToList();
            // Relevance reported on a 0..1 scale: the share of query terms matched, tempered by BM25.
            var top = ranked.Count == 0 ? 1 : Math.Max(ranked.Max(h => h.Relevance), 1e-9);
            return ranked.Select(h => h with { Relevance = (double)h.Matched.Count / terms.Count * (0.5 + 0.5 * h.Relevance / top) }).ToList();
        }

        /// <summary>Lower-case word terms with their offsets; a plural "s" or "ies" is folded so
        /// "servers" finds "server".</summary>
        static IEnumerable<Token> Tokenize(string text)
        {
            foreach (Match match in Word().Matches(text))
            {
                var term = match.Value.ToLowerInvariant();
                if (term.Length > 4 && term.EndsWith("ies", StringComparison.Ordinal)) term = term[..^3] + "y";
                else if (term.Length > 3 && term.EndsWith('s') && !term.EndsWith("ss", StringComparison.Ordinal)) term = term[..^1];
                yield return new Token(term, match.Index, match.Index + match.Length);
            }
        }

        static string? Title(string raw, string extension)
        {
            foreach (var line in raw.Split('\n'))
            {
                var trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed == "---") continue;
                if (extension != ".txt" && trimmed.StartsWith('#')) return trimmed.TrimStart('#').Trim();
                return trimmed.Length <= 120 ? PlainMarkdown(trimmed).Trim() : null;
            }
            return null;
        }

        /// <summary>Markdown with its markup dropped: heading marks, emphasis, code fences, link
        /// and image syntax (their text kept).</summary>
        static string PlainMarkdown(string markdown)
        {
            var text = MarkdownLink().Replace(markdown, "$1");
            text = MarkdownHeading().Replace(text, "");
            text = MarkdownFence().Replace(text, "");
            return MarkdownEmphasis().Replace(text, "");
        }
    }

    static string Collapse(string text, bool keepEdges = false)
    {
        var collapsed = Space().Replace(text, " ");
        return keepEdges ? collapsed : collapsed.Trim();
    }

    [GeneratedRegex(@"[\p{L}\p{N}]+")]
    private static partial Regex Word();

    [GeneratedRegex(@"!?\[([^\]]*)\]\([^)]*\)")]
    private static partial Regex MarkdownLink();

    [GeneratedRegex(@"^[ \t]*#{1,6}[ \t]*", RegexOptions.Multiline)]
    private static partial Regex MarkdownHeading();

    [GeneratedRegex(@"^[ \t]*(```|~~~).*$", RegexOptions.Multiline)]
    private static partial Regex MarkdownFence();

    [GeneratedRegex(@"(\*\*|__|\*|`)")]
    private static partial Regex MarkdownEmphasis();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Space();
}
