/*
 * Tests for declarative agent files, the OPA-backed policy engine, and the escalation and
 * plan-critic services. NoteModel replaces the structured model: it answers by the requested
 * result type and counts decision calls per task, so by default each task first proposes a note
 * write and then finishes. Platform builds the service collection the way a library caller would,
 * then runs one declared role's agent in a fresh scope after applying the agents JSON.
 * DeclarativeAgentsTests instead boots the real program against an agents file on disk and drives
 * it over HTTP. The OPA tests start a local HTTP endpoint that picks its decision from the
 * request's role, so each outcome is selected by the role string sent.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using AgentPlatform.Abstractions;
using AgentPlatform.Api.Desktop;
using AgentPlatform.Application;
using AgentPlatform.Domain;
using AgentPlatform.Infrastructure.Declarative;
using AgentPlatform.Infrastructure.DependencyInjection;
using AgentPlatform.Infrastructure.Hosting;
using AgentPlatform.Policy;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace AgentPlatform.Tests;

/// <summary>A model that proposes one note per task and then finishes; escalation and critique
/// requests get the answers set on it (an exception is thrown).</summary>
internal sealed class NoteModel : IStructuredModelClient
{
    /// <summary>
    /// A per-task counter: AddOrUpdate starts at 1 and adds 1 on each call, giving the 1-based
    /// decision-call number for that task only.
    /// </summary>
    private readonly ConcurrentDictionary<TaskId, int> _calls = new();
    /// <summary>
    /// Every request is kept so tests can assert on its Purpose.
    /// </summary>
    public ConcurrentQueue<ModelRequest> Requests { get; } = new();
    /// <summary>
    /// Returned for EscalationDirective requests; setting an Exception here makes those requests
    /// fail.
    /// </summary>
    public object Directive { get; set; } = new EscalationDirective(EscalationDirectiveKind.RevisePlanAndContinue, "check notes/ first");
    /// <summary>
    /// Returned for PlanCritique requests; an Exception here likewise makes them fail.
    /// </summary>
    public object Critique { get; set; } = new PlanCritique(false, 0.3, ["step 2 is vague"], ["name the file"], "anything");
    /// <summary>
    /// When set, replaces the default note-then-finish script and receives the per-task call
    /// number.
    /// </summary>
    public Func<int, AgentDecision>? Decisions { get; set; }

    public Task<StructuredModelResponse<T>> GenerateAsync<T>(ModelRequest request, CancellationToken ct) where T : class
    {
        Requests.Enqueue(request);
        // Escalation and critique requests get the configured objects. Because the conditional
        // operator evaluates lazily, only the remaining requests, which are decision requests,
        // advance the per-task counter.
        object answer = typeof(T) == typeof(EscalationDirective) ? Directive
            : typeof(T) == typeof(PlanCritique) ? Critique
            : (Decisions ?? Note)(_calls.AddOrUpdate(request.TaskId, 1, (_, n) => n + 1));
        // An Exception answer becomes a faulted task, so the caller sees it on await rather than
        // as a synchronous throw. Any other answer is cast to T and wrapped with usage for model
        // id "fake".
        return answer is Exception e ? Task.FromException<StructuredModelResponse<T>>(e)
            : Task.FromResult(new StructuredModelResponse<T>((T)answer, new ModelUsage(new ModelId("fake"), null, 1, 1, TimeSpan.Zero)));
    }

    /// <summary>
    /// Only escalation decisions carry a reason text; every other kind passes null.
    /// </summary>
    public static AgentDecision Decide(DecisionKind kind, AgentActionProposal? action = null, AgentPlan? plan = null) =>
        new(kind, [], action, plan, 0.9, 0.1, 0.1, false, kind == DecisionKind.Escalate ? "unsure which file" : null);

    /// <summary>
    /// Call 1 proposes a Write with the note tool on notes/demo, and every later call finishes. For
    /// example, a task's calls go Act and then Finish.
    /// </summary>
    private static AgentDecision Note(int call) => call == 1
        ? Decide(DecisionKind.Act, new AgentActionProposal(ProposalId.New(), "note", ToolOperation.Write,
            JsonSerializer.SerializeToElement(new { text = "hello" }), "notes/demo", "record", "note stored"))
        : Decide(DecisionKind.Finish);
}

/// <summary>
/// file-scoped, so these helpers are visible only within this file.
/// </summary>
file static class Platform
{
    public const string AgentsJson = """
        {"agents":[
          {"role":"writer","objective":"Record notes.","allowedTools":["note"],"domains":["notes"],
           "budget":{"maxSteps":6,"maxToolCalls":3,"maxWallClockSeconds":60},
           "riskPolicy":{"maxAutonomousTier":"reversibleWrite","maxAutonomousRiskScore":0.5},
           "escalationRules":[{"trigger":"securityOrPolicyRisk","threshold":0.7,"description":"high risk"}],
           "memory":{"read":"agentOnly","write":"none"},"workspace":{"maxPublicationScope":"private"}},
          {"role":"locked","objective":"Record notes.","allowedTools":["note"],"forbiddenActions":["note:Write"]},
          {"role":"clerk","objective":"Record notes.","allowedTools":["note"]},
          {"role":"reader","objective":"Read only.","allowedTools":["get-time-context"]},
          {"role":"scribe","objective":"Record notes once approved.","allowedTools":["note"]}],
         "policies":[
          {"id":"all-notes","effect":"allow","role":"*","action":"note:*","resource":"notes/*","maxTier":"reversibleWrite"},
          {"id":"clerk-no-notes","effect":"deny","role":"clerk","action":"note:*","resource":"*"},
          {"id":"scribe-approval","effect":"requireApproval","role":"scribe","action":"note:*","resource":"notes/*","maxTier":"reversibleWrite"}]}
        """;

    /// <summary>The platform as a library caller builds it: its own registrations first, then AddAgentPlatform.</summary>
    public static ServiceProvider Build(NoteModel model, Action<IServiceCollection>? first = null, Dictionary<string, string?>? settings = null)
    {
        // The caller's registrations run before AddAgentPlatform; the tests check that the
        // services resolved afterwards are the ones registered here.
        var services = new ServiceCollection().AddLogging();
        services.AddSingleton<IStructuredModelClient>(model);
        first?.Invoke(services);
        // With no settings the configuration is empty and OPA stays off, which the unreachable-OPA
        // test checks. ValidateScopes makes resolving scoped services from the root throw, so the
        // run below uses its own scope.
        services.AddAgentPlatform().AddPlatformExampleTools()
            .AddOpaPolicyEngine(new ConfigurationBuilder().AddInMemoryCollection(settings ?? []).Build());
        return services.BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = true });
    }

    /// <summary>Applies the agents file and runs the role's agent on one task in its own scope.</summary>
    public static async Task<(AgentRunResult Result, List<TaskTransition> Transitions)> RunAsync(IServiceProvider sp, string role)
    {
        // Tests call this more than once on one provider, so the agents JSON is applied again on
        // each run. The JsonDocument is disposed once it has been applied.
        using (var doc = JsonDocument.Parse(AgentsJson)) await sp.ApplyDeclarativeAsync(DeclarativeAgents.ParseAgentsConfig(doc.RootElement));
        await using var scope = sp.CreateAsyncScope();
        // The role name is turned into the same deterministic id the applied charter was stored
        // under.
        var task = new AgentTask(TaskId.New(), DeclarativeAgents.DeterministicAgentId(role), AgentGoal.Simple("record a note"), null, DateTimeOffset.UtcNow);
        var result = await scope.ServiceProvider.GetRequiredService<ILocalAgentRuntime>().RunAsync(task, default);
        // Transitions are read inside the same scope, before it is disposed, and copied into a
        // list.
        return (result, (await scope.ServiceProvider.GetRequiredService<ITaskTransitionStore>().GetAsync(task.Id, default)).ToList());
    }
}

public sealed class DeclarativeAgentsTests : IDisposable
{
    /// <summary>
    /// xUnit constructs the class once per test, so every test gets its own directory.
    /// </summary>
    private readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory("agents-");

    public void Dispose() => _dir.Delete(recursive: true);

    /// <summary>
    /// A new factory per call. The NoteModel is registered only when one is passed, so the bad-file
    /// tests run without it.
    /// </summary>
    private WebApplicationFactory<Program> Host(string agentsJson, NoteModel? model = null)
    {
        var file = Path.Combine(_dir.FullName, "agents.json");
        File.WriteAllText(file, agentsJson);
        return new WebApplicationFactory<Program>().WithWebHostBuilder(b => b
            .UseSetting("AgentPlatform:AgentsFile", file)
            .UseSetting("AgentPlatform:ApiKeys:op-key:0", "operator")
            .UseSetting("AgentPlatform:ApiKeys:ap-key:0", "approver")
            .ConfigureTestServices(s => { if (model is not null) s.AddSingleton<IStructuredModelClient>(model); }));
    }

    private static async Task<(string Status, string Transitions)> SubmitAsync(HttpClient c, string role, params string[] until)
    {
        var submitted = await c.PostAsJsonAsync("/api/v1/tasks",
            new { agentId = DeclarativeAgents.DeterministicAgentId(role).Value, goalDescription = "record a note" });
        // The submit status code isn't checked; a missing taskId fails here instead.
        var id = (await submitted.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("taskId").GetGuid();
        // The delay sits in the loop's iterator, so the first poll happens at once.
        for (var deadline = DateTime.UtcNow.AddSeconds(30); ; await Task.Delay(50))
        {
            var r = await c.GetAsync($"/api/v1/tasks/{id}"); // 404 until the worker has taken the task
            var status = r.IsSuccessStatusCode ? (await r.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("status").GetString()! : "";
            // Stops on a wanted status or after the 30-second deadline. It then returns the
            // transitions as "kind detail" lines for substring checks, with status "" if no
            // successful read happened on the last poll.
            if (until.Contains(status) || DateTime.UtcNow > deadline)
                return (status, string.Join("\n", (await c.GetFromJsonAsync<JsonElement>($"/api/v1/tasks/{id}/transitions"))
                    .EnumerateArray().Select(t => $"{t.GetProperty("kind")} {t.GetProperty("detail")}")));
        }
    }

    [Fact]
    public async Task The_program_loads_the_agents_file_and_runs_declared_agents_under_their_charters()
    {
        await using var host = Host(Platform.AgentsJson, new NoteModel());
        using var c = host.CreateClient();
        c.DefaultRequestHeaders.Add("X-Api-Key", "op-key");

        var writerId = DeclarativeAgents.DeterministicAgentId("writer");
        Assert.Equal("12bb5389-d597-563d-8d15-bc060f992b41", writerId.Value.ToString()); // UUID v5 of "agentplatform:writer"
        // The host reads the agents file at startup, so the charter is in the store before any
        // request.
        var writer = await host.Services.GetRequiredService<ICharterStore>().GetAsync(writerId, default);
        Assert.NotNull(writer);
        Assert.Equal(["note"], writer.AllowedTools.ToArray());
        // maxWallClockSeconds 60 in the file becomes TimeSpan.FromMinutes(1).
        Assert.Equal((6, 3, TimeSpan.FromMinutes(1)), (writer.Budget.MaxSteps, writer.Budget.MaxToolCalls, writer.Budget.MaxWallClock));
        Assert.Equal(RiskTier.ReversibleWrite, writer.RiskPolicy.MaxAutonomousTier);
        Assert.Equal(EscalationTrigger.SecurityOrPolicyRisk, Assert.Single(writer.EscalationRules).Trigger);
        Assert.Equal((MemoryScopeKind.AgentOnly, MemoryScopeKind.None), (writer.MemoryAccessScope.Read, writer.MemoryAccessScope.Write));
        Assert.Equal(AccessScope.Private, writer.WorkspacePublicationScope.MaxPublicationScope);
        Assert.Contains(host.Services.GetRequiredService<DesktopRoster>().All, a => a.AgentId == writerId);
        var rules = host.Services.GetRequiredService<IOptions<PolicyEngineOptions>>().Value.Rules;
        // The deny rule from the file must reach the policy engine's options with its role pattern
        // intact.
        Assert.Contains(rules, r => r is { Id: "clerk-no-notes", Effect: PolicyEffect.Deny, RolePattern: "clerk" });

        // writer: all-notes allows the write, so the note tool runs and the task completes.
        var (status, log) = await SubmitAsync(c, "writer", "Completed");
        Assert.Equal("Completed", status);
        Assert.Contains("Allowed by all-notes", log);
        Assert.Contains("ToolCompleted", log);

        (_, log) = await SubmitAsync(c, "locked", "Completed", "Failed");
        Assert.Contains("decision.forbidden_action: action 'note:Write' is forbidden", log);
        Assert.DoesNotContain("ToolStarted", log);

        (_, log) = await SubmitAsync(c, "clerk", "Completed", "Failed");
        Assert.Contains("Denied by clerk-no-notes", log);
        Assert.DoesNotContain("ToolStarted", log);

        (_, log) = await SubmitAsync(c, "reader", "Completed", "Failed");
        Assert.Contains("decision.tool_not_in_charter: tool 'note' is not in the agent charter's allowed tools", log);

        (status, log) = await SubmitAsync(c, "scribe", "AwaitingApproval", "Completed");
        Assert.Equal("AwaitingApproval", status);
        Assert.Contains("RequiresHumanApproval by scribe-approval", log);
        Assert.DoesNotContain("ToolStarted", log);
    }

    /// <summary>
    /// The cases cover a bad enum value, a bad policy effect, a missing required field and
    /// truncated JSON; each message is matched as a substring.
    /// </summary>
    [Theory]
    [InlineData("""{"agents":[{"role":"x","objective":"y","riskPolicy":{"maxAutonomousTier":"huge"}}]}""", "invalid agent at agents[0] (role 'x'): invalid RiskTier value")]
    [InlineData("""{"policies":[{"id":"p","effect":"permit"}]}""", "invalid policy at policies[0] (id 'p'): invalid PolicyEffect value")]
    [InlineData("""{"agents":[{"role":"x"}]}""", "agents[0] (role 'x') is missing the required 'objective'")]
    [InlineData("""{"agents":[""", "malformed JSON")]
    public void A_bad_agents_file_stops_the_start_with_its_message(string json, string message)
    {
        using var host = Host(json);
        // CreateClient starts the host, so the load error surfaces there. IsType requires exactly
        // DeclarativeConfigException, not a subtype.
        var error = Assert.IsType<DeclarativeConfigException>(Record.Exception(() => host.CreateClient()));
        Assert.Contains(message, error.Message);
    }
}

public sealed class OpaPolicyEngineTests
{
    /// <summary>An in-process OPA endpoint: decides by role, records each input.</summary>
    private static async Task<(WebApplication App, ConcurrentQueue<(string Path, JsonNode Input)> Seen)> FakeOpaAsync()
    {
        // Records each call's path and input in arrival order.
        var seen = new ConcurrentQueue<(string, JsonNode)>();
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the OS choose a free port; app.Urls reports the bound address once started.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        app.MapPost("/v1/data/{**path}", async (string path, HttpRequest request) =>
        {
            var input = (await JsonNode.ParseAsync(request.Body))!["input"]!;
            seen.Enqueue((path, input));
            // Role "ghost" gets a body with no result, and "writer" gets requireApproval. Any
            // other role is echoed as the decision, so "allow" yields decision "allow", reason
            // "because allow" and policy id "opa.allow".
            var decision = (string)input["role"]! switch { "ghost" => null, "writer" => "requireApproval", var role => role };
            return decision is null ? Results.Json(new { })
                : Results.Json(new { result = new { decision, reasons = new[] { "because " + decision }, policyId = "opa." + decision } });
        });
        await app.StartAsync();
        return (app, seen);
    }

    /// <summary>
    /// Every query is the same note:Write on notes/demo at ReversibleWrite; only the role varies.
    /// </summary>
    private static Task<AuthorizationResult> AskAsync(IPolicyEngine engine, string role) => engine.AuthorizeAsync(new AuthorizationRequest(
        AgentId.New(), new AgentRole(role), TaskId.New(), "note:Write", "notes/demo",
        new AuthorizationContext(TaskPhase.Executing, new RiskAssessment(0.2, RiskTier.ReversibleWrite, false, true, false, false, []),
            DateTimeOffset.UtcNow, ProposalId.New())), default);

    /// <summary>
    /// Turns OPA on and sets its base URL.
    /// </summary>
    private static Dictionary<string, string?> Opa(string baseUrl) =>
        new() { ["AgentPlatform:Opa:Enabled"] = "true", ["AgentPlatform:Opa:BaseUrl"] = baseUrl };

    [Fact]
    public async Task Opa_on_replaces_the_in_memory_engine_and_follows_the_servers_decisions()
    {
        var (app, seen) = await FakeOpaAsync();
        // The discard still holds the app under await using, so the fake server stops when the
        // test ends.
        await using var _ = app;
        using var sp = Platform.Build(new NoteModel(), settings: Opa(app.Urls.First()));
        // With OPA on, IPolicyEngine resolves to OpaPolicyEngine.
        var engine = Assert.IsType<OpaPolicyEngine>(sp.GetRequiredService<IPolicyEngine>());

        var allow = await AskAsync(engine, "allow");
        Assert.Equal((AuthorizationDecision.Allowed, "opa.allow", "because allow"), (allow.Decision, allow.PolicyId, Assert.Single(allow.Reasons)));
        Assert.Equal(AuthorizationDecision.Denied, (await AskAsync(engine, "deny")).Decision);
        Assert.Equal(AuthorizationDecision.RequiresHumanApproval, (await AskAsync(engine, "requireApproval")).Decision);
        // A reply with no result must come back Denied under policy id opa.undefined; "is var g"
        // binds the awaited result inline.
        Assert.Equal((AuthorizationDecision.Denied, "opa.undefined"), await AskAsync(engine, "ghost") is var g ? (g.Decision, g.PolicyId) : default);

        // The first recorded query is the "allow" one. Its path and input show what the engine
        // sends: the tier as its enum name and requiresApproval as a boolean.
        var (path, input) = seen.First();
        Assert.Equal("agentplatform/authz", path);
        Assert.Equal(("note:Write", "notes/demo", "ReversibleWrite", true),
            ((string)input["action"]!, (string)input["resource"]!, (string)input["riskTier"]!, (bool)input["requiresApproval"]!));

        // A declared agent's call goes to the OPA server, not to the file's rules (which allow it).
        var (result, transitions) = await Platform.RunAsync(sp, "writer");
        // The fake server maps role writer to requireApproval, so the run ends with a pending
        // approval.
        Assert.NotNull(result.PendingApproval);
        Assert.Contains(transitions, t => t.Detail.Contains("RequiresHumanApproval by opa.requireApproval"));
    }

    [Fact]
    public async Task Opa_unreachable_denies_and_opa_off_keeps_the_in_memory_engine()
    {
        // Binding to port 0 and stopping the listener yields a loopback port with nothing
        // listening on it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closed = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        listener.Stop();
        using var sp = Platform.Build(new NoteModel(), settings: Opa(closed));
        var denied = await AskAsync(sp.GetRequiredService<IPolicyEngine>(), "allow");
        // An unreachable server gives Denied with policy id opa.unavailable.
        Assert.Equal((AuthorizationDecision.Denied, "opa.unavailable"), (denied.Decision, denied.PolicyId));

        // No settings: the in-memory engine stays registered.
        using var off = Platform.Build(new NoteModel());
        Assert.IsType<InMemoryPolicyEngine>(off.GetRequiredService<IPolicyEngine>());
    }
}

public sealed class EscalationAndCriticTests
{
    /// <summary>
    /// A one-step plan that uses the note tool, shared by the critic tests.
    /// </summary>
    private static readonly AgentPlan Plan = new([new AgentPlanStep("write the note", "note", false)], "one step");

    [Fact]
    public async Task The_central_model_escalation_service_returns_the_models_directive_and_defers_when_it_fails()
    {
        // The first decision escalates and every later one finishes.
        var model = new NoteModel { Decisions = n => NoteModel.Decide(n == 1 ? DecisionKind.Escalate : DecisionKind.Finish) };
        using var sp = Platform.Build(model, s => s.AddSingleton<IEscalationService, CentralModelEscalationService>());
        var service = Assert.IsType<CentralModelEscalationService>(sp.GetRequiredService<IEscalationService>());

        var (result, transitions) = await Platform.RunAsync(sp, "writer");
        // The directive says revise and continue, so the run goes on and finishes on its second
        // decision call.
        Assert.Equal(RunStatus.Completed, result.Status);
        Assert.Contains(transitions, t => t.Kind == TaskTransitionKind.Escalated);
        Assert.Contains(model.Requests, r => r.Purpose == "escalation-review");

        // No packet: the reason alone goes to the model; the escalation is audited first.
        var escalation = new AgentEscalation(TaskId.New(), AgentId.New(), EscalationTrigger.NovelSituation, "never seen", null, DateTimeOffset.UtcNow);
        // A new task id and a null packet, so only the reason goes to the model.
        var directive = await service.EscalateAsync(escalation, default);
        Assert.Equal((EscalationDirectiveKind.RevisePlanAndContinue, "check notes/ first"), (directive.Kind, directive.Guidance));
        // Exactly one audit entry must exist for that task id.
        Assert.Single(await sp.GetRequiredService<IAuditLog>().GetForTaskAsync(escalation.TaskId, default));

        // The directive request now faults, and the service must answer Defer instead of throwing.
        model.Directive = new HttpRequestException("central model down");
        Assert.Equal(EscalationDirectiveKind.Defer, (await service.EscalateAsync(escalation, default)).Kind);
        (result, _) = await Platform.RunAsync(sp, "writer");
        Assert.Equal(RunStatus.Escalated, result.Status); // deferred: parked for a person
    }

    [Fact]
    public async Task A_pre_registered_model_plan_critic_reviews_the_agents_plans()
    {
        // The first decision proposes revising to Plan; later ones finish.
        var model = new NoteModel { Decisions = n => n == 1 ? NoteModel.Decide(DecisionKind.RevisePlan, plan: Plan) : NoteModel.Decide(DecisionKind.Finish) };
        using var sp = Platform.Build(model, s => s.AddSingleton<IPlanCritic, ModelPlanCritic>());
        var critic = Assert.IsType<ModelPlanCritic>(sp.GetRequiredService<IPlanCritic>());

        var (_, transitions) = await Platform.RunAsync(sp, "writer");
        Assert.Contains(model.Requests, r => r.Purpose == "plan-critique");
        // The default critique rejects the plan, so no Planned transition may appear.
        Assert.DoesNotContain(transitions, t => t.Kind == TaskTransitionKind.Planned); // the model rejected the plan

        var (task, charter) = await TaskAndCharterAsync(sp);
        // Called directly, the critic reports the default critique's single issue under the name
        // "model".
        var critique = await critic.CritiqueAsync(task, charter, Plan, [], default);
        Assert.Equal((false, "model", "step 2 is vague"), (critique.Approved, critique.Critic, Assert.Single(critique.Issues)));
        // When the model fails, the critic approves under the name "model-skipped" rather than
        // blocking the plan.
        model.Critique = new TimeoutException();
        Assert.Equal((true, "model-skipped"), await critic.CritiqueAsync(task, charter, Plan, [], default) is var s ? (s.Approved, s.Critic) : default);
    }

    [Fact]
    public async Task A_pre_registered_composite_critic_merges_the_structural_and_model_reviews()
    {
        // The model approves with score 0.8 and one suggestion.
        var model = new NoteModel { Critique = new PlanCritique(true, 0.8, [], ["keep it short"], "x") };
        // ActivatorUtilities builds ModelPlanCritic with its dependencies from the provider, next
        // to a structural critic.
        using var sp = Platform.Build(model, s => s.AddSingleton<IPlanCritic>(p =>
            new CompositePlanCritic([new StructuralPlanCritic(), ActivatorUtilities.CreateInstance<ModelPlanCritic>(p)])));
        var critic = Assert.IsType<CompositePlanCritic>(sp.GetRequiredService<IPlanCritic>());
        var (task, charter) = await TaskAndCharterAsync(sp);

        var merged = await critic.CritiqueAsync(task, charter, Plan, [], default);
        // The merge keeps the model's score, joins the critic names with "+" and carries the
        // model's suggestions.
        Assert.Equal((true, 0.8, "structural+model"), (merged.Approved, merged.Score, merged.Critic));
        Assert.Contains("keep it short", merged.Suggestions);

        // run-shell is not among the writer's allowed tools.
        var forbidden = await critic.CritiqueAsync(task, charter, new AgentPlan([new AgentPlanStep("shell out", "run-shell", false)], "x"), [], default);
        Assert.False(forbidden.Approved); // the structural critic's veto survives the model's approval
    }

    private static async Task<(AgentTask, AgentCharter)> TaskAndCharterAsync(IServiceProvider sp)
    {
        // Applies the agents JSON so the writer's charter exists, then returns a fresh task paired
        // with that charter.
        using (var doc = JsonDocument.Parse(Platform.AgentsJson)) await sp.ApplyDeclarativeAsync(DeclarativeAgents.ParseAgentsConfig(doc.RootElement));
        var id = DeclarativeAgents.DeterministicAgentId("writer");
        return (new AgentTask(TaskId.New(), id, AgentGoal.Simple("record a note"), null, DateTimeOffset.UtcNow),
            (await sp.GetRequiredService<ICharterStore>().GetAsync(id, default))!);
    }
}
