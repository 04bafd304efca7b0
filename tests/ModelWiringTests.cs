/*
 * Builds the platform's service provider as the program does and sends every named model
 * HttpClient to Wire, an in-test handler that records each request and answers in the Ollama,
 * OpenAI-compatible or Anthropic shape chosen by the request path. Runtimes come either from
 * AgentPlatform:Model settings through FromSettings or from a JSON model config written to a temp
 * file by ConfigFile, which the tests delete after use. The tests then check what reached the wire
 * (host, path, model, headers, image content), what usage was recorded, how routing, fallback and
 * escalation behave end to end, and which settings refuse startup.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using AgentPlatform.Abstractions;
using AgentPlatform.Infrastructure.DependencyInjection;
using AgentPlatform.Infrastructure.Hosting;
using AgentPlatform.ModelRuntime;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;

namespace AgentPlatform.Tests;

/// <summary>
/// The model runtime as the program wires it (AddAgentPlatform, then AddConfiguredModelRuntime or
/// AddModelRuntimeFromConfig, then AddVisionModelClient), with every named model HttpClient sent to
/// an in-test wire that answers as Ollama, OpenAI-compatible or Anthropic servers would.
/// </summary>
public sealed class ModelWiringTests
{
    /// <summary>
    /// The same complete finish decision as in the runtime tests, so every default answer passes
    /// schema validation.
    /// </summary>
    private const string Finish =
        """{"kind":"finish","beliefUpdates":[],"action":null,"revisedPlan":null,"confidence":0.95,"novelty":0.1,"estimatedRisk":0,"shouldEscalate":false,"escalationReason":null}""";

    /// <summary>Records each request and answers by path, with the host's answer in <see cref="Answers"/> or
    /// <see cref="Finish"/>; hosts in <see cref="Down"/> answer 503.</summary>
    private sealed class Wire : HttpMessageHandler
    {
        /// <summary>
        /// Every request in arrival order with its parsed JSON body, so tests can read the model
        /// name, messages and headers actually sent.
        /// </summary>
        public List<(Uri Uri, HttpRequestMessage Message, JsonObject Body)> Seen { get; } = [];
        /// <summary>
        /// Hosts listed here answer 503 to every request, after that request has been recorded.
        /// </summary>
        public HashSet<string> Down { get; } = [];
        /// <summary>
        /// Per-host reply text; hosts not listed answer with Finish.
        /// </summary>
        public Dictionary<string, string> Answers { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Every model request must carry a JSON object body; it is parsed and recorded before
            // the outage check, so failed calls appear in Seen too.
            var body = JsonNode.Parse(await request.Content!.ReadAsStringAsync(ct))!.AsObject();
            Seen.Add((request.RequestUri!, request, body));
            if (Down.Contains(request.RequestUri!.Host)) return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
            var path = request.RequestUri.AbsolutePath;
            var answer = Answers.GetValueOrDefault(request.RequestUri.Host, Finish);
            // The path picks the wire format: /api/chat gets an Ollama reply and /chat/completions
            // an OpenAI-style one, both carrying the answer as a JSON string in the message
            // content; any other path gets an Anthropic tool_use reply whose input is the answer
            // itself, so an answer sent that way must be a JSON object. All three report 11 input
            // and 7 output tokens.
            var reply = path.EndsWith("/api/chat")
                ? $$$"""{"message":{"role":"assistant","content":{{{JsonValue.Create(answer).ToJsonString()}}}},"prompt_eval_count":11,"eval_count":7,"done":true,"done_reason":"stop"}"""
                : path.EndsWith("/chat/completions")
                    ? $$$"""{"choices":[{"index":0,"message":{"role":"assistant","content":{{{JsonValue.Create(answer).ToJsonString()}}}},"finish_reason":"stop"}],"usage":{"prompt_tokens":11,"completion_tokens":7}}"""
                    : $$$"""{"content":[{"type":"tool_use","id":"t1","name":"emit_result","input":{{{answer}}}}],"stop_reason":"tool_use","usage":{"input_tokens":11,"output_tokens":7}}""";
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(reply, Encoding.UTF8, "application/json") };
        }
    }

    /// <summary>
    /// Registers the platform, then the caller's model runtime, then the vision wrapper, in that
    /// order, and swaps the primary handler of every factory-made HttpClient for the wire so model
    /// calls land in it.
    /// </summary>
    private static ServiceProvider Wired(Wire wire, Action<IServiceCollection> modelRuntime)
    {
        var services = new ServiceCollection().AddLogging();
        services.AddAgentPlatform();
        modelRuntime(services);
        services.AddVisionModelClient();
        services.ConfigureAll<HttpClientFactoryOptions>(o => o.HttpMessageHandlerBuilderActions.Add(b => b.PrimaryHandler = wire));
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Each key gets the AgentPlatform:Model: prefix and is served from memory, so ("Size", "30b")
    /// becomes AgentPlatform:Model:Size = 30b.
    /// </summary>
    private static Action<IServiceCollection> FromSettings(params (string Key, string Value)[] settings) => services =>
        services.AddConfiguredModelRuntime(new ConfigurationBuilder()
            .AddInMemoryCollection(settings.Select(s => KeyValuePair.Create("AgentPlatform:Model:" + s.Key, (string?)s.Value))).Build());

    private static string ConfigFile(string json)
    {
        // A fresh GUID per file keeps tests from sharing a path; the caller deletes the file.
        var path = Path.Combine(Path.GetTempPath(), $"model-config-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, json);
        return path;
    }

    /// <summary>
    /// A decision request whose single observation can carry an image artifact; role and placement
    /// steer routing.
    /// </summary>
    private static ModelRequest Request(string role = "worker", DataPlacement placement = DataPlacement.Any, ArtifactReference? image = null) =>
        new("agent-step", TaskPhase.Executing,
            new ModelContext([new ContextItem("charter", "Act.", TrustLevel.SystemPolicy)], AgentGoal.Simple("record a note"),
                [new ContextItem("screen", "a screenshot", TrustLevel.AgentObservation, image)], [], new TokenAllocation(1000, 0, 0, 1000)),
            "AgentDecision", 500, ModelPreference.Balanced, ReasoningDepth.Normal, new AgentRole(role), TaskId.New(), AgentId.New(), placement);

    /// <summary>
    /// Resolves the top-level structured client from the root provider, the one the tests assert is
    /// the VisionModelClient.
    /// </summary>
    private static async Task<StructuredModelResponse<AgentDecision>> Decide(ServiceProvider sp, ModelRequest request) =>
        await sp.GetRequiredService<IStructuredModelClient>().GenerateAsync<AgentDecision>(request, default);

    [Theory]
    [InlineData("Ollama", "http://ollama.test:11434/api/chat", "qwen3:30b-a3b-instruct-2507")]
    [InlineData("HuggingFace", "http://hf.test/v1/chat/completions", "Qwen/Qwen3-30B-A3B-Instruct-2507")]
    public async Task Provider_setting_reaches_its_wire_endpoint_with_the_catalog_model_and_records_usage(string provider, string endpoint, string model)
    {
        var wire = new Wire();
        // Both base addresses are set but only the chosen provider's is used; a central size is
        // configured too, yet LocalOnly data keeps the call on the local model.
        using var sp = Wired(wire, FromSettings(("Provider", provider), ("Size", "30b"), ("CentralSize", "4b"),
            ("Ollama:BaseAddress", "http://ollama.test:11434"), ("HuggingFace:BaseAddress", "http://hf.test/v1")));

        Assert.IsType<VisionModelClient>(sp.GetRequiredService<IStructuredModelClient>());
        var response = await Decide(sp, Request(placement: DataPlacement.LocalOnly));

        Assert.Equal(DecisionKind.Finish, response.Value.Kind);
        // Exactly one request, sent to the provider's chat path with the catalog's model name for
        // size 30b.
        var (uri, _, body) = Assert.Single(wire.Seen);
        Assert.Equal((endpoint, model), (uri.ToString(), (string)body["model"]!));
        var usage = Assert.Single(((InMemoryModelUsageRecorder)sp.GetRequiredService<IModelUsageRecorder>()).Records).Usage;
        // Usage names the model with a local/ prefix and takes its token counts, 11 and 7, from
        // the wire reply.
        Assert.Equal(("local/" + model, 11, 7), (usage.ModelId.Value, usage.InputTokens, usage.OutputTokens));
    }

    [Fact]
    public void A_catalog_file_replaces_the_built_in_sizes_no_provider_is_scripted_and_bad_settings_refuse_startup()
    {
        // A catalog with a single size that is also its default, so no Size setting is needed.
        var catalog = ConfigFile("""
            {"default": "tiny", "models": {"tiny": {"ollamaTag": "tiny:1b", "huggingFaceRepo": "example/tiny", "contextTokens": 8192}}}
            """);
        using (var sp = Wired(new Wire(), FromSettings(("Provider", "Ollama"), ("CatalogPath", catalog))))
        {
            // Exactly one raw client, described by the catalog entry's Ollama tag and context
            // size.
            var descriptor = Assert.Single(sp.GetServices<IRawModelCompletionClient>()).Descriptor;
            Assert.Equal(("local/tiny:1b", 8192), (descriptor.Id.Value, descriptor.MaxContextTokens));
        }
        File.Delete(catalog);

        // With no settings no raw client is registered, yet a structured client still resolves.
        using (var sp = Wired(new Wire(), FromSettings()))
        {
            Assert.Empty(sp.GetServices<IRawModelCompletionClient>());
            Assert.IsType<VisionModelClient>(sp.GetRequiredService<IStructuredModelClient>());
        }

        // An unknown size is refused while the services are wired, and the message names the size.
        Assert.Contains("unknown model size '13b'", Assert.Throws<InvalidOperationException>(
            () => Wired(new Wire(), FromSettings(("Provider", "Ollama"), ("Size", "13b")))).Message);
        // The Anthropic provider with no further settings is refused at wiring with a conversion
        // failure message.
        Assert.Contains("Failed to convert", Assert.Throws<InvalidOperationException>(
            () => Wired(new Wire(), FromSettings(("Provider", "Anthropic")))).Message);
    }

    [Theory]
    [InlineData("anthropic", "/v1/messages", "x-api-key")]
    [InlineData("openai", "/v1/chat/completions", "Authorization")]
    [InlineData("verseai", "/v1/chat/completions", "X-API-Key")]
    [InlineData("ollama", "/api/chat", null)]
    public async Task Model_config_routes_biased_roles_to_central_keeps_LocalOnly_local_and_falls_back_to_central(
        string centralProvider, string centralPath, string? keyHeader)
    {
        // Local tier on Ollama, central on the provider under test, and the analyst role biased
        // fully to central; Ollama's base URL goes without /v1, the others with it.
        var path = ConfigFile($$$"""
            {"local": {"provider": "ollama", "model": "small", "baseUrl": "http://local.test:11434"},
             "central": {"provider": "{{{centralProvider}}}", "model": "large", "baseUrl": "http://central.test{{{(centralProvider == "ollama" ? "" : "/v1")}}}", "apiKey": "k"},
             "agentBias": {"analyst": 100}}
            """);
        var wire = new Wire();
        using var sp = Wired(wire, s => s.AddModelRuntimeFromConfig(path));
        // The config has been read during wiring, so the file can go before any call is made.
        File.Delete(path);

        // Bias 100 sends the analyst to central, at the provider's own path with the configured
        // model name.
        Assert.Equal("central/large", (await Decide(sp, Request("analyst"))).Usage.ModelId.Value);
        var central = wire.Seen[^1];
        Assert.Equal(("central.test", centralPath, "large"), (central.Uri.Host, central.Uri.AbsolutePath, (string)central.Body["model"]!));
        // Each keyed provider sends the key in its own header; for Ollama there is no header to
        // check.
        if (keyHeader is not null) Assert.Contains("k", string.Concat(central.Message.Headers.GetValues(keyHeader)));

        // LocalOnly data stays on the local tier even for a role biased to central.
        Assert.Equal("local/small", (await Decide(sp, Request("analyst", DataPlacement.LocalOnly))).Usage.ModelId.Value);
        Assert.Equal("local.test", wire.Seen[^1].Uri.Host);

        // A failing local tier: ordinary data falls back to central, LocalOnly data fails rather than leave.
        wire.Down.Add("local.test");
        Assert.Equal("central/large", (await Decide(sp, Request())).Usage.ModelId.Value);
        // Counts central requests so far, to show the failing LocalOnly call adds none.
        var before = wire.Seen.Count(s => s.Uri.Host == "central.test");
        await Assert.ThrowsAsync<HttpRequestException>(() => Decide(sp, Request(placement: DataPlacement.LocalOnly)));
        Assert.Equal(before, wire.Seen.Count(s => s.Uri.Host == "central.test"));

        // Three records for the three successful calls: the failed LocalOnly call adds none, and
        // the fallback call is recorded under central only.
        var recorded = ((InMemoryModelUsageRecorder)sp.GetRequiredService<IModelUsageRecorder>()).Records;
        Assert.Equal(["central/large", "local/small", "central/large"], recorded.Select(r => r.Usage.ModelId.Value));
    }

    [Fact]
    public void Model_config_startup_refusals_answer_as_written()
    {
        // A local Ollama endpoint shared by all the configs below.
        const string local = """{"provider": "ollama", "model": "small", "baseUrl": "http://local.test:11434"}""";
        // Writes the config, expects wiring (and, with resolve, resolving the client) to throw,
        // and returns the message; the file is deleted either way.
        string Refusal(string json, bool resolve = false)
        {
            var path = ConfigFile(json);
            try
            {
                return Assert.Throws<InvalidOperationException>(() =>
                {
                    using var sp = Wired(new Wire(), s => s.AddModelRuntimeFromConfig(path));
                    if (resolve) sp.GetRequiredService<IStructuredModelClient>();
                }).Message;
            }
            finally { File.Delete(path); }
        }

        // Any bias above zero, global or for a role, needs a central endpoint.
        Assert.Contains("no 'central' endpoint is configured", Refusal($$$"""{"local": {{{local}}}, "bias": 30}"""));
        Assert.Contains("no 'central' endpoint is configured", Refusal($$$"""{"local": {{{local}}}, "agentBias": {"coder": 50}}"""));
        // A scripted central tier is refused.
        Assert.Contains("'central.provider' is 'scripted'", Refusal($$$"""{"local": {{{local}}}, "central": {"provider": "scripted", "model": "x"}}"""));
        // A key taken from an unset environment variable is checked here with the client resolved
        // as well.
        Assert.Contains("requires an API key", Refusal($$$"""
            {"local": {{{local}}}, "central": {"provider": "anthropic", "model": "x", "apiKeyEnv": "AGENTPLATFORM_TEST_UNSET_KEY"}}
            """, resolve: true));

        // Bias 0 everywhere needs no central tier; a scripted local tier runs the hermetic scripted runtime.
        var path = ConfigFile($$$"""{"local": {{{local}}}, "bias": 0}""");
        // With bias 0 only the local raw client is registered.
        using (var sp = Wired(new Wire(), s => s.AddModelRuntimeFromConfig(path))) Assert.Single(sp.GetServices<IRawModelCompletionClient>());
        // Both tiers scripted gives no raw clients at all, even with bias 50 and a central tier
        // present.
        File.WriteAllText(path, """{"local": {"provider": "scripted", "model": "x"}, "central": {"provider": "scripted", "model": "y"}, "bias": 50}""");
        using (var sp = Wired(new Wire(), s => s.AddModelRuntimeFromConfig(path))) Assert.Empty(sp.GetServices<IRawModelCompletionClient>());
        File.Delete(path);
    }

    [Fact]
    public async Task An_escalation_goes_to_the_central_model_whose_directive_the_run_applies_and_without_one_defers()
    {
        const string local = """{"provider": "ollama", "model": "small", "baseUrl": "http://local.test:11434"}""";
        // Runs the demo agent once on a fresh provider and returns the run, its audit trail and
        // the wire.
        async Task<(AgentRunResult Run, IReadOnlyList<AuditEvent> Audit, Wire Wire)> Escalate(string config)
        {
            var path = ConfigFile(config);
            // Local answers the finish decision with its kind changed to escalate; central answers
            // an abort directive carrying guidance.
            var wire = new Wire { Answers = { ["local.test"] = Finish.Replace("finish", "escalate"), ["central.test"] = """{"kind":"abort","guidance":"stop here"}""" } };
            using var sp = Wired(wire, s => s.AddModelRuntimeFromConfig(path));
            File.Delete(path);
            // The demo charter is stored with placement Any, so its data may reach central.
            await sp.GetRequiredService<ICharterStore>().PutAsync(DemoSeeder.DemoCharter with { DataPlacement = DataPlacement.Any }, default);
            var task = new AgentTask(TaskId.New(), DemoSeeder.DemoAgentId, AgentGoal.Simple("record a note"), null, DateTimeOffset.UtcNow);
            // The agent runtime is resolved inside an async scope that is disposed when the helper
            // returns.
            await using var scope = sp.CreateAsyncScope();
            var run = await scope.ServiceProvider.GetRequiredService<ILocalAgentRuntime>().RunAsync(task, default);
            return (run, await sp.GetRequiredService<IAuditLog>().GetForTaskAsync(task.Id, default), wire);
        }

        var (run, audit, wire) = await Escalate($$$"""
            {"local": {{{local}}}, "central": {"provider": "ollama", "model": "large", "baseUrl": "http://central.test:11434"}}
            """);
        // With a central tier the abort directive is applied: the run fails, and its summary gives
        // the escalation reason and central's guidance.
        Assert.Equal((RunStatus.Failed, "aborted on escalation (ExplicitOperatorRequest): stop here"), (run.Status, run.Summary));
        // Central is asked exactly once, and the escalation is audited.
        Assert.Single(wire.Seen, s => s.Uri.Host == "central.test");
        Assert.Contains(audit, e => e.Category == AuditCategory.Escalation);

        (run, audit, _) = await Escalate($$$"""{"local": {{{local}}}}""");
        // Without a central tier the run stops as escalated and says why, with no escalation audit
        // event.
        Assert.Equal(RunStatus.Escalated, run.Status);
        Assert.Contains("No central model is configured", run.Summary);
        Assert.DoesNotContain(audit, e => e.Category == AuditCategory.Escalation);
    }

    [Theory]
    [InlineData("ollama")]
    [InlineData("anthropic")]
    [InlineData("huggingface")]
    public async Task An_image_artifact_in_the_request_reaches_the_model_as_the_providers_image_content(string provider)
    {
        // Writes a one-endpoint config for the provider under test, with image support set by
        // vision, wires it and deletes the file.
        ServiceProvider Configured(bool vision, Wire wire)
        {
            var path = ConfigFile($$$"""
                {"local": {"provider": "{{{provider}}}", "model": "seer", "baseUrl": "http://vision.test/v1", "apiKey": "k", "vision": {{{(vision ? "true" : "false")}}}}}
                """);
            var sp = Wired(wire, s => s.AddModelRuntimeFromConfig(path));
            File.Delete(path);
            return sp;
        }
        // Only an endpoint configured for images advertises them.
        using (var blind = Configured(false, new Wire()))
            Assert.DoesNotContain(ModelCapability.Vision, blind.GetRequiredService<IModelProviderRegistry>().Descriptors.Single().Capabilities);
        // The wire for the vision-enabled run, checked below for the image it received.
        var wire = new Wire();
        using var sp = Configured(true, wire);
        Assert.Contains(ModelCapability.Vision, sp.GetRequiredService<IModelProviderRegistry>().Descriptors.Single().Capabilities);
        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
        // Stores a small PNG artifact with a description and attaches it to the request's
        // observation.
        var image = await sp.GetRequiredService<IArtifactStore>().PutAsync(png, "image/png", "the screen", default);

        Assert.Equal(DecisionKind.Finish, (await Decide(sp, Request(image: image))).Value.Kind);

        // The user message is the last entry in the messages array sent.
        var user = wire.Seen.Single().Body["messages"]!.AsArray().Last()!;
        var data = Convert.ToBase64String(png);
        // Each provider carries the same base64 data in its own shape: Ollama in an images array,
        // Anthropic as a base64 image block first in content, and the OpenAI-compatible server
        // used for HuggingFace as a data URL in the second content part.
        switch (provider)
        {
            case "ollama":
                Assert.Equal(data, (string)user["images"]![0]!);
                break;
            case "anthropic":
                var block = user["content"]![0]!;
                Assert.Equal(("image", "base64", "image/png", data),
                    ((string)block["type"]!, (string)block["source"]!["type"]!, (string)block["source"]!["media_type"]!, (string)block["source"]!["data"]!));
                break;
            default:
                Assert.Equal("data:image/png;base64," + data, (string)user["content"]![1]!["image_url"]!["url"]!);
                break;
        }
    }
}
