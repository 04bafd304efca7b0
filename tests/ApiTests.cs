/*
 * Integration tests that drive the real API host over HTTP through one shared ApiFactory fixture.
 * The factory writes an agents file into a temp directory and points configuration at it. It also
 * maps API keys to roles, and two of those keys to tenants, so each test picks a key to exercise
 * authentication, role checks and tenant isolation. Tasks are submitted with POST /api/v1/tasks
 * and then polled with WaitAsync until a wanted or final status, because the worker runs them
 * asynchronously. Tests that change settings, or would disturb state other tests depend on, use a
 * derived host from WithWebHostBuilder.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace AgentPlatform.Tests;

/// <summary>The real API host: in-memory persistence, the scripted model, test keys and a declared
/// `scribe` agent whose notes need approval.</summary>
public sealed class ApiFactory : WebApplicationFactory<Program>
{
    public const string Demo = "0e57a9d0-0000-4000-8000-000000000001";
    public const string Scribe = "7b9b6b46-95a3-5898-be3c-f335cc1bac59"; // name-based id of role "scribe"

    /// <summary>
    /// Created when the factory is constructed, so each fixture instance gets its own agents file;
    /// Dispose removes it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("apitests-").FullName;

    protected override void ConfigureWebHost(IWebHostBuilder b)
    {
        var agents = Path.Combine(_dir, "agents.json");
        File.WriteAllText(agents, """
            {"agents":[{"role":"scribe","objective":"Record notes once approved.","allowedTools":["note"]}],
             "policies":[{"id":"scribe-note-needs-approval","effect":"requireApproval","role":"scribe",
               "action":"note:*","resource":"notes/*","maxTier":"reversibleWrite",
               "description":"scribe notes need an approver"}]}
            """);
        // The 10000 permit limit keeps the shared host from throttling the many polling requests,
        // and only the rate-limit test lowers it. ta-key and tb-key share the operator role and
        // differ only in tenant, so the isolation test varies the tenant alone. The 403 checks
        // rely on the guest role and on op-key's operator role lacking the permission in question.
        b.UseSetting("Logging:LogLevel:Default", "Warning")
         .UseSetting("AgentPlatform:AgentsFile", agents)
         .UseSetting("AgentPlatform:RateLimit:PermitLimit", "10000")
         .UseSetting("AgentPlatform:ApiKeys:op-key:0", "operator")
         .UseSetting("AgentPlatform:ApiKeys:ap-key:0", "approver")
         .UseSetting("AgentPlatform:ApiKeys:guest-key:0", "guest")
         .UseSetting("AgentPlatform:ApiKeys:ta-key:0", "operator")
         .UseSetting("AgentPlatform:ApiKeyTenants:ta-key", "tenant-a")
         .UseSetting("AgentPlatform:ApiKeys:tb-key:0", "operator")
         .UseSetting("AgentPlatform:ApiKeyTenants:tb-key", "tenant-b");
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // The directory is deleted after the base disposal has torn down the host. An IOException
        // is swallowed so cleanup cannot fail the test run, but other exception types still
        // propagate.
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }
}

/// <summary>
/// As an xUnit class fixture, one ApiFactory and its state are shared by every test here, so tasks
/// and approvals from other tests are present and lookups must filter by task id.
/// </summary>
public sealed class ApiTests(ApiFactory factory) : IClassFixture<ApiFactory>
{
    /// <summary>
    /// WaitAsync also returns on any of these, even when the caller wants something else, so a test
    /// fails at once with the real status instead of waiting out the deadline.
    /// </summary>
    private static readonly string[] Final = ["Completed", "Failed", "Cancelled", "DeadLettered", "Escalated", "Blocked"];

    /// <summary>
    /// A null key sends no X-Api-Key header, for anonymous requests; f lets a test target a derived
    /// host while keeping the default key.
    /// </summary>
    private HttpClient Client(string? key = "op-key", WebApplicationFactory<Program>? f = null)
    {
        var client = (f ?? factory).CreateClient();
        if (key is not null) client.DefaultRequestHeaders.Add("X-Api-Key", key);
        return client;
    }

    /// <summary>
    /// With the default serializer settings, a null key is still sent as a JSON null property.
    /// </summary>
    private static object Submit(string agent, string? key = null) =>
        new { agentId = agent, goalDescription = "record a note", idempotencyKey = key };

    private static async Task<JsonElement> Json(HttpResponseMessage r, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var body = await r.Content.ReadAsStringAsync();
        // The failure message carries the URI, the numeric status and the body, so a wrong status
        // shows what the server answered.
        Assert.True(r.StatusCode == expected, $"{r.RequestMessage?.RequestUri}: {(int)r.StatusCode} {body}");
        // An empty body yields a default JsonElement. Clone detaches the element from the
        // JsonDocument so it stays usable on its own.
        return body.Length == 0 ? default : JsonDocument.Parse(body).RootElement.Clone();
    }

    private static async Task<Guid> SubmitAsync(HttpClient c, string agent, string? key = null)
    {
        // A fresh submission must answer 202 with status "queued"; a repeat of an idempotency key
        // answers "duplicate" instead, as the demo test checks.
        var body = await Json(await c.PostAsJsonAsync("/api/v1/tasks", Submit(agent, key)), HttpStatusCode.Accepted);
        Assert.Equal("queued", body.GetProperty("status").GetString());
        return body.GetProperty("taskId").GetGuid();
    }

    /// <summary>Polls GET /tasks/{id} until its status is one of <paramref name="wanted"/> or final.</summary>
    private static async Task<string> WaitAsync(HttpClient c, Guid task, params string[] wanted)
    {
        // Polls every 50 ms for up to 30 seconds. On timeout it returns a text instead of
        // throwing, so the caller's Assert.Equal prints the last status seen.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        string status = "";
        while (DateTime.UtcNow < deadline)
        {
            var r = await c.GetAsync($"/api/v1/tasks/{task}");
            // Non-OK answers are not treated as errors; the loop simply polls again.
            if (r.StatusCode == HttpStatusCode.OK)
            {
                status = (await Json(r)).GetProperty("status").GetString()!;
                if (wanted.Contains(status) || Final.Contains(status)) return status;
            }
            await Task.Delay(50);
        }
        return $"timed out at '{status}'";
    }

    private async Task<JsonElement> PendingApprovalAsync(HttpClient c, Guid task)
    {
        // The wait comes first so the approval is looked for only once the task has parked.
        Assert.Equal("AwaitingApproval", await WaitAsync(c, task, "AwaitingApproval"));
        var approvals = await Json(await c.GetAsync("/api/v1/approvals"));
        // Assert.Single with a predicate fails on zero or several matches; filtering by task id
        // ignores approvals left by other tests on the shared host.
        return Assert.Single(approvals.EnumerateArray(), a => a.GetProperty("taskId").GetGuid() == task);
    }

    [Fact]
    public async Task Health_endpoints_are_open()
    {
        // No key at all: the health endpoints must answer 200 without authentication.
        var c = Client(key: null);
        Assert.Equal(HttpStatusCode.OK, (await c.GetAsync("/health/live")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await c.GetAsync("/health/ready")).StatusCode);
    }

    [Fact]
    public async Task Demo_task_runs_to_completion_and_is_inspectable()
    {
        var c = Client();
        var key = "k-" + Guid.NewGuid();
        // A unique key means the duplicate check below can only match this test's own submission.
        var task = await SubmitAsync(c, ApiFactory.Demo, key);
        Assert.Equal("Completed", await WaitAsync(c, task, "Completed"));

        var status = await Json(await c.GetAsync($"/api/v1/tasks/{task}"));
        Assert.Equal(task, status.GetProperty("taskId").GetGuid());
        Assert.True(status.GetProperty("transitions").GetInt32() > 0);

        var state = await Json(await c.GetAsync($"/api/v1/tasks/{task}/state"));
        Assert.True(state.GetProperty("steps").GetInt32() >= 1);

        var kinds = (await Json(await c.GetAsync($"/api/v1/tasks/{task}/transitions")))
            .EnumerateArray().Select(t => t.GetProperty("kind").GetString()).ToList();
        Assert.Contains("Started", kinds);
        // The log must end with Finished, with Started somewhere earlier.
        Assert.Equal("Finished", kinds[^1]);
        Assert.True(kinds.IndexOf("Started") < kinds.IndexOf("Finished"));

        Assert.NotEmpty((await Json(await c.GetAsync($"/api/v1/tasks/{task}/audit"))).EnumerateArray());

        var progress = await Json(await c.GetAsync($"/api/v1/tasks/{task}/progress"));
        Assert.Equal("completed", progress.GetProperty("status").GetString());
        Assert.Equal(ApiFactory.Demo, progress.GetProperty("agentId").GetString());

        // The same idempotency key names the same task.
        var again = await Json(await c.PostAsJsonAsync("/api/v1/tasks", Submit(ApiFactory.Demo, key)), HttpStatusCode.Accepted);
        Assert.Equal("duplicate", again.GetProperty("status").GetString());
        Assert.Equal(task, again.GetProperty("taskId").GetGuid());

        // An undeclared random agent id gives 400, no key gives 401, and the guest key gives 403.
        await Json(await c.PostAsJsonAsync("/api/v1/tasks", Submit(Guid.NewGuid().ToString())), HttpStatusCode.BadRequest);
        await Json(await Client(key: null).PostAsJsonAsync("/api/v1/tasks", Submit(ApiFactory.Demo)), HttpStatusCode.Unauthorized);
        await Json(await Client("guest-key").PostAsJsonAsync("/api/v1/tasks", Submit(ApiFactory.Demo)), HttpStatusCode.Forbidden);
    }

    [Fact]
    public async Task Requests_over_the_rate_limit_get_429()
    {
        // The derived host has only 3 permits; the using statement disposes it when the test ends.
        using var limited = factory.WithWebHostBuilder(b => b.UseSetting("AgentPlatform:RateLimit:PermitLimit", "3"));
        var c = Client("op-key", limited);
        var codes = new List<HttpStatusCode>();
        for (var i = 0; i < 5; i++) codes.Add((await c.GetAsync("/api/v1/tools")).StatusCode);
        // Requests 1 to 3 must pass and request 5 must be rejected with 429.
        Assert.Equal([HttpStatusCode.OK, HttpStatusCode.OK, HttpStatusCode.OK], codes.Take(3));
        Assert.Equal(HttpStatusCode.TooManyRequests, codes[^1]);
    }

    [Fact]
    public async Task Scribe_task_waits_for_an_approver_then_completes()
    {
        var c = Client();
        var task = await SubmitAsync(c, ApiFactory.Scribe);
        var approval = await PendingApprovalAsync(c, task);
        Assert.Equal(ApiFactory.Scribe, approval.GetProperty("agentId").GetString());
        var url = $"/api/v1/approvals/{approval.GetProperty("approvalId").GetGuid()}";
        var decision = new { approved = true, note = "ok" };

        // The same URL and body are sent twice so only the key differs: the operator key gets 403
        // and the approver key decides.
        await Json(await c.PostAsJsonAsync(url, decision), HttpStatusCode.Forbidden);
        var decided = await Json(await Client("ap-key").PostAsJsonAsync(url, decision));
        Assert.Equal("Approved", decided.GetProperty("status").GetString());

        // Once approved, the parked task resumes and runs to completion.
        Assert.Equal("Completed", await WaitAsync(c, task, "Completed"));
    }

    [Fact]
    public async Task Cancelling_a_parked_task_and_reading_the_workspace()
    {
        // A host of its own: the scripted model is one note/finish queue for the whole host, and a
        // task cancelled after its note would leave the next task starting on a "finish".
        using var own = factory.WithWebHostBuilder(_ => { });
        var c = Client("op-key", own);
        var task = await SubmitAsync(c, ApiFactory.Scribe);
        await PendingApprovalAsync(c, task);

        var cancelled = await Json(await c.PostAsync($"/api/v1/tasks/{task}/cancel", null));
        Assert.Equal("cancelled", cancelled.GetProperty("status").GetString());
        // The cancel response alone isn't trusted; with no wanted statuses, WaitAsync returns on
        // the first final status, which must be Cancelled.
        Assert.Equal("Cancelled", await WaitAsync(c, task));

        var workspace = await Json(await c.GetAsync($"/api/v1/workspace?agentId={ApiFactory.Scribe}"));
        // Only the shape of the answer is checked, not its entries.
        Assert.Equal(JsonValueKind.Array, workspace.ValueKind);
    }

    [Fact]
    public async Task A_tenant_bound_task_is_hidden_from_another_tenant()
    {
        var a = Client("ta-key");
        var b = Client("tb-key");
        var task = await SubmitAsync(a, ApiFactory.Demo);
        Assert.Equal("Completed", await WaitAsync(a, task, "Completed"));

        // The empty path is GET /tasks/{id} itself; every read endpoint must answer 404 to the
        // other tenant.
        foreach (var path in new[] { "", "/state", "/transitions", "/audit", "/progress" })
            await Json(await b.GetAsync($"/api/v1/tasks/{task}{path}"), HttpStatusCode.NotFound);
        await Json(await b.PostAsync($"/api/v1/tasks/{task}/cancel", null), HttpStatusCode.NotFound);
        // The other tenant's cancel had no effect: the owner still sees Completed.
        Assert.Equal("Completed", await WaitAsync(a, task));
    }

    [Fact]
    public async Task A2a_serves_the_demo_card_and_runs_a_message()
    {
        var c = Client();
        // JSON-RPC 2.0 envelope; the response must echo the request id.
        var card = await Json(await c.PostAsJsonAsync("/api/v1/a2a", new { jsonrpc = "2.0", id = 1, method = "agent/card" }));
        Assert.Equal(1, card.GetProperty("id").GetInt32());
        Assert.Equal("demo", card.GetProperty("result").GetProperty("name").GetString());
        Assert.Equal("Record a short note and finish.", card.GetProperty("result").GetProperty("description").GetString());

        // @params is needed because params is a C# keyword; the message carries one user text
        // part.
        var send = await Json(await c.PostAsJsonAsync("/api/v1/a2a", new
        {
            jsonrpc = "2.0", id = 2, method = "message/send",
            @params = new { message = new { role = "user", parts = new[] { new { kind = "text", text = "record a note" } } } },
        }));
        // When no error property exists, error is default; when one exists, its text becomes the
        // failure message.
        Assert.False(send.TryGetProperty("error", out var error), error.ToString());
        Assert.Equal("completed", send.GetProperty("result").GetProperty("status").GetString());
    }

    [Fact]
    public async Task Inspection_endpoints_list_the_note_tool_and_the_demo_rule()
    {
        var c = Client();
        var tools = await Json(await c.GetAsync("/api/v1/tools"));
        // The note tool must be listed exactly once and be open to both roles.
        var note = Assert.Single(tools.EnumerateArray(), t => t.GetProperty("name").GetString() == "note");
        var roles = note.GetProperty("roles").EnumerateArray().Select(r => r.GetString()).ToList();
        Assert.Contains("demo", roles);
        Assert.Contains("scribe", roles);

        var policies = await Json(await c.GetAsync("/api/v1/policies"));
        var ids = policies.GetProperty("rules").EnumerateArray().Select(r => r.GetProperty("id").GetString()).ToList();
        // demo-allow-note does not appear in the agents file written above, so it comes from the
        // host itself, alongside the file's policy.
        Assert.Contains("demo-allow-note", ids);
        Assert.Contains("scribe-note-needs-approval", ids);

        Assert.Equal(JsonValueKind.Array, (await Json(await c.GetAsync("/api/v1/skills"))).ValueKind);
        Assert.Equal(JsonValueKind.Array, (await Json(await c.GetAsync("/api/v1/connections"))).ValueKind);
    }
}
