/*
 * Integration tests start the web program in-process through WebApplicationFactory, with settings
 * pointing at JSON files written into a per-test temp directory. They then drive tools through the
 * agent action gateway as one fixed agent role. Each test first looks for npm-installed MCP server
 * scripts and, for the database tests, a PostgreSQL connection string, and returns early when one
 * is absent. ActAsync wraps a tool call in an Act decision, and approves it over the HTTP API and
 * proposes again when the gateway holds it. TextAsync and JsonAsync add a success check and JSON
 * parsing on top. Dispose runs the registered cleanups in reverse, drops the created databases and
 * deletes the temp directory.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using AgentPlatform.Abstractions;
using AgentPlatform.Infrastructure.Declarative;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace AgentPlatform.Tests;

/// <summary>
/// The program with MCP servers, database connections and records files, against real MCP servers
/// from npm (.ci/run installs them in .ci/node_modules) and the PostgreSQL AGENTPLATFORM_TEST_POSTGRES
/// names. Missing, they fail a test on CI; elsewhere it does nothing.
/// </summary>
public sealed class McpServersTests : IDisposable
{
    /// <summary>
    /// Used both for the agent in the agents file and for the deterministic agent id in ActAsync,
    /// so the agent that proposes actions is the one the file allows.
    /// </summary>
    private const string Role = "mcp-user";
    /// <summary>
    /// xUnit builds a new instance for each test, so every test writes its JSON files into its own
    /// directory even though the file names repeat.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("mcp-servers-tests-").FullName;
    /// <summary>
    /// Holds the app factory's Dispose and the kill of the HTTP server process, in the order they
    /// were added.
    /// </summary>
    private readonly List<Action> _cleanup = [];
    /// <summary>
    /// Filled by ConnectionsAsync; Dispose connects through _postgres to drop these.
    /// </summary>
    private readonly List<string> _databases = [];
    /// <summary>
    /// Set only in ConnectionsAsync, before any database name is added, so Dispose has it whenever
    /// _databases is non-empty.
    /// </summary>
    private string? _postgres;
    /// <summary>
    /// Assigned by StartProgram; ActAsync, Client and the artifact lookup must run after it.
    /// </summary>
    private WebApplicationFactory<Program> _app = null!;

    public void Dispose()
    {
        // In the first test the HTTP server starts before the program, so reversing disposes the
        // program first and kills the server after.
        foreach (var cleanup in Enumerable.Reverse(_cleanup)) cleanup();
        if (_databases.Count > 0)
        {
            using var admin = new NpgsqlConnection(_postgres);
            admin.Open();
            // Each name is added before its CREATE runs, so IF EXISTS covers a creation that
            // failed; FORCE drops the database even when sessions are still open on it.
            foreach (var name in _databases) new NpgsqlCommand($"DROP DATABASE IF EXISTS {name} WITH (FORCE)", admin).ExecuteNonQuery();
        }
        // A directory that can't be removed yet is left behind rather than failing the test.
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public async Task Servers_file_imports_stdio_and_http_servers_whose_tools_run_through_the_gateway()
    {
        // On CI, Missing has already failed the assertion; elsewhere the test passes without doing
        // anything.
        if (Server("server-everything") is not { } everything || Server("server-filesystem") is not { } files) return;
        // Started before the program so the everything-http entry can connect when the program
        // starts.
        var port = await StartHttpServerAsync(everything);
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "files")).FullName;
        File.WriteAllText(Path.Combine(folder, "hello.txt"), "hello from files");
        // Set before the program starts so ${env:MCP_TESTS_GREETING} in the everything entry's env
        // block resolves; get-env must later show the value.
        Environment.SetEnvironmentVariable("MCP_TESTS_GREETING", "greeting-from-env");
        // Seven entries exercise a prefix with include and per-tool overrides, a 10-second
        // timeout, an HTTP url, a tool flagged as a change, a pin that requirePins enforces, a
        // command that cannot start, and a disabled entry whose url names an unset variable.
        StartProgram(("McpServersFile", Write("mcp-servers.json", new
        {
            servers = new object[]
            {
                new { name = "everything", command = "node", args = new[] { everything, "stdio" }, prefix = "ev.",
                    include = new[] { "echo", "get-sum", "get-env", "get-resource-reference" }, env = new { GREETING = "${env:MCP_TESTS_GREETING}" },
                    defaultOperation = "read", defaultRiskTier = "readOnly",
                    tools = new Dictionary<string, object> { ["get-sum"] = new { operation = "simulate", riskTier = "cognitiveOnly" } } },
                new { name = "slow", command = "node", args = new[] { everything, "stdio" }, include = new[] { "trigger-long-running-operation" }, timeoutSeconds = 10 },
                new { name = "everything-http", url = $"http://127.0.0.1:{port}/mcp", include = new[] { "echo" } },
                new { name = "files", command = "node", args = new[] { files, folder }, include = new[] { "read_text_file", "write_file" },
                    tools = new { write_file = new { change = true } } },
                new { name = "pinned", command = "node", args = new[] { everything, "stdio" }, include = new[] { "echo" }, requirePins = true, pins = new { echo = "sha256:00" } },
                new { name = "broken", command = Path.Combine(_dir, "no-such-server") },
                new { name = "off", enabled = false, url = "${env:MCP_TESTS_UNSET}" },
            },
        })), ("AgentsFile", Agents("ev.echo", "ev.get-env", "ev.get-resource-reference", "mcp.slow.trigger-long-running-operation",
            "mcp.everything-http.echo", "mcp.files.read_text_file")));
        // StartProgram maps op-key to the operator role.
        var client = Client("op-key");
        var connections = await client.GetFromJsonAsync<JsonElement>("/api/v1/connections");
        // Names are sorted before joining, so the comparison does not depend on the order in which
        // a server reports its tools.
        static string List(JsonElement c, string p) => string.Join(",", c.GetProperty(p).EnumerateArray().Select(t => t.GetString()).Order());
        // Each entry reads name, transport, state, tools, then actions after the slash. For
        // example, write_file on files is flagged change, so it shows under actions and not tools.
        // ev.get-sum is listed although no agent is allowed it, because include alone imports it.
        // Failed and disabled connections list neither.
        string[] expected =
        [
            "everything stdio connected ev.echo,ev.get-env,ev.get-resource-reference,ev.get-sum/", "slow stdio connected mcp.slow.trigger-long-running-operation/",
            "everything-http http connected mcp.everything-http.echo/", "files stdio connected mcp.files.read_text_file/write_file",
            "pinned stdio failed /", "broken stdio failed /", "off http off /",
        ];
        // The expected order follows the order of entries in the servers file; on failure the raw
        // connections JSON is the message.
        Assert.True(expected.SequenceEqual(connections.EnumerateArray().Select(c =>
            $"{c.GetProperty("name")} {c.GetProperty("transport")} {c.GetProperty("state")} {List(c, "tools")}/{List(c, "actions")}")), connections.ToString());
        // Index 4 is the pinned entry.
        Assert.Contains("'echo' differs from its pin", connections[4].GetProperty("error").GetString());
        var sum = (await client.GetFromJsonAsync<JsonElement>("/api/v1/tools")).EnumerateArray().Single(t => t.GetProperty("name").GetString() == "ev.get-sum");
        // The per-tool entry for get-sum replaces the server's defaultOperation and
        // defaultRiskTier of read/readOnly.
        Assert.Equal("simulate/cognitiveOnly", $"{sum.GetProperty("operation")}/{sum.GetProperty("riskTier")}");

        // Imported tools run through the gateway under the agent's charter and the file's policy
        // (those left at the default tier, significantSharedWrite, after an approval).
        Assert.Contains("Echo: over stdio", await TextAsync("ev.echo", new { message = "over stdio" }));
        Assert.Contains("Echo: over http", await TextAsync("mcp.everything-http.echo", new { message = "over http" }));
        Assert.Contains("greeting-from-env", await TextAsync("ev.get-env", new { }));
        Assert.Contains("hello from files", await TextAsync("mcp.files.read_text_file", new { path = Path.Combine(folder, "hello.txt") }));
        // Asking for 60 seconds against the slow server's timeoutSeconds of 10 makes the call end
        // with a timeout, so ActAsync is used and no success is required.
        Assert.Contains("timeout", (await ActAsync("mcp.slow.trigger-long-running-operation", new { duration = 60, steps = 2 })).Summary);

        // An embedded resource lands in the artifact store.
        var reference = await JsonAsync("ev.get-resource-reference", new { resourceType = "Text", resourceId = 3 });
        // The artifact store is resolved from a scope of the program's own services.
        using var scope = _app.Services.CreateScope();
        // The id is the first artifact listed in the tool's JSON result; its bytes are read back
        // as UTF-8 text.
        var stored = await scope.ServiceProvider.GetRequiredService<IArtifactStore>().GetAsync(
            ArtifactId.From(reference.GetProperty("artifacts")[0].GetProperty("id").GetGuid()), default);
        Assert.Contains("Resource 3", Encoding.UTF8.GetString(stored!.Value.Span));
    }

    [Fact]
    public async Task Connections_file_gives_query_and_migration_tools_over_postgres_mcp_servers()
    {
        // Null means a server script or the connection string is missing.
        if (await ConnectionsAsync() is not { } connections) return;
        // Creates work/migrations and keeps its parent, work, as the toolkit root; the migration
        // file is later written under it and named relative to it.
        var work = Directory.CreateDirectory(Path.Combine(_dir, "work", "migrations")).Parent!.FullName;
        StartProgram(("DatabaseConnectionsFile", connections), ("Toolkit:Enabled", "true"),
            ("Toolkit:RootDir", work), ("AgentsFile", Agents("db-list-connections", "db-inspect-schema", "db-query", "db-explain",
                "db-plan-migration", "db-test-migration", "db-backup", "db-apply-migration")));

        // Only app declares migrations in the databases file.
        Assert.Contains("\"migrations\":true", await TextAsync("db-list-connections", new { }));
        // ref and app both point at the same new database, so rows seeded once are visible through
        // either connection.
        Assert.Contains("Widget", await TextAsync("db-query", new { connection = "ref", sql = "SELECT name FROM items ORDER BY id" }));
        Assert.Contains("Gadget", await TextAsync("db-query", new { connection = "app", sql = "SELECT name FROM items WHERE id = 2" }));
        Assert.Contains("status", await TextAsync("db-inspect-schema", new { connection = "ref", table = "items" }));
        Assert.Contains("Scan", await TextAsync("db-explain", new { connection = "ref", sql = "SELECT * FROM items" }));
        // The test expects db-query to refuse a DELETE even on app, whose server can write.
        Assert.False((await ActAsync("db-query", new { connection = "app", sql = "DELETE FROM items" })).Succeeded);

        // Plan, test on the scratch database, back up with pg_dump, apply.
        File.WriteAllText(Path.Combine(work, "migrations", "001.sql"), "CREATE TABLE labels (id int PRIMARY KEY, label text NOT NULL);\nINSERT INTO labels VALUES (1, 'first');\n");
        // The same step object, carrying the plan's digest, is passed to every later migration
        // call.
        var plan = await JsonAsync("db-plan-migration", new { connection = "app", file = "migrations/001.sql" });
        var step = new { connection = "app", file = "migrations/001.sql", digest = plan.GetProperty("digest").GetString() };
        // The order is enforced: apply is refused before a test, then refused again before a
        // backup, because app sets requireBackup.
        Assert.Contains("run db-test-migration first", (await ActAsync("db-apply-migration", step)).Summary);
        Assert.True((await JsonAsync("db-test-migration", step)).GetProperty("passed").GetBoolean());
        Assert.Contains("run db-backup first", (await ActAsync("db-apply-migration", step)).Summary);
        var backup = await JsonAsync("db-backup", new { connection = "app" });
        // backupDirectory "backups" in the databases file lands under _dir; the returned file name
        // is read there and must hold pg_dump output for items.
        Assert.Contains("CREATE TABLE public.items", File.ReadAllText(Path.Combine(_dir, "backups", backup.GetProperty("file").GetString()!)));
        await TextAsync("db-apply-migration", step);
        // Reading through ref, the read-only connection to the main database, shows the migration
        // reached main and not only scratch.
        Assert.Contains("first", await TextAsync("db-query", new { connection = "ref", sql = "SELECT label FROM labels" }));
    }

    [Fact]
    public async Task Records_and_change_tools_over_postgres_and_an_mcp_change_target()
    {
        // Needs the filesystem server as a change target and the PostgreSQL connections for
        // records.
        if (Server("server-filesystem") is not { } files || await ConnectionsAsync() is not { } connections) return;
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "files")).FullName;
        var ledger = Path.Combine(_dir, "changes.jsonl");
        // The records file maps entity item onto table items keyed by id, with name searchable,
        // only status writable, version as its version column, and history read from item_history
        // by item_id ordered by changed_at.
        StartProgram(("DatabaseConnectionsFile", connections), ("Toolkit:Enabled", "true"),
            ("McpServersFile", Write("mcp-servers.json", new { servers = new[] { new { name = "files", command = "node",
                args = new[] { files, folder }, include = new[] { "write_file" }, tools = new { write_file = new { change = true } } } } })),
            ("Toolkit:RecordsFile", Write("records.json", new
            {
                entities = new[] { new { name = "item", connection = "app", table = "items", key = "id", fields = new[] { "id", "name", "status", "version" },
                    searchable = new[] { "name" }, version = "version", writable = new[] { "status" },
                    history = new { table = "item_history", key = "item_id", orderBy = "changed_at", fields = new[] { "item_id", "status", "changed_at" } } } },
            })), ("Toolkit:ChangeLedgerFile", ledger),
            ("AgentsFile", Agents("describe-records", "get-record", "get-record-history", "find-records",
                "list-change-targets", "preview-change", "apply-change")));

        Assert.Contains("writable", await TextAsync("describe-records", new { }));
        Assert.Contains("Gadget", await TextAsync("get-record", new { entity = "item", id = 2 }));
        // The value has surrounding spaces and a lowercase first letter, yet the test expects
        // Widget to be found.
        Assert.Contains("Widget", await TextAsync("find-records", new { entity = "item", field = "name", value = " widget " }));
        // Item 1's seeded history holds draft a day ago and open now.
        Assert.Contains("draft", await TextAsync("get-record-history", new { entity = "item", id = 1 }));

        var targets = await TextAsync("list-change-targets", new { });
        // The records target and the filesystem server's write_file must both be offered.
        Assert.True(targets.Contains("\"records\"") && targets.Contains("write_file"), targets);
        var changes = new List<string>();
        foreach (var (target, action, arguments) in new (string, string, object)[]
        {
            ("records", "update", new { entity = "item", id = 1, fields = new { status = "closed" } }),
            ("files", "write_file", new { path = Path.Combine(folder, "note.txt"), content = "changed" }),
        })
        {
            // Each change is previewed first; apply-change then receives only the changeId the
            // preview returned.
            var preview = await JsonAsync("preview-change", new { target, action, arguments });
            changes.Add(preview.GetProperty("changeId").GetString()!);
            // changes[^1] is the id just added for this target.
            Assert.Contains("applied", await TextAsync("apply-change", new { changeId = changes[^1] }));
        }
        Assert.Contains("closed", await TextAsync("get-record", new { entity = "item", id = 1 }));
        Assert.Equal("changed", File.ReadAllText(Path.Combine(folder, "note.txt")));
        // Every applied change id must appear in the ledger file.
        Assert.All(changes, id => Assert.Contains(id, File.ReadAllText(ledger)));
    }

    /// <summary>
    /// Settings are the keys under the AgentPlatform section, given as pairs.
    /// </summary>
    private void StartProgram(params (string Key, string Value)[] settings)
    {
        _app = new WebApplicationFactory<Program>().WithWebHostBuilder(b =>
        {
            // Two API keys are always appended: op-key with role operator and ap-key with role
            // approver; the trailing 0 is the array index of the role.
            foreach (var (key, value) in settings.Append(("ApiKeys:op-key:0", "operator")).Append(("ApiKeys:ap-key:0", "approver")))
                b.UseSetting("AgentPlatform:" + key, value);
        });
        // Registered so Dispose tears the host down, after anything added later.
        _cleanup.Add(_app.Dispose);
        // Reading Services builds and starts the host now, so server connections open and startup
        // errors surface here and not at the first request.
        _ = _app.Services;
    }

    /// <summary>An agents file: one agent allowed the tools, a policy rule allowing each.</summary>
    private string Agents(params string[] tools) => Write("agents.json", new
    {
        agents = new[] { new { role = Role, objective = "use the tools", allowedTools = tools } },
        policies = tools.Select(t => new { id = "allow-" + t, effect = "allow", role = Role, action = t + ":*", resource = "*",
            maxTier = "irreversibleOrHighImpact", description = "test" }),
    });

    /// <summary>An action the agent proposes, through the program's gateway (approved over the API when held).</summary>
    private async Task<AgentActionResult> ActAsync(string tool, object arguments)
    {
        // Derived from Role exactly as for the agent declared in the agents file.
        var agent = DeclarativeAgents.DeterministicAgentId(Role);
        var task = new AgentTask(TaskId.New(), agent, AgentGoal.Simple("use a tool"), null, DateTimeOffset.UtcNow);
        var args = JsonSerializer.SerializeToElement(arguments);
        // Fails with the tool name as the message when the tool is not registered.
        Assert.True(_app.Services.GetRequiredService<IToolRegistry>().TryGet(tool, out var executable), tool);
        // The resource comes from the arguments when the tool can resolve one, otherwise from the
        // definition's scope pattern.
        var decision = new AgentDecision(DecisionKind.Act, [], new AgentActionProposal(ProposalId.New(), tool, executable.Definition.Operation, args,
            executable.ResolveResource(args) ?? executable.Definition.ResourceScopePattern, "test step", "done"), null, 0.9, 0.1, 0.1, false, null);
        // A fresh scope per proposal, so the retry after approval does not reuse the first call's
        // scoped services.
        async Task<AgentActionResult> Propose()
        {
            using var scope = _app.Services.CreateScope();
            return await scope.ServiceProvider.GetRequiredService<IAgentActionGateway>().ExecuteAsync(task,
                AgentState.Initial(agent, task.Id, task.CreatedAt), decision, default);
        }
        var result = await Propose();
        // When held, the approver key approves the pending id and the same decision is proposed
        // once more; that second result is returned as is.
        if (result.PendingApproval is not { } approval) return result;
        (await Client("ap-key").PostAsJsonAsync($"/api/v1/approvals/{approval.Value}", new { approved = true })).EnsureSuccessStatusCode();
        return await Propose();
    }

    private HttpClient Client(string key)
    {
        var client = _app.CreateClient();
        // Every request of this client carries the key, which StartProgram maps to a role.
        client.DefaultRequestHeaders.Add("X-Api-Key", key);
        return client;
    }

    /// <summary>What a succeeded action gave back, as the gateway sums it up for the agent.</summary>
    private async Task<string> TextAsync(string tool, object arguments)
    {
        var result = await ActAsync(tool, arguments);
        // The failure message carries the error code and summary.
        Assert.True(result.Succeeded, $"{tool}: {result.ErrorCode} {result.Summary}");
        return result.Summary;
    }

    /// <summary>
    /// Only for tools whose summary is a JSON document.
    /// </summary>
    private async Task<JsonElement> JsonAsync(string tool, object arguments) => JsonDocument.Parse(await TextAsync(tool, arguments)).RootElement;

    /// <summary>Connections to two new databases: ref through the reference (read-only) server, app
    /// and scratch through a writing one's execute; app's migrations test on scratch, back up with pg_dump.</summary>
    private async Task<string?> ConnectionsAsync()
    {
        // Needs both the read-only reference server and the writing one.
        if (Server("server-postgres") is not { } reference || Server("enhanced-postgres-mcp-server") is not { } writer) return null;
        // An unset or empty variable counts as missing.
        if ((_postgres = Environment.GetEnvironmentVariable("AGENTPLATFORM_TEST_POSTGRES")) is not { Length: > 0 }) return Missing("AGENTPLATFORM_TEST_POSTGRES");
        // The N format gives 32 hex digits without hyphens, so the name is usable unquoted in
        // CREATE and DROP.
        var main = "mcp_" + Guid.NewGuid().ToString("N");
        await using (var admin = new NpgsqlConnection(_postgres))
        {
            await admin.OpenAsync();
            // The name is recorded before CREATE, so Dispose drops it even if a later step fails.
            foreach (var name in new[] { main, main + "_scratch" }) { _databases.Add(name); await new NpgsqlCommand($"CREATE DATABASE {name}", admin).ExecuteNonQueryAsync(); }
        }
        // Same host and credentials, pointed at the new main database.
        var server = new NpgsqlConnectionStringBuilder(_postgres) { Database = main };
        await using (var db = new NpgsqlConnection(server.ConnectionString))
        {
            await db.OpenAsync();
            // Seeds two items, Widget at version 1 and Gadget at version 3, and two history rows
            // for item 1: draft a day ago, then open.
            await new NpgsqlCommand("""
                CREATE TABLE items (id int PRIMARY KEY, name text NOT NULL, status text NOT NULL, version int NOT NULL);
                CREATE TABLE item_history (item_id int NOT NULL, status text NOT NULL, changed_at timestamptz NOT NULL);
                INSERT INTO items VALUES (1, 'Widget', 'open', 1), (2, 'Gadget', 'open', 3);
                INSERT INTO item_history VALUES (1, 'draft', now() - interval '1 day'), (1, 'open', now());
                """, db).ExecuteNonQueryAsync();
        }
        // The node servers take a postgresql URL, so the user and password are escaped, falling
        // back to postgres and an empty password; a user "a b" becomes "a%20b".
        var url = $"postgresql://{Uri.EscapeDataString(server.Username ?? "postgres")}:{Uri.EscapeDataString(server.Password ?? "")}@{server.Host}:{server.Port}/{main}";
        Environment.SetEnvironmentVariable("MCP_TESTS_PG_MAIN", url);
        // Appending _scratch to the URL names the second database created above.
        Environment.SetEnvironmentVariable("MCP_TESTS_PG_SCRATCH", url + "_scratch");
        // ref reads through the reference server; app and scratch use the writer's execute tool;
        // app tests migrations on scratch and backs up with pg_dump, whose arguments use the same
        // variable.
        return Write("databases.json", new
        {
            backupDirectory = "backups",
            connections = new object[]
            {
                new { name = "ref", engine = "postgres", command = "node", args = new[] { reference, "${env:MCP_TESTS_PG_MAIN}" } },
                new { name = "app", engine = "postgres", command = "node", args = new[] { writer, "${env:MCP_TESTS_PG_MAIN}" }, tool = "execute",
                    migrations = new { testConnection = "scratch", requireBackup = true,
                        backup = new { command = new[] { "pg_dump", "--dbname=${env:MCP_TESTS_PG_MAIN}", "--file={file}" } } } },
                new { name = "scratch", engine = "postgres", command = "node", args = new[] { writer, "${env:MCP_TESTS_PG_SCRATCH}" }, tool = "execute" },
            },
        });
    }

    private string Write(string name, object content)
    {
        // Overwrites any earlier file of that name in this test's directory.
        File.WriteAllText(Path.Combine(_dir, name), JsonSerializer.Serialize(content));
        return Path.Combine(_dir, name);
    }

    /// <summary>The entry script of an npm-installed MCP server.</summary>
    private static string? Server(string package)
    {
        // Walks up from the test output directory until it finds the folder holding
        // AgentPlatform.sln.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "AgentPlatform.sln"))) root = Path.GetDirectoryName(root)!;
        // Packages named server-* sit under the @modelcontextprotocol scope; for the others the
        // empty segment is dropped by Path.Combine.
        var script = Path.Combine(root, ".ci", "node_modules", package.StartsWith("server-") ? "@modelcontextprotocol" : "", package, "dist", "index.js");
        return File.Exists(script) ? script : Missing(script + " (.ci/run installs it)");
    }

    private static string? Missing(string what)
    {
        // Fails only when the CI variable is set, to any value.
        Assert.True(Environment.GetEnvironmentVariable("CI") is null, what + " is missing");
        return null;
    }

    /// <summary>The everything server in its Streamable HTTP mode on a free loopback port, once it listens.</summary>
    private async Task<int> StartHttpServerAsync(string everything)
    {
        // Binding port 0 makes the system pick a free port; the listener is closed at once so the
        // node server can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Both streams are redirected and read asynchronously so the child never blocks on a full
        // pipe.
        var start = new ProcessStartInfo("node", [everything, "streamableHttp"]) { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["PORT"] = port.ToString();
        var process = Process.Start(start)!;
        // Kills the whole process tree and waits up to five seconds for it to exit.
        _cleanup.Add(() => { process.Kill(entireProcessTree: true); process.WaitForExit(5000); process.Dispose(); });
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Up to 200 attempts with 100 ms pauses, about 20 seconds, before giving up.
        for (var i = 0; i < 200; i++)
        {
            try { using var c = new TcpClient(); await c.ConnectAsync(IPAddress.Loopback, port); return port; }
            catch (SocketException) { await Task.Delay(100); }
        }
        throw new TimeoutException($"the everything server does not listen on port {port}");
    }
}
