/*
 * Exercises the platform's persistence against a real database: a SQLite file in a temporary
 * directory, or a fresh PostgreSQL database on the server named by AGENTPLATFORM_TEST_POSTGRES.
 * TestDb builds the services or a DbContext for that database and deletes both the database and
 * the directory on dispose. PersistentApi hosts the real program through WebApplicationFactory,
 * with an agents file declaring a scribe whose notes need approval and with two API keys. The
 * tests round-trip each store, restart the program over the same database, check readiness,
 * upgrade an old SQLite schema and run two workers against one PostgreSQL database.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using AgentPlatform.Abstractions;
using AgentPlatform.Application.Skills;
using AgentPlatform.Infrastructure.Coordination;
using AgentPlatform.Infrastructure.DependencyInjection;
using AgentPlatform.Infrastructure.Hosting;
using AgentPlatform.Infrastructure.Persistence;
using AgentPlatform.Orchestration;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace AgentPlatform.Tests;

// A test's database: a SQLite file, or one on the PostgreSQL server AGENTPLATFORM_TEST_POSTGRES names.
public sealed record TestDb(PersistenceMode Mode, string ConnectionString, string Dir) : IAsyncDisposable
{
    /// <summary>
    /// Returns null for a PostgreSQL case when no server is configured, so the test returns early.
    /// When the CI variable is set, the assert fails instead of letting the case pass silently.
    /// </summary>
    public static TestDb? Create(string mode)
    {
        var server = Environment.GetEnvironmentVariable("AGENTPLATFORM_TEST_POSTGRES");
        Assert.False(mode != "Sqlite" && server is null && Environment.GetEnvironmentVariable("CI") is { Length: > 0 }, "AGENTPLATFORM_TEST_POSTGRES is unset on CI");
        // Both modes get a temporary directory, because PersistentApi writes its agents file there
        // even when the data lives on the server.
        var dir = mode == "Sqlite" || server is not null ? Directory.CreateTempSubdirectory("ap-").FullName : null;
        // Each PostgreSQL test gets its own database, named with a dash-free GUID, so tests never
        // share tables.
        return dir is null ? null : mode == "Sqlite" ? new(PersistenceMode.Sqlite, $"Data Source={Path.Combine(dir, "ap.db")}", dir)
            : new(PersistenceMode.Postgres, new NpgsqlConnectionStringBuilder(server) { Database = "ap_" + Guid.NewGuid().ToString("N") }.ConnectionString, dir);
    }

    /// <summary>
    /// Registers a developer skill named echo that returns its input unchanged, with one allowed
    /// network host. The round-trip test checks that host after loading the skill from the store.
    /// </summary>
    public ServiceProvider Services(bool distributed = false) => new ServiceCollection().AddLogging()
        .AddDeveloperSkill(new DeveloperSkill { Name = "echo", Description = "", Execute = (x, _) => Task.FromResult(x), Permissions = new([], new HashSet<string> { "example.org" }) })
        .AddAgentPlatform(o => { o.Persistence = Mode; o.ConnectionString = ConnectionString; o.DistributedCoordination = distributed; })
        .BuildServiceProvider();

    public AgentPlatformDbContext Context()
    {
        var b = new DbContextOptionsBuilder<AgentPlatformDbContext>();
        // Builds a context outside dependency injection, picking the EF provider from Mode.
        return new(Mode == PersistenceMode.Sqlite ? b.UseSqlite(ConnectionString).Options : b.UseNpgsql(ConnectionString).Options);
    }

    public async ValueTask DisposeAsync()
    {
        // Npgsql errors while dropping the database are ignored, so the directory is still
        // deleted.
        await using (var db = Context()) try { await db.Database.EnsureDeletedAsync(); } catch (NpgsqlException) { } // cleanup only
        Directory.Delete(Dir, recursive: true);
    }
}

// The real program over a test database, with a declared `scribe` whose notes need approval.
public sealed class PersistentApi(TestDb db, bool distributed = false, IStructuredModelClient? model = null) : WebApplicationFactory<Program>
{
    protected override void ConfigureWebHost(IWebHostBuilder b)
    {
        // A model given by the test replaces the program's own model client.
        if (model is not null) b.ConfigureTestServices(s => s.AddSingleton(model));
        // The scribe may use only the note tool, and its policy requires approval for note actions
        // on notes resources up to the reversibleWrite tier.
        var agents = Path.Combine(db.Dir, "agents.json");
        File.WriteAllText(agents, """
            {"agents":[{"role":"scribe","objective":"Record notes.","allowedTools":["note"]}],"policies":[{"id":"scribe-approval",
             "effect":"requireApproval","role":"scribe","action":"note:*","resource":"notes/*","maxTier":"reversibleWrite"}]}
            """);
        b.UseSetting("ConnectionStrings:AgentPlatform", db.ConnectionString);
        // All settings go under the AgentPlatform section. The permit limit of 10000 keeps the
        // polling helpers from being rate-limited, op-key maps to operator and ap-key maps to
        // approver.
        foreach (var (key, value) in new[] { ("Persistence", $"{db.Mode}"), ("DistributedCoordination", $"{distributed}"), ("AgentsFile", agents),
                     ("RateLimit:PermitLimit", "10000"), ("ApiKeys:op-key:0", "operator"), ("ApiKeys:ap-key:0", "approver") })
            b.UseSetting("AgentPlatform:" + key, value);
    }

    public HttpClient Client(string key = "op-key")
    {
        // Each client carries the X-Api-Key header and defaults to the operator key. The approval
        // calls pass ap-key instead.
        var client = CreateClient();
        client.DefaultRequestHeaders.Add("X-Api-Key", key);
        return client;
    }
}

public sealed class PersistenceTests
{
    /// <summary>
    /// The tests submit to Demo for tasks that run to completion and to Scribe for tasks that park
    /// for approval.
    /// </summary>
    private const string Demo = "0e57a9d0-0000-4000-8000-000000000001", Scribe = "7b9b6b46-95a3-5898-be3c-f335cc1bac59";
    private static readonly CancellationToken Ct = CancellationToken.None;

    /// <summary>
    /// The task goes to the seeded demo agent, so stores that check the agent can find it.
    /// </summary>
    private static AgentTask NewTask(string goal = "note") => new(TaskId.New(), DemoSeeder.DemoAgentId, AgentGoal.Simple(goal), null, DateTimeOffset.UtcNow);

    [Theory, InlineData("Sqlite"), InlineData("Postgres")]
    public async Task Ef_stores_round_trip(string mode)
    {
        await using var db = TestDb.Create(mode);
        // A null TestDb means no PostgreSQL server is configured, and the case ends without
        // asserting.
        if (db is null) return;
        await using var sp = db.Services();
        // The following lines read the demo charter and the echo skill, so they rely on this step
        // having created the schema and seeded both.
        await sp.InitializePlatformAsync();
        await using var scope = sp.CreateAsyncScope();
        T Get<T>() where T : notnull => scope.ServiceProvider.GetRequiredService<T>();

        Assert.Equal(DemoSeeder.DemoCharter.AllowedTools, (await Get<ICharterStore>().GetAsync(DemoSeeder.DemoAgentId, Ct))!.AllowedTools);
        Assert.Equal(["example.org"], (await Get<ISkillStore>().GetByNameAsync("echo", null, Ct))!.Permissions.AllowedNetworkHosts);

        var lifecycle = Get<ITaskLifecycleStore>();
        var task = NewTask("trip") with { IdempotencyKey = "key-1", TenantId = "a", DataPlacement = DataPlacement.LocalOnly, BudgetCeiling = ResourceBudget.Default };
        await lifecycle.UpsertAsync(task, AgentTaskStatus.Pending, Ct);
        var back = (await lifecycle.GetAsync(task.Id, Ct))!;
        // Both sides are serialized with the platform's JSON options, and CreatedAt is taken from
        // the stored copy, so every field except the timestamp must survive the round trip.
        Assert.Equal(JsonSerializer.Serialize(task with { CreatedAt = back.CreatedAt }, PlatformJson.Standard), JsonSerializer.Serialize(back, PlatformJson.Standard));
        Assert.Equal(task.Id, await lifecycle.FindByIdempotencyKeyAsync(task.AssignedAgent, "key-1", Ct));
        // The tuple is evaluated left to right, so the increments return 1 and then 2.
        Assert.Equal((1, 2), (await lifecycle.IncrementAttemptsAsync(task.Id, Ct), await lifecycle.IncrementAttemptsAsync(task.Id, Ct)));
        // Every status is stored and read back. Only Pending, Running, Blocked and
        // AwaitingApproval count as resumable.
        foreach (var status in Enum.GetValues<AgentTaskStatus>())
        {
            await lifecycle.SetStatusAsync(task.Id, status, Ct);
            Assert.Equal(status, await lifecycle.GetStatusAsync(task.Id, Ct));
            // In flight: what the orchestrator stores before a run ends.
            Assert.Equal(status is AgentTaskStatus.Pending or AgentTaskStatus.Running or AgentTaskStatus.Blocked or AgentTaskStatus.AwaitingApproval,
                (await lifecycle.GetResumableAsync(Ct)).Any(t => t.Id == task.Id));
        }

        var (at, agent) = (DateTimeOffset.UtcNow, task.AssignedAgent);
        TaskTransitionKind[] kinds = [TaskTransitionKind.Started, TaskTransitionKind.ActionSelected, TaskTransitionKind.Finished];
        foreach (var kind in kinds) await Get<ITaskTransitionStore>().AppendAsync(new(task.Id, kind, at, ""), Ct);
        var transitions = await Get<ITaskTransitionStore>().GetAsync(task.Id, Ct);
        // Transitions come back in the order they were appended.
        Assert.Equal(kinds, transitions.Select(t => t.Kind));
        await Get<IAuditLog>().AppendAsync(new(Guid.NewGuid(), at, AuditCategory.Approval, task.Id, agent, "note", "Allowed", ""), Ct);
        Assert.Equal("Allowed", Assert.Single(await Get<IAuditLog>().GetForTaskAsync(task.Id, Ct)).Outcome);

        var (checkpoints, state) = (Get<ICheckpointStore>(), AgentState.Initial(agent, task.Id, at));
        await checkpoints.SaveAsync(state with { Version = 1 }, Ct);
        await checkpoints.SaveAsync(state with { Version = 2, StepCount = 3 }, Ct);
        // A second save of version 2 is refused as a conflict, and the latest checkpoint keeps the
        // step count of 3 from the first version 2.
        await Assert.ThrowsAsync<CheckpointConflictException>(() => checkpoints.SaveAsync(state with { Version = 2 }, Ct));
        Assert.Equal(3, (await checkpoints.GetLatestAsync(task.Id, Ct))!.StepCount);

        var (approvals, proposal) = (Get<IApprovalService>(), ProposalId.New());
        var risk = new RiskAssessment(0.5, RiskTier.ReversibleWrite, false, true, false, false, []);
        var request = await approvals.RequestAsync(task.Id, agent, proposal, "note", risk, "digest", Ct);
        Assert.Equal((request.Id, request.Id), ((await approvals.GetPendingAsync(Ct)).Single().Id, (await approvals.FindByProposalAsync(proposal, Ct))!.Id));
        // The first decision succeeds, and a second decision on the same request is rejected,
        // leaving it Approved and no longer pending.
        Assert.True((await approvals.DecideAsync(request.Id, true, "me", null, Ct)).IsSuccess);
        Assert.False((await approvals.DecideAsync(request.Id, false, "me", null, Ct)).IsSuccess);
        Assert.Equal(ApprovalStatus.Approved, (await approvals.GetAsync(request.Id, Ct))!.Status);
        Assert.Empty(await approvals.GetPendingAsync(Ct));

        var artifact = await Get<IArtifactStore>().PutAsync("abc"u8.ToArray(), "x/y", null, Ct);
        Assert.Equal("abc"u8.ToArray(), (await Get<IArtifactStore>().GetAsync(artifact.Id, Ct))!.Value.ToArray());
        var result = new ToolExecutionResult(proposal, "note", true, JsonDocument.Parse("1").RootElement, null, null, TimeSpan.Zero, null, TrustLevel.AgentObservation);
        // Recording the same proposal twice stores one row, and reading it back gives the output
        // value 1.
        for (var i = 0; i < 2; i++) await Get<IToolExecutionStore>().RecordAsync(task.Id, agent, result, Ct); // idempotent
        Assert.Equal(1, (await Get<IToolExecutionStore>().GetAsync(proposal, Ct))!.Output!.Value.GetInt32());
        // A save that fails for another reason than a duplicate (here, a read-only database) is not taken as recorded.
        var readOnly = new DbContextOptionsBuilder<AgentPlatformDbContext>();
        // SQLite opens with Mode=ReadOnly, while PostgreSQL sets read-only as the default
        // transaction mode. A new proposal id keeps the row from being a duplicate, so the failure
        // must come from the read-only database and surface as DbUpdateException.
        await using (var context = new AgentPlatformDbContext(db.Mode == PersistenceMode.Sqlite
            ? readOnly.UseSqlite(db.ConnectionString + ";Mode=ReadOnly").Options
            : readOnly.UseNpgsql(new NpgsqlConnectionStringBuilder(db.ConnectionString) { Options = "-c default_transaction_read_only=on" }.ConnectionString).Options))
            await Assert.ThrowsAsync<DbUpdateException>(() => new EfToolExecutionStore(context).RecordAsync(task.Id, agent, result with { ProposalId = ProposalId.New() }, Ct));
        await Get<ITrajectoryRecorder>().RecordAsync(new(task.Id, agent, 1, TrajectoryEventKind.Decision, at, "{}"), Ct);
        // The trajectory event comes back with the step number it was recorded with.
        Assert.Equal(1, Assert.Single(await Get<ITrajectoryRecorder>().GetAsync(task.Id, Ct)).Step);
    }

    /// <summary>
    /// PostgreSQL runs both with and without distributed coordination. SQLite runs only without it.
    /// </summary>
    [Theory, InlineData("Sqlite", false), InlineData("Postgres", false), InlineData("Postgres", true)]
    public async Task The_task_journey_survives_a_restart(string mode, bool distributed)
    {
        await using var db = TestDb.Create(mode);
        if (db is null) return;
        Guid done, parked, cancelled;
        List<string> history;
        // First life of the program. Its ids and transition history are kept for checks after the
        // restart.
        await using (var api = new PersistentApi(db, distributed))
        {
            var c = api.Client();
            // Key k1 is reused after the restart to check idempotency across program lives.
            done = await SubmitAsync(c, Demo, "k1");
            Assert.Equal("Completed", await WaitAsync(c, done, "Completed"));
            history = await Kinds(c, done);
            Assert.Equal("Finished", history[^1]);
            Assert.NotEmpty((await Json(await c.GetAsync($"/api/v1/tasks/{done}/audit"))).EnumerateArray());
            // A scribe task needs approval for its note, so it parks instead of completing.
            parked = await SubmitAsync(c, Scribe);
            Assert.Equal("AwaitingApproval", await WaitAsync(c, parked, "AwaitingApproval"));
            // The scripted model's replies alternate note, finish: a demo task takes the finish so the next scribe parks.
            Assert.Equal("Completed", await WaitAsync(c, await SubmitAsync(c, Demo), "Completed"));
            // A second parked task is cancelled while awaiting approval, to check that
            // cancellation survives the restart.
            cancelled = await SubmitAsync(c, Scribe);
            Assert.Equal("AwaitingApproval", await WaitAsync(c, cancelled, "AwaitingApproval"));
            await Json(await c.PostAsync($"/api/v1/tasks/{cancelled}/cancel", null));
            Assert.Equal("Cancelled", await WaitAsync(c, cancelled, "Cancelled"));
        }

        // Written straight to the store as Running between the two program lives, as a task left
        // behind by a crash.
        var running = NewTask(); // crashed mid-run
        await using (var sp = db.Services(distributed))
        await using (var scope = sp.CreateAsyncScope())
            await scope.ServiceProvider.GetRequiredService<ITaskLifecycleStore>().UpsertAsync(running, AgentTaskStatus.Running, Ct);

        await using (var api = new PersistentApi(db, distributed))
        {
            var c = api.Client();
            // With no wanted status, WaitAsync returns as soon as the task can be read.
            Assert.Equal("Completed", await WaitAsync(c, done));
            // The restart added no transitions to a task that had already finished.
            Assert.Equal(history, await Kinds(c, done));
            await Json(await c.GetAsync($"/api/v1/tasks/{done}/state"));
            // A new submission reusing k1 is answered 202 with status "duplicate" and the first
            // task's id.
            var again = await Json(await c.PostAsJsonAsync("/api/v1/tasks", new { agentId = Demo, goalDescription = "again", idempotencyKey = "k1" }), HttpStatusCode.Accepted);
            Assert.Equal(("duplicate", done), (again.GetProperty("status").GetString(), again.GetProperty("taskId").GetGuid()));
            Assert.Equal("Cancelled", await WaitAsync(c, cancelled));
            // The task left Running is picked up at start and runs to completion.
            Assert.Equal("Completed", await WaitAsync(c, running.Id.Value, "Completed"));

            // The parked task is still waiting, and its approval can be found in the list by task
            // id.
            Assert.Equal("AwaitingApproval", await WaitAsync(c, parked, "AwaitingApproval"));
            var approval = Assert.Single((await Json(await c.GetAsync("/api/v1/approvals"))).EnumerateArray(), a => a.GetProperty("taskId").GetGuid() == parked);
            await Json(await api.Client("ap-key").PostAsJsonAsync($"/api/v1/approvals/{approval.GetProperty("approvalId")}", new { approved = true }));
            // Polls for up to about 30 seconds, 300 tries at 100 ms each, until the approved note
            // has run.
            for (var i = 0; i < 300 && !(await Kinds(c, parked)).Contains("ToolCompleted"); i++) await Task.Delay(100);
            Assert.Contains("ToolCompleted", await Kinds(c, parked));
        }
    }

    [Fact]
    public async Task A_task_running_at_a_normal_stop_completes_after_the_next_start()
    {
        // A SQLite TestDb is never null, hence the null-forgiving operator.
        await using var db = TestDb.Create("Sqlite")!;
        var stalling = new StallingModel();
        Guid task;
        await using (var api = new PersistentApi(db, model: stalling))
        {
            task = await SubmitAsync(api.Client(), Demo);
            // Once the model has been called, the task is mid-run when the program is disposed.
            await stalling.Called.Task.WaitAsync(TimeSpan.FromSeconds(30));
        } // disposing stops the program as SIGTERM does

        // The second program uses its own model, so the task can finish.
        await using (var api = new PersistentApi(db))
        {
            var c = api.Client();
            Assert.Equal("Completed", await WaitAsync(c, task, "Completed"));
            // Stopping the program did not record the running task as cancelled.
            Assert.DoesNotContain("Cancelled", await Kinds(c, task));
        }
    }

    [Fact]
    public async Task A_parked_action_counts_once_and_is_resolved_only_once_decided()
    {
        await using var db = TestDb.Create("Sqlite")!;
        // One model instance is shared by both program lives, so its note-then-finish sequence
        // continues across the restart.
        var model = new NoteModel(); // one note, then finish, across both starts
        Guid task;
        await using (var api = new PersistentApi(db, model: model))
        {
            task = await SubmitAsync(api.Client(), Scribe);
            Assert.Equal("AwaitingApproval", await WaitAsync(api.Client(), task, "AwaitingApproval"));
        }

        await using (var api = new PersistentApi(db, model: model))
        {
            var c = api.Client();
            // The start resumes the parked task while its approval is pending: the gateway checks it again and it parks.
            for (var i = 0; i < 300 && (await Kinds(c, task)).Count(k => k == "PolicyEvaluated") < 2; i++) await Task.Delay(100);
            Assert.Equal("AwaitingApproval", await WaitAsync(c, task, "AwaitingApproval"));
            // A pending approval has not been resolved, even though the action was checked a
            // second time.
            Assert.DoesNotContain("ApprovalResolved", await Kinds(c, task));
            var approval = Assert.Single((await Json(await c.GetAsync("/api/v1/approvals"))).EnumerateArray(), a => a.GetProperty("taskId").GetGuid() == task);
            await Json(await api.Client("ap-key").PostAsJsonAsync($"/api/v1/approvals/{approval.GetProperty("approvalId")}", new { approved = true }));
            Assert.Equal("Completed", await WaitAsync(c, task, "Completed"));
            // After the approval, exactly one resolution is logged and the task state counts one
            // tool call.
            Assert.Single(await Kinds(c, task), k => k == "ApprovalResolved");
            Assert.Equal(1, (await Json(await c.GetAsync($"/api/v1/tasks/{task}/state"))).GetProperty("toolCalls").GetInt32());
        }
    }

    [Theory, InlineData("Sqlite"), InlineData("Postgres")]
    public async Task Readiness_answers_503_while_the_database_is_unreachable(string mode)
    {
        await using var db = TestDb.Create(mode);
        if (db is null) return;
        await using var api = new PersistentApi(db);
        // The client carries no API key, so the health endpoint is reached without one.
        var c = api.CreateClient();
        async Task<HttpStatusCode> Ready() => (await c.GetAsync("/health/ready")).StatusCode;
        Assert.Equal(HttpStatusCode.OK, await Ready());
        // Dropping the database turns readiness to 503, and recreating the schema brings it back
        // to 200 on the same running program.
        await using (var ctx = db.Context()) await ctx.Database.EnsureDeletedAsync();
        Assert.Equal(HttpStatusCode.ServiceUnavailable, await Ready());
        await using (var ctx = db.Context()) await ctx.Database.EnsureCreatedAsync();
        Assert.Equal(HttpStatusCode.OK, await Ready());
    }

    [Fact]
    public async Task Schema_upgrade_brings_an_old_sqlite_file_up_to_the_current_columns()
    {
        // Columns added since the older schema. Lines mentioning them are removed from today's
        // create script.
        string[] added = ["TenantId", "DataPlacement", "BudgetCeilingJson"];
        await using var db = TestDb.Create("Sqlite")!;
        var old = NewTask("old");
        await using (var ctx = db.Context())
        {
            // An older build's file: today's schema less the columns added since, and a task.
            var lines = ctx.Database.GenerateCreateScript().Split('\n').Where(l => !added.Any(c => l.Contains($"\"{c}\"")));
            // Removing the last column line of a table leaves a comma before the closing ");", and
            // the regex deletes that comma.
            await ctx.Database.ExecuteSqlRawAsync(Regex.Replace(string.Join('\n', lines), @",(\s*\);)", "$1"));
            // The insert names only columns that the older file has.
            var (id, agent, goal, at) = (old.Id.Value, old.AssignedAgent.Value, JsonSerializer.Serialize(old.Goal, PlatformJson.Standard), old.CreatedAt);
            await ctx.Database.ExecuteSqlAsync($"""
                INSERT INTO "Tasks" ("Id", "AssignedAgent", "Status", "GoalJson", "CreatedAt", "UpdatedAt", "Attempts")
                VALUES ({id}, {agent}, 'Pending', {goal}, {at}, {at}, 0)
                """);
        }

        await using var sp = db.Services();
        // Initialization brings the old file's schema up to date before the stores are used.
        await sp.InitializePlatformAsync();
        await using (var ctx = db.Context())
        {
            // The Tasks table now has every added column.
            Assert.Superset(added.ToHashSet(), (await Columns(ctx)).ToHashSet());
            await SchemaUpgrader.UpgradeAsync(ctx, Ct); // a rerun changes nothing
        }
        await using var scope = sp.CreateAsyncScope();
        var lifecycle = scope.ServiceProvider.GetRequiredService<ITaskLifecycleStore>();
        var back = (await lifecycle.GetAsync(old.Id, Ct))!;
        // The old row still reads back after the upgrade, with a null tenant.
        Assert.Equal(("old", null), (back.Goal.Description, back.TenantId));
        var task = NewTask() with { TenantId = "t" };
        await lifecycle.UpsertAsync(task, AgentTaskStatus.Pending, Ct);
        // New tasks can store and read the tenant column.
        Assert.Equal("t", (await lifecycle.GetAsync(task.Id, Ct))!.TenantId);
    }

    [Fact]
    public async Task Two_workers_on_postgres_run_each_task_once_and_lock_with_advisory_locks()
    {
        await using var db = TestDb.Create("Postgres");
        if (db is null) return;
        var running = NewTask();
        // Two independent providers on one database act as two worker nodes.
        await using (var one = db.Services(distributed: true))
        await using (var two = db.Services(distributed: true))
        {
            // Only the first node initializes, and the second relies on the schema it created.
            await one.InitializePlatformAsync();
            await using (var scope = one.CreateAsyncScope())
                await scope.ServiceProvider.GetRequiredService<ITaskLifecycleStore>().UpsertAsync(running, AgentTaskStatus.Running, Ct);

            // With distributed coordination, the lock service must be the PostgreSQL advisory one.
            // It returns a handle when the lock is taken and null when another node holds it.
            Task<IAsyncDisposable?> LockAsync(IServiceProvider node) =>
                Assert.IsType<PostgresAdvisoryLockService>(node.GetRequiredService<IResourceLockService>()).TryAcquireAsync("notes/demo", TaskId.New(), Ct);
            var held = Assert.IsAssignableFrom<IAsyncDisposable>(await LockAsync(one));
            // While node one holds the lock, node two is refused, and exactly one advisory lock
            // appears in pg_locks.
            Assert.Null(await LockAsync(two));
            Assert.Equal(1L, await AdvisoryLocksAsync(db));
            await held.DisposeAsync();
            // Disposing the handle releases the lock in the database, after which node two can
            // take it.
            Assert.Equal(0L, await AdvisoryLocksAsync(db));
            await using (var next = await LockAsync(two)) Assert.NotNull(next);

            var queue = Assert.IsType<PostgresTaskQueue>(one.GetRequiredService<ITaskQueue>());
            // Thirty tasks are enqueued through node one and drained by both nodes at once.
            var tasks = Enumerable.Range(0, 30).Select(_ => NewTask()).ToList();
            foreach (var t in tasks) await queue.EnqueueAsync(t, Ct);
            var claims = new ConcurrentBag<Guid>();
            using var drained = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            async Task ClaimAsync(ITaskQueue q)
            {
                // The loop ends when DequeueAsync yields null. The token is cancelled once the
                // claim count reaches the number of tasks.
                while (await q.DequeueAsync(drained.Token) is { } t)
                {
                    claims.Add(t.Id.Value);
                    if (claims.Count == tasks.Count) drained.Cancel();
                }
            }
            await Task.WhenAll(ClaimAsync(queue), ClaimAsync(two.GetRequiredService<ITaskQueue>()));
            // The sorted claims equal the sorted ids, so no task was claimed twice and none was
            // lost.
            Assert.Equal(tasks.Select(t => t.Id.Value).Order(), claims.Order());
        }

        // Two programs resume the crashed task at once and share new work.
        await using var a = new PersistentApi(db, distributed: true);
        await using var b = new PersistentApi(db, distributed: true);
        // The clients are created in parallel, which starts both programs at about the same time,
        // so both may try to resume the crashed task.
        var clients = await Task.WhenAll(Task.Run(() => a.Client()), Task.Run(() => b.Client()));
        var ids = new List<Guid> { running.Id.Value };
        // New tasks alternate between the two programs.
        for (var i = 0; i < 6; i++) ids.Add(await SubmitAsync(clients[i % 2], Demo));
        foreach (var id in ids) Assert.Equal("Completed", await WaitAsync(clients[0], id, "Completed"));
        await Task.Delay(2000); // its second delivery is claimed by now
        // Each task, the resumed one included, was started exactly once across both programs.
        foreach (var id in ids) Assert.Single(await Kinds(clients[1], id), k => k == "Started");
    }

    // Session advisory locks held on the key of `notes/demo` in the test database.
    private static async Task<long> AdvisoryLocksAsync(TestDb db)
    {
        // Counts advisory locks in the current database whose 64-bit key, rebuilt from classid as
        // the high half and objid as the low half, equals the key derived for notes/demo. objsubid
        // 1 selects locks taken with a single bigint key.
        await using var connection = new NpgsqlConnection(db.ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand("SELECT count(*) FROM pg_locks WHERE locktype = 'advisory' AND objsubid = 1 AND " +
            "((classid::bigint << 32) | objid::bigint) = @key AND database = (SELECT oid FROM pg_database WHERE datname = current_database())", connection);
        command.Parameters.AddWithValue("key", PostgresAdvisoryLockService.DeriveKey("notes/demo"));
        return (long)(await command.ExecuteScalarAsync())!;
    }

    private static Task<List<string>> Columns(AgentPlatformDbContext ctx) =>
        ctx.Database.SqlQueryRaw<string>("SELECT name AS \"Value\" FROM pragma_table_info('Tasks')").ToListAsync();

    private static async Task<JsonElement> Json(HttpResponseMessage r, HttpStatusCode expected = HttpStatusCode.OK)
    {
        // The body is read first, so a failed status assert can show the URI, status code and
        // body.
        var body = await r.Content.ReadAsStringAsync();
        Assert.True(r.StatusCode == expected, $"{r.RequestMessage?.RequestUri}: {(int)r.StatusCode} {body}");
        // An empty body yields a default element. Clone gives an element that no longer depends on
        // the parsed document.
        return body.Length == 0 ? default : JsonDocument.Parse(body).RootElement.Clone();
    }

    /// <summary>
    /// Every submission uses the same goal text. The id comes from the 202 response.
    /// </summary>
    private static async Task<Guid> SubmitAsync(HttpClient c, string agent, string? key = null) =>
        (await Json(await c.PostAsJsonAsync("/api/v1/tasks", new { agentId = agent, goalDescription = "record a note", idempotencyKey = key }), HttpStatusCode.Accepted))
            .GetProperty("taskId").GetGuid();

    /// <summary>
    /// Returns the task's transition kinds in the order the endpoint lists them.
    /// </summary>
    private static async Task<List<string>> Kinds(HttpClient c, Guid task) =>
        (await Json(await c.GetAsync($"/api/v1/tasks/{task}/transitions"))).EnumerateArray().Select(t => t.GetProperty("kind").GetString()!).ToList();

    // Polls the task's status until it is one of `wanted` (with none, until the task exists).
    private static async Task<string> WaitAsync(HttpClient c, Guid task, params string[] wanted)
    {
        // A non-200 reply is retried, since a just-submitted task may not be readable yet. On
        // timeout, a message with the last seen status is returned, so a failed assert shows it.
        var status = "";
        for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline; await Task.Delay(50))
        {
            var r = await c.GetAsync($"/api/v1/tasks/{task}");
            if (r.StatusCode != HttpStatusCode.OK) continue;
            status = (await Json(r)).GetProperty("status").GetString()!;
            if (wanted.Length == 0 || wanted.Contains(status)) return status;
        }
        return $"timed out at '{status}'";
    }
}

/// <summary>A model whose every call waits until the program stops it.</summary>
file sealed class StallingModel : IStructuredModelClient
{
    /// <summary>
    /// Set on the first call, letting the test wait until a task is mid-run.
    /// </summary>
    public TaskCompletionSource Called { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public async Task<StructuredModelResponse<T>> GenerateAsync<T>(ModelRequest request, CancellationToken ct) where T : class
    {
        Called.TrySetResult();
        // The delay ends only when the program cancels the token, and it then throws. The final
        // throw only satisfies the return type.
        await Task.Delay(Timeout.Infinite, ct);
        throw new OperationCanceledException(ct);
    }
}
