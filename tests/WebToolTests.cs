/*
 * Tests the fetch-url and web-search tools end to end, with every outgoing request answered by
 * FakeHandler, which also records each one as a Sent. Each test builds tools over a handler, runs
 * them through Call as the gateway would, and checks both the tool's output or error code and what
 * reached the handler. The first test counts recorded requests to show which refusals happen
 * before sending. The third test instead starts a loopback Kestrel server and builds the real
 * Program host against it.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using AgentPlatform.Abstractions;
using AgentPlatform.Tools;
using AgentPlatform.Tools.Toolkit;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using static AgentPlatform.Tests.ToolResults;

namespace AgentPlatform.Tests;

/// <summary>
/// fetch-url and web-search as the gateway calls them, over fake HTTP handlers: no request leaves
/// the process.
/// </summary>
public sealed class WebToolTests
{
    [Fact]
    public async Task FetchUrlReadsAllowedPagesAsTextAndRefusesEverythingElse()
    {
        // Replies are chosen by path alone, so one handler serves every allowed host; "/hop"
        // redirects to another host and "/local-hop" uses a relative Location.
        var handler = new FakeHandler(request => request.RequestUri!.AbsolutePath switch
        {
            "/page" => Reply(HttpStatusCode.OK, "text/html; charset=utf-8", """
                <!doctype html><html><head><title>Release &amp; notes</title><style>p { color: red }</style>
                <script>window.secret = "do not show";</script></head>
                <body><h1>Version 2</h1><p>Faster&nbsp;builds &lt;and&gt; fewer   bugs.</p><!-- hidden comment -->
                <ul><li>one</li><li>two</li></ul><p>a < b</p></body></html>
                """),
            "/plain" => Reply(HttpStatusCode.NotFound, "text/plain", "no such thing"),
            "/logo" => Reply(HttpStatusCode.OK, "image/png", "\u0089PNG"),
            "/hop" => Redirect("https://evil.example/landing"),
            "/local-hop" => Redirect("/page"),
            _ => Reply(HttpStatusCode.OK, "text/plain", "unexpected"),
        });
        var client = new HttpClient(handler);
        var tool = new FetchUrlTool(new AllowedHosts("cb.example", "*.docs.example"), new HostValidator(), request => client.SendAsync(request));
        var fetch = tool.With();
        Assert.Equal(TrustLevel.UntrustedExternalData, (await Call(fetch, """{"url":"https://cb.example/page"}""")).OutputTrust);

        // An allowed host: HTML reduced to text, with its title, status and content type.
        var page = Ok(await Call(fetch, """{"url":"https://cb.example/page"}"""));
        Assert.Equal(200, page.GetProperty("status").GetInt32());
        Assert.Equal("text/html", page.GetProperty("contentType").GetString());
        Assert.Equal("Release & notes", page.GetProperty("title").GetString());
        // The expected text shows script, style and comments dropped, entities decoded, runs of
        // spaces collapsed, block elements separated by a blank line, list items prefixed "- ",
        // and a bare "<" left as text.
        Assert.Equal("Version 2\n\nFaster builds <and> fewer bugs.\n\n- one\n- two\n\na < b", page.GetProperty("text").GetString());
        Assert.False(page.GetProperty("truncated").GetBoolean());
        // The resource key lower-cases the host and drops its trailing dot, so "CB.Example." and
        // "cb.example" share one key.
        Assert.Equal("web/cb.example", fetch.ResolveResource(Json("""{"url":"https://CB.Example./page"}""")));
        Assert.Equal("AgentPlatform-fetch-url/1.0", handler.Requests[^1].UserAgent);

        // "Version 2" is exactly 9 characters, so the limit cuts the text at the end of the
        // heading and sets truncated.
        var cut = Ok(await Call(fetch, """{"url":"https://api.docs.example/page","maxChars":9}"""));
        Assert.Equal("Version 2", cut.GetProperty("text").GetString());
        Assert.True(cut.GetProperty("truncated").GetBoolean());
        var missing = Ok(await Call(fetch, """{"url":"https://cb.example/plain"}"""));
        // A 404 is not a tool failure: the status and body come back as ordinary output.
        Assert.Equal((404, "no such thing"), (missing.GetProperty("status").GetInt32(), missing.GetProperty("text").GetString()));
        var followed = Ok(await Call(fetch, """{"url":"https://cb.example/local-hop"}"""));
        // The relative redirect is followed, and url reports the final address rather than the one
        // asked for.
        Assert.Equal("https://cb.example/page", followed.GetProperty("url").GetString());
        Assert.Equal("unsupported_content", Failed(await Call(fetch, """{"url":"https://cb.example/logo"}""")));

        // Refused before anything is sent: other hosts (also as a redirect's target), other
        // schemes, credentials and leftover escapes, literal internal addresses.
        var sent = handler.Requests.Count;
        Assert.Equal("host_not_allowed", Failed(await Call(fetch, """{"url":"https://evil.example/"}""")));
        Assert.Equal("host_not_allowed", Failed(await Call(fetch, """{"url":"https://docs.example/"}""")));
        Assert.Equal("scheme_not_allowed", Failed(await Call(fetch, """{"url":"file:///etc/passwd"}""")));
        Assert.Equal("scheme_not_allowed", Failed(await Call(fetch, """{"url":"ftp://cb.example/pub/file.txt"}""")));
        Assert.Null(fetch.ResolveResource(Json("""{"url":"file:///etc/passwd"}""")));
        Assert.Equal("invalid_url", Failed(await Call(fetch, """{"url":"https:\/\/cb.example\u0040evil.example\/"}""")));
        // Here the escape decodes to "/", giving host evil.example with "/cb.example" as its path.
        Assert.Equal("host_not_allowed", Failed(await Call(fetch, """{"url":"https:\/\/evil.example\u002Fcb.example"}""")));
        Assert.Equal("invalid_url", Failed(await Call(fetch, """{"url":"https:\\/\\/evil.example\\u002Fcb.example"}""")));
        // A literal loopback address reports egress_denied, not host_not_allowed, so that check
        // outranks the allowlist.
        Assert.Equal("egress_denied", Failed(await Call(fetch, """{"url":"http://127.0.0.1/"}""")));
        // None of the refusals above reached the handler.
        Assert.Equal(sent, handler.Requests.Count);
        Assert.Equal("host_not_allowed", Failed(await Call(fetch, """{"url":"https://cb.example/hop"}""")));
        // Exactly one request went out for "/hop": the first fetch. The redirect to evil.example
        // was refused before a second request was sent.
        Assert.Equal(sent + 1, handler.Requests.Count);
        // ValidateAsync refuses the ftp scheme before any execution.
        var validation = await fetch.ValidateAsync(Request("""{"url":"ftp://cb.example/"}"""), TestContexts.For("fetch-url", ProposalId.New()), CancellationToken.None);
        Assert.False(validation.IsValid);
        // A resolver passed to With replaces the default resource key.
        Assert.Equal("https://cb.example", tool.With(resolver: _ => "https://cb.example").ResolveResource(Json("""{"url":"https://cb.example/x"}""")));

        // The production tool sends through EgressGuard's handler: a name resolving to an internal
        // address is refused at connect time, with no allowlist in the way.
        string? asked = null;
        // With no allowlist, only the resolver and the egress check decide. The resolver answers
        // with one public and one internal address, and the internal one is enough to deny.
        var guarded = new FetchUrlTool(null, 64_000, (host, _) =>
        {
            asked = host;
            return Task.FromResult(new[] { IPAddress.Parse("93.184.216.34"), IPAddress.Parse("10.1.2.3") });
        }).With();
        var denied = await Call(guarded, """{"url":"http://intranet.example:8080/"}""");
        Assert.Equal("egress_denied", Failed(denied));
        // The message names the host and the offending address from the resolver's answer.
        Assert.Contains("egress denied: intranet.example resolves to internal address 10.1.2.3", denied.ErrorMessage);
        // The resolver receives the bare host name, without the port.
        Assert.Equal("intranet.example", asked);
        // An IPv4-mapped IPv6 literal of loopback is denied too.
        Assert.Equal("egress_denied", Failed(await Call(guarded, """{"url":"http://[::ffff:127.0.0.1]/"}""")));
        Assert.Equal("egress_denied", Failed(await Call(guarded, """{"url":"http://localhost:5000/"}""")));
    }

    [Fact]
    public async Task WebSearchCallsEachProviderWithItsOwnRequestAndReadsItsAnswer()
    {
        // Replies are keyed by host, so each provider's request gets that provider's own JSON
        // shape.
        var replies = new Dictionary<string, string>
        {
            ["api.search.brave.com"] = """
                {"type":"search","web":{"type":"search","results":[
                  {"title":"Rust &amp; Go","url":"https://a.example/1","description":"Compare <strong>Rust</strong> and Go"},
                  {"title":"Bad link","url":"javascript:alert(1)","description":"dropped"}]}}
                """,
            ["api.tavily.com"] = """{"query":"q","results":[{"title":"T1","url":"https://t.example/1","content":"tavily snippet","score":0.9}]}""",
            ["api.exa.ai"] = """{"results":[{"title":"E1","url":"https://e.example/1","highlights":["first","second"]},{"title":null,"url":"https://e.example/2","text":"body text"}]}""",
        };
        var handler = new FakeHandler(request => Reply(HttpStatusCode.OK, "application/json", replies[request.RequestUri!.Host]));
        var http = new HttpClient(handler);

        var brave = await Search("brave", "rust vs go", 3);
        var sent = handler.Requests[^1];
        // The query is percent-encoded into q, and the requested count passes through unchanged.
        Assert.Equal((HttpMethod.Get, "https://api.search.brave.com/res/v1/web/search?q=rust%20vs%20go&count=3"), (sent.Method, sent.Uri.AbsoluteUri));
        Assert.Equal("key-brave", sent.Header("X-Subscription-Token"));
        // The title's entity is decoded, tags are stripped from the description, and the
        // javascript: result is dropped entirely.
        Assert.Equal([new WebSearchResult("Rust & Go", "https://a.example/1", "Compare Rust and Go")], brave);

        var tavily = await Search("tavily", "tavily query", 4);
        sent = handler.Requests[^1];
        Assert.Equal((HttpMethod.Post, "https://api.tavily.com/search"), (sent.Method, sent.Uri.AbsoluteUri));
        Assert.Equal("Bearer key-tavily", sent.Header("Authorization"));
        // Tavily's body is compared as an exact string, so property order and the absence of other
        // fields are both pinned.
        Assert.Equal("""{"query":"tavily query","max_results":4}""", sent.Body);
        Assert.Equal([new WebSearchResult("T1", "https://t.example/1", "tavily snippet")], tavily);

        var exa = await Search("exa", "exa query", 2);
        sent = handler.Requests[^1];
        Assert.Equal((HttpMethod.Post, "https://api.exa.ai/search"), (sent.Method, sent.Uri.AbsoluteUri));
        Assert.Equal("key-exa", sent.Header("x-api-key"));
        // Exa's body is parsed and only two properties are read, so other fields and their order
        // are left free.
        using (var body = JsonDocument.Parse(sent.Body!))
        {
            Assert.Equal("exa query", body.RootElement.GetProperty("query").GetString());
            Assert.Equal(2, body.RootElement.GetProperty("numResults").GetInt32());
        }
        // Highlights are joined with " … ", a null title falls back to the URL, and text is used
        // when there are no highlights.
        Assert.Equal(
            [new WebSearchResult("E1", "https://e.example/1", "first … second"), new WebSearchResult("https://e.example/2", "https://e.example/2", "body text")],
            exa);

        // With a BaseAddress the same path goes there (a stand-in on loopback).
        var local = new HttpClient(new FakeHandler(_ => Reply(HttpStatusCode.OK, "application/json", replies["api.tavily.com"]))) { BaseAddress = new Uri("http://127.0.0.1:11502/") };
        // Only checks that the call completes when the client carries a BaseAddress.
        await WebSearchProviders.Create("tavily", "k", local)("q", 1, CancellationToken.None);

        // The tool over the seam: the query normalised, the count capped, the hits as output.
        var tool = Adapt(new WebSearchTool(WebSearchProviders.Create("brave", "key-brave", http)));
        var output = Ok(await Call(tool, """{"query":"  rust   vs go ","count":50}"""));
        Assert.Equal("rust vs go", output.GetProperty("query").GetString());
        Assert.Equal("count=10", handler.Requests[^1].Uri.Query.Split('&')[^1]);
        Assert.Equal("https://a.example/1", output.GetProperty("results")[0].GetProperty("url").GetString());
        // Every web-search call shares the single resource key "web-search", whatever the query.
        Assert.Equal("web-search", tool.ResolveResource(Json("""{"query":"x"}""")));
        Assert.Equal("invalid_query", Failed(await Call(tool, """{"query":"   "}""")));

        // Missing key, unknown provider, and a provider that refuses or fails.
        Assert.Throws<ArgumentException>(() => WebSearchProviders.Create("brave", " ", http));
        Assert.Throws<ArgumentException>(() => WebSearchProviders.Create("bing", "key", http));
        Assert.Equal(["brave", "tavily", "exa"], WebSearchProviders.Providers);
        Assert.Equal("TAVILY_API_KEY", WebSearchProviders.DefaultKeyEnv["tavily"]);
        // HTTP 401, 429 and 502 map to distinct error codes instead of surfacing the provider's
        // body.
        foreach (var (status, code) in new[] { (HttpStatusCode.Unauthorized, "unauthorized"), (HttpStatusCode.TooManyRequests, "rate_limited"), (HttpStatusCode.BadGateway, "provider_error") })
        {
            var failing = new HttpClient(new FakeHandler(_ => Reply(status, "application/json", """{"error":"nope"}""")));
            var failed = await Call(Adapt(new WebSearchTool(WebSearchProviders.Create("exa", "key", failing))), """{"query":"x"}""");
            Assert.Equal(code, Failed(failed));
        }
        var garbled = new HttpClient(new FakeHandler(_ => Reply(HttpStatusCode.OK, "application/json", "<html>")));
        // A 200 whose body is not JSON fails as bad_reply.
        Assert.Equal("bad_reply", Failed(await Call(Adapt(new WebSearchTool(WebSearchProviders.Create("tavily", "key", garbled))), """{"query":"x"}""")));

        Task<IReadOnlyList<WebSearchResult>> Search(string provider, string query, int count) =>
            WebSearchProviders.Create(provider, "key-" + provider, http)(query, count, CancellationToken.None);
    }

    [Fact]
    public async Task WebSearchAsTheProgramRegistersItAsksTheSearchServerAtWebSearchBaseUrl()
    {
        var b = WebApplication.CreateSlimBuilder();
        // Port 0 lets the OS pick a free port; server.Urls.Single() reads the bound address back
        // after StartAsync.
        b.WebHost.UseUrls("http://127.0.0.1:0");
        await using var server = b.Build();
        server.MapGet("/res/v1/web/search", () => Results.Text("""{"web":{"results":[{"title":"Local","url":"http://127.0.0.1/docs/a.md"}]}}""", "application/json"));
        await server.StartAsync();
        // The API key is passed indirectly: configuration names this environment variable and the
        // host reads the key from it.
        Environment.SetEnvironmentVariable("WEB_TOOL_TESTS_KEY", "k");
        await using var app = new WebApplicationFactory<Program>().WithWebHostBuilder(w =>
        {
            // Each setting goes under the "AgentPlatform:Toolkit:" section, with WebSearchBaseUrl
            // pointing the brave provider at the local server.
            foreach (var (key, value) in new[] { ("Enabled", "true"), ("WebSearch", "brave"), ("WebSearchApiKeyEnv", "WEB_TOOL_TESTS_KEY"), ("WebSearchBaseUrl", server.Urls.Single()) })
                w.UseSetting("AgentPlatform:Toolkit:" + key, value);
        });
        Assert.True(app.Services.GetRequiredService<IToolRegistry>().TryGet("web-search", out var tool));
        // The local reply has no description, yet the result still comes back with its title.
        Assert.Equal("Local", Ok(await Call(tool, """{"query":"x"}""")).GetProperty("results")[0].GetProperty("title").GetString());
    }

    /// <summary>
    /// Wraps the typed tool so it can be called through IExecutableTool, marking its output as
    /// untrusted external data.
    /// </summary>
    private static IExecutableTool Adapt(WebSearchTool tool) =>
        new TypedToolAdapter<WebSearchRequest, WebSearchResponse>(tool, TrustLevel.UntrustedExternalData, TimeProvider.System);

    private static HttpResponseMessage Reply(HttpStatusCode status, string contentType, string body) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, contentType.Split(';')[0]) };

    /// <summary>
    /// UriKind.RelativeOrAbsolute lets "/page" stay relative, so the tool must resolve it against
    /// the request URL.
    /// </summary>
    private static HttpResponseMessage Redirect(string location) =>
        new(HttpStatusCode.Found) { Headers = { Location = new Uri(location, UriKind.RelativeOrAbsolute) } };

    private static JsonElement Json(string json)
    {
        using var document = JsonDocument.Parse(json);
        // Clone is needed because the document is disposed on return and its RootElement would no
        // longer be usable.
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Builds a fetch-url request with a new ProposalId for direct validation, outside Call.
    /// </summary>
    private static ToolRequest Request(string json) => new(ProposalId.New(), "fetch-url", Json(json), "");

    /// <summary>
    /// The same ProposalId goes into the request and the test context, so the two describe one
    /// proposal.
    /// </summary>
    private static Task<ToolExecutionResult> Call(IExecutableTool tool, string json)
    {
        var proposal = ProposalId.New();
        return tool.ExecuteAsync(new ToolRequest(proposal, tool.Definition.Name, Json(json), ""),
            TestContexts.For(tool.Definition.Name, proposal), CancellationToken.None);
    }

    private sealed record Sent(HttpMethod Method, Uri Uri, Dictionary<string, string> Headers, string? Body)
    {
        public string? UserAgent => Header("User-Agent");

        public string? Header(string name) => Headers.TryGetValue(name.ToLowerInvariant(), out var value) ? value : null;
    }

    /// <summary>Answers every request with <paramref name="respond"/> and keeps what was sent.</summary>
    private sealed class FakeHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
    {
        public List<Sent> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Content headers such as Content-Type live apart from request headers, so both sets
            // are merged; repeated values are joined with ", ".
            var headers = request.Headers.Concat(request.Content?.Headers ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>())
                .ToDictionary(h => h.Key.ToLowerInvariant(), h => string.Join(", ", h.Value));
            // The body is read and recorded before respond runs, so even refused or failing calls
            // leave their payload in Requests.
            var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
            Requests.Add(new Sent(request.Method, request.RequestUri!, headers, body));
            return respond(request);
        }
    }
}
