/*
 * Drives each raw model client against a FakeServer handler that replays canned responses in order
 * and records every request's URI, headers and JSON body, so one test can check both the wire
 * request and the parsed RawModelCompletion. The shared prompt's schema has a free-form "args"
 * object, which strict paths send as a string and decode back from the reply. Further tests cover
 * retries after a refused option, length-cut replies, ModelHttp's transient-failure retries, and
 * StrictSchema used directly.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using AgentPlatform.ModelRuntime;
using AgentPlatform.ModelRuntime.Adapters;
using Microsoft.Extensions.Options;

namespace AgentPlatform.Tests;

/// <summary>
/// The raw model clients against a fake server: the wire shape each one sends and how it reads
/// the provider's reply, plus the retry, demotion and strict-schema paths.
/// </summary>
public sealed class ModelClientTests
{
    /// <summary>"args" is free-form, so strict mode sends it as a JSON string.</summary>
    const string Schema = """
        {"type":"object","properties":{"a":{"type":"integer"},"args":{"type":"object"}},"required":["a","args"],"additionalProperties":false}
        """;

    /// <summary>
    /// The final 256 is the prompt's token budget, which the OpenAI-compatible test checks against
    /// the configured floor.
    /// </summary>
    static readonly RawModelPrompt Prompt = new("sys", "user", Schema, 256);

    [Fact]
    public async Task Ollama_PostsChatWithSchemaFormat_AndReadsCountsAndDuration()
    {
        // total_duration is read as nanoseconds: 2,500,000,000 ns gives the 2.5 s in the expected
        // completion, while prompt_eval_count 11 and eval_count 7 become the input and output
        // counts.
        var server = new FakeServer(Json(HttpStatusCode.OK, """
            {"message":{"role":"assistant","content":"{\"a\":1}"},"prompt_eval_count":11,"eval_count":7,"total_duration":2500000000,"done":true}
            """));
        var client = new OllamaModelClient(server.Client(), Options.Create(new OllamaOptions { BaseAddress = new("http://ollama.test"), Model = "m" }));

        var completion = await client.CompleteAsync(Prompt, CancellationToken.None);

        var sent = server.Requests.Single();
        Assert.Equal("/api/chat", sent.Uri.AbsolutePath);
        // The schema is sent as the "format" object, and streaming is turned off so the whole
        // reply comes in one body.
        Assert.Equal("object", sent.Body["format"]!["type"]!.GetValue<string>());
        Assert.False(sent.Body["stream"]!.GetValue<bool>());
        // The message content passes through as the completion text unchanged.
        Assert.Equal(new RawModelCompletion("{\"a\":1}", 11, 7, TimeSpan.FromSeconds(2.5)), completion);
    }

    [Fact]
    public async Task Anthropic_ForcesStrictTool_AndDecodesStringEncodedArguments()
    {
        // The reply is a tool_use block whose args value is string-encoded, as strict mode asked
        // for.
        var server = new FakeServer(Json(HttpStatusCode.OK, """
            {"content":[{"type":"tool_use","name":"emit_result","input":{"a":1,"args":"{\"x\":2}"}}],"stop_reason":"tool_use","usage":{"input_tokens":5,"output_tokens":3}}
            """));
        var client = new AnthropicModelClient(server.Client(), Options.Create(new AnthropicOptions { BaseAddress = new("http://anthropic.test/v1"), ApiKey = "ak" }));

        var completion = await client.CompleteAsync(Prompt, CancellationToken.None);

        var sent = server.Requests.Single();
        // The base path /v1 is kept and "messages" is appended to it, not put in its place.
        Assert.Equal("/v1/messages", sent.Uri.AbsolutePath);
        Assert.Equal("ak", sent.Headers["x-api-key"]);
        var tool = sent.Body["tools"]![0]!;
        // Strict mode turns the free-form args into type "string", and tool_choice forces the
        // single emit_result tool.
        Assert.True(tool["strict"]!.GetValue<bool>());
        Assert.Equal("string", tool["input_schema"]!["properties"]!["args"]!["type"]!.GetValue<string>());
        Assert.Equal("emit_result", sent.Body["tool_choice"]!["name"]!.GetValue<string>());
        // The tool input becomes the text with args decoded back to an object; the reply has no
        // timing, so the duration is zero.
        Assert.Equal(new RawModelCompletion("{\"a\":1,\"args\":{\"x\":2}}", 5, 3, TimeSpan.Zero), completion);
    }

    [Fact]
    public async Task Anthropic_StrictSchemaRefusal_RetriesWithPlainSchema()
    {
        // The first reply refuses strict mode with a 400 error; the second answers the
        // plain-schema retry.
        var server = new FakeServer(
            Json(HttpStatusCode.BadRequest, """{"type":"error","error":{"message":"strict mode is not supported for this schema"}}"""),
            Json(HttpStatusCode.OK, """
                {"content":[{"type":"tool_use","name":"emit_result","input":{"a":1,"args":{"x":2}}}],"stop_reason":"tool_use","usage":{"input_tokens":5,"output_tokens":3}}
                """));
        var client = new AnthropicModelClient(server.Client(), Options.Create(new AnthropicOptions { BaseAddress = new("http://anthropic.test/v1") }));

        var completion = await client.CompleteAsync(Prompt, CancellationToken.None);

        // Exactly one retry: the second request drops strict and sends args as an object again, so
        // its reply needs no decoding.
        Assert.Equal(2, server.Requests.Count);
        var retried = server.Requests[1].Body["tools"]![0]!;
        Assert.Null(retried["strict"]);
        Assert.Equal("object", retried["input_schema"]!["properties"]!["args"]!["type"]!.GetValue<string>());
        Assert.Equal("{\"a\":1,\"args\":{\"x\":2}}", completion.Text);
    }

    [Fact]
    public async Task OpenAiCompatible_SendsBearerStrictJsonSchemaAndThought_AndRewritesReply()
    {
        // The content carries a leading thought field and a string-encoded args, and both are
        // rewritten before the text is returned.
        var server = new FakeServer(Json(HttpStatusCode.OK, """
            {"choices":[{"message":{"role":"assistant","content":"{\"thought\":\"t\",\"a\":1,\"args\":\"{\\\"x\\\":2}\"}"},"finish_reason":"stop"}],"usage":{"prompt_tokens":9,"completion_tokens":4}}
            """));
        var client = new OpenAiCompatibleClient(server.Client(), Options.Create(new OpenAiCompatibleOptions
        {
            BaseAddress = new("http://oai.test/v1"),
            ApiKey = "sk",
            Model = "m",
            Headers = new Dictionary<string, string> { ["X-Org"] = "o" },
            MaxCompletionTokens = true,
            Effort = "low",
            ThoughtField = true,
        }));

        var completion = await client.CompleteAsync(Prompt, CancellationToken.None);

        var sent = server.Requests.Single();
        Assert.Equal("/v1/chat/completions", sent.Uri.AbsolutePath);
        Assert.Equal("Bearer sk", sent.Headers["Authorization"]);
        Assert.Equal("o", sent.Headers["X-Org"]);
        var format = sent.Body["response_format"]!;
        Assert.Equal("json_schema", format["type"]!.GetValue<string>());
        Assert.True(format["json_schema"]!["strict"]!.GetValue<bool>());
        var properties = format["json_schema"]!["schema"]!["properties"]!.AsObject();
        // thought is placed ahead of the schema's own properties, which keep their original order.
        Assert.Equal(new[] { "thought", "a", "args" }, properties.Select(p => p.Key));
        Assert.Equal("string", properties["args"]!["type"]!.GetValue<string>());
        // The prompt asks for 256; the configured 2048 is the floor.
        Assert.Equal(2048, sent.Body["max_completion_tokens"]!.GetValue<int>());
        // With MaxCompletionTokens set, the limit goes under max_completion_tokens only, and
        // max_tokens is left out.
        Assert.Null(sent.Body["max_tokens"]);
        Assert.Equal("low", sent.Body["reasoning_effort"]!.GetValue<string>());
        // The returned text has thought removed and args decoded; usage prompt_tokens 9 and
        // completion_tokens 4 become the counts.
        Assert.Equal(new RawModelCompletion("{\"a\":1,\"args\":{\"x\":2}}", 9, 4, TimeSpan.Zero), completion);
    }

    [Fact]
    public async Task OpenAiCompatible_JsonObjectStyle_PutsSchemaInSystemPrompt()
    {
        var server = new FakeServer(Json(HttpStatusCode.OK, """
            {"choices":[{"message":{"content":"{\"a\":1,\"args\":{}}"},"finish_reason":"stop"}],"usage":{"prompt_tokens":1,"completion_tokens":1}}
            """));
        // With no ApiKey and Temperature set to null, the request omits both the Authorization
        // header and the temperature field.
        var client = new OpenAiCompatibleClient(server.Client(), Options.Create(new OpenAiCompatibleOptions
        {
            BaseAddress = new("http://hf.test/v1"),
            SchemaStyle = SchemaStyle.JsonObject,
            Temperature = null,
        }));

        var completion = await client.CompleteAsync(Prompt, CancellationToken.None);

        var sent = server.Requests.Single();
        Assert.Equal("json_object", sent.Body["response_format"]!["type"]!.GetValue<string>());
        // In JsonObject style the schema goes into the system message unchanged, so args keeps its
        // object type rather than being string-encoded.
        Assert.Contains("\"args\":{\"type\":\"object\"}", sent.Body["messages"]![0]!["content"]!.GetValue<string>());
        Assert.False(sent.Headers.ContainsKey("Authorization"));
        Assert.Null(sent.Body["temperature"]);
        Assert.Equal("{\"a\":1,\"args\":{}}", completion.Text);
    }

    [Fact]
    public async Task OpenAiCompatible_EffortRefusal_RetriesWithoutEffort()
    {
        // The first reply rejects reasoning_effort; the second answers the retry.
        var server = new FakeServer(
            Json(HttpStatusCode.BadRequest, """{"error":{"message":"Unrecognized request argument supplied: reasoning_effort"}}"""),
            Json(HttpStatusCode.OK, """{"choices":[{"message":{"content":"{}"},"finish_reason":"stop"}]}"""));
        var client = new OpenAiCompatibleClient(server.Client(), Options.Create(new OpenAiCompatibleOptions
        {
            BaseAddress = new("http://oai.test/v1"),
            Effort = "high",
        }));

        var completion = await client.CompleteAsync(Prompt, CancellationToken.None);

        // The retry sends the same request without reasoning_effort.
        Assert.Equal("high", server.Requests[0].Body["reasoning_effort"]!.GetValue<string>());
        Assert.Null(server.Requests[1].Body["reasoning_effort"]);
        // A reply with no usage block gives zero token counts.
        Assert.Equal(new RawModelCompletion("{}", 0, 0, TimeSpan.Zero), completion);
    }

    [Fact]
    public async Task VerseAi_SendsKeyAsXApiKey_OverTheChatCompletionsFormat()
    {
        var server = new FakeServer(Json(HttpStatusCode.OK, """
            {"choices":[{"message":{"content":"{\"a\":2,\"args\":\"{}\"}"},"finish_reason":"stop"}],"usage":{"prompt_tokens":3,"completion_tokens":2}}
            """));
        var client = new VerseAiClient(server.Client(), Options.Create(new VerseAiOptions
        {
            BaseAddress = new("http://verse.test/api"),
            ApiKey = "vk",
            Model = "verse-1",
            Headers = new Dictionary<string, string> { ["X-Trace"] = "1" },
        }));

        var completion = await client.CompleteAsync(Prompt, CancellationToken.None);

        var sent = server.Requests.Single();
        // Like the other chat-completions client, the endpoint is appended under the base path
        // /api.
        Assert.Equal("/api/chat/completions", sent.Uri.AbsolutePath);
        // The key goes in X-API-Key rather than a bearer Authorization header, and configured
        // extra headers are still forwarded.
        Assert.Equal("vk", sent.Headers["X-API-Key"]);
        Assert.Equal("1", sent.Headers["X-Trace"]);
        Assert.False(sent.Headers.ContainsKey("Authorization"));
        Assert.Equal("verse-1", sent.Body["model"]!.GetValue<string>());
        Assert.Equal("json_schema", sent.Body["response_format"]!["type"]!.GetValue<string>());
        // json_schema is used without being configured here, and the string "{}" in args is
        // decoded back to an object.
        Assert.Equal(new RawModelCompletion("{\"a\":2,\"args\":{}}", 3, 2, TimeSpan.Zero), completion);
    }

    [Fact]
    public async Task LengthCutReply_IsReturnedAsEmptyText_WithItsTokenCounts()
    {
        // Both replies stop at the length limit with half-written JSON, one as Ollama's
        // done_reason and one as finish_reason.
        var ollama = new FakeServer(Json(HttpStatusCode.OK, """
            {"message":{"content":"{\"a\":"},"prompt_eval_count":4,"eval_count":256,"done":true,"done_reason":"length"}
            """));
        var openAi = new FakeServer(Json(HttpStatusCode.OK, """
            {"choices":[{"message":{"content":"{\"a\":"},"finish_reason":"length"}],"usage":{"prompt_tokens":4,"completion_tokens":256}}
            """));

        var fromOllama = await new OllamaModelClient(ollama.Client(), Options.Create(new OllamaOptions { BaseAddress = new("http://ollama.test") }))
            .CompleteAsync(Prompt, CancellationToken.None);
        var fromOpenAi = await new OpenAiCompatibleClient(openAi.Client(), Options.Create(new OpenAiCompatibleOptions { BaseAddress = new("http://oai.test/v1") }))
            .CompleteAsync(Prompt, CancellationToken.None);

        // The partial text is dropped rather than returned, but the token counts of 4 and 256 are
        // kept.
        Assert.Equal(new RawModelCompletion("", 4, 256, TimeSpan.Zero), fromOllama);
        Assert.Equal(new RawModelCompletion("", 4, 256, TimeSpan.Zero), fromOpenAi);
    }

    /// <summary>0 stands for a transport failure (no response at all).</summary>
    [Theory]
    [InlineData(new[] { 503, 200 }, 200, 2)]
    [InlineData(new[] { 0, 200 }, 200, 2)]
    [InlineData(new[] { 429, 503, 502 }, 502, 3)]
    [InlineData(new[] { 400, 200 }, 400, 1)]
    public async Task ModelHttp_RetriesTransientFailures_AndReturnsTheLastResponse(int[] statuses, int expectedStatus, int expectedCalls)
    {
        // Each status becomes one canned response in order; 0 becomes a factory that throws, as a
        // failed connection would.
        var server = new FakeServer(statuses.Select(s => s == 0
            ? (Func<HttpResponseMessage>)(() => throw new HttpRequestException("connection refused"))
            : Json((HttpStatusCode)s, "{}")).ToArray());
        var http = server.Client();

        // The factory lets each attempt build a new message, since an HttpClient will not send the
        // same HttpRequestMessage twice.
        using var response = await ModelHttp.SendWithRetriesAsync(
            http, () => new HttpRequestMessage(HttpMethod.Post, "http://model.test/x") { Content = new StringContent("{}") }, CancellationToken.None);

        Assert.Equal(expectedStatus, (int)response.StatusCode);
        // Worked cases: 503 then 200 and a throw then 200 each take two calls; 429, 503, 502
        // returns the final 502 after three calls; 400 is not retried. A fourth call in the third
        // case would run FakeServer past its responses and throw.
        Assert.Equal(expectedCalls, server.Requests.Count);
    }

    [Fact]
    public void StrictSchema_StringEncodesFreeFormValues_AndDecodesThemBack()
    {
        // args in the calls items is an empty schema with no type, which counts as free-form;
        // limit is optional and has a default.
        var schema = JsonNode.Parse("""
            {"type":"object","properties":{
              "name":{"type":"string"},
              "calls":{"type":"array","items":{"type":"object","properties":{"tool":{"type":"string"},"args":{}},"required":["tool","args"]}},
              "limit":{"type":"integer","default":3}},
             "required":["name","calls"]}
            """)!;
        // Kept so the test can prove that neither AddThoughtField nor ToStrict changes the input
        // schema.
        var original = schema.ToJsonString();

        var (strict, paths) = StrictSchema.ToStrict(StrictSchema.AddThoughtField(schema));

        Assert.Equal(original, schema.ToJsonString());
        // The one free-form path runs through the calls array, with AnyItem matching every
        // element, down to args.
        Assert.Equal(new[] { "calls", StrictSchema.AnyItem, "args" }, Assert.Single(paths));
        // Strict output requires every property, including the optional limit and the added
        // thought field, which comes first.
        Assert.Equal(new[] { "thought", "name", "calls", "limit" }, strict["required"]!.AsArray().Select(n => n!.GetValue<string>()));
        Assert.False(strict["additionalProperties"]!.GetValue<bool>());
        Assert.Null(strict["properties"]!["limit"]!["default"]);
        var item = strict["properties"]!["calls"]!["items"]!;
        Assert.False(item["additionalProperties"]!.GetValue<bool>());
        Assert.Equal("string", item["properties"]!["args"]!["type"]!.GetValue<string>());

        // The first args string decodes to an object and the second string "null" to JSON null;
        // thought is stripped from the result.
        var reply = """{"thought":"why","name":"n","calls":[{"tool":"a","args":"{\"q\":[1,2]}"},{"tool":"b","args":"null"}],"limit":3}""";
        Assert.Equal(
            """{"name":"n","calls":[{"tool":"a","args":{"q":[1,2]}},{"tool":"b","args":null}],"limit":3}""",
            StrictSchema.RewriteReply(reply, paths, stripThought: true));
        // A reply that does not parse as JSON comes back unchanged.
        Assert.Equal("not json", StrictSchema.RewriteReply("not json", paths, stripThought: true));
    }

    /// <summary>
    /// Returns a factory, not a response, so each call builds a fresh HttpResponseMessage with its
    /// own content.
    /// </summary>
    static Func<HttpResponseMessage> Json(HttpStatusCode status, string body) =>
        () => new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    /// <summary>Answers each request with the next canned response and records what was sent.</summary>
    sealed class FakeServer(params Func<HttpResponseMessage>[] responses) : HttpMessageHandler
    {
        /// <summary>
        /// Index of the next canned response. A request beyond the last one throws
        /// IndexOutOfRangeException instead of answering.
        /// </summary>
        int _next;

        public List<SentRequest> Requests { get; } = [];

        public HttpClient Client() => new(this);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The body is read before it is recorded; a request without content is recorded with
            // an empty JsonObject.
            var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
            // Header names are matched without regard to case so tests can look up "x-api-key"
            // however the client cased it; multiple values are comma-joined.
            Requests.Add(new SentRequest(
                request.RequestUri!,
                request.Headers.ToDictionary(h => h.Key, h => string.Join(",", h.Value), StringComparer.OrdinalIgnoreCase),
                body is null ? new JsonObject() : JsonNode.Parse(body)!.AsObject()));
            // Responses are used strictly in order, one per request, so a retry gets the next
            // canned response.
            return responses[_next++]();
        }
    }

    sealed record SentRequest(Uri Uri, Dictionary<string, string> Headers, JsonObject Body);
}
