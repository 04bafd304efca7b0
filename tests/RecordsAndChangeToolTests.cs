/*
 * Tests that run the change tools and the records tools through a ToolRegistry. Each tool is
 * called with JSON arguments through Call, successes are read with Ok, and refusals are read as
 * their failure code with Failed. The change tests pair ChangeTools with the in-memory
 * SettingsConnector and a ChangeLedger file. They check the preview, the single apply, the
 * ledger's status lines and each kind of refusal. The records tests build a RecordsService over
 * TableBackend, which keeps rows as JSON objects and parses the SQL text the service emits, so
 * asserted statements show the exact SQL generated. Only the temporary directory is shared within
 * an instance; every other fixture is built inside each test.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using AgentPlatform.Abstractions;
using AgentPlatform.Tools;
using AgentPlatform.Tools.Toolkit;
using static AgentPlatform.Tests.ToolResults;

namespace AgentPlatform.Tests;

/// <summary>
/// The change tools (preview, then apply under the change id as idempotency key) over an
/// in-test connector, and the records tools and records' change target over a database double
/// that keeps its tables in dictionaries and answers the few statement shapes the service writes.
/// </summary>
public sealed partial class RecordsAndChangeToolTests : IDisposable
{
    /// <summary>
    /// Each instance gets its own temporary directory with a "changes-" prefix, so ledger and
    /// config files written by different tests never collide.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("changes-").FullName;

    /// <summary>
    /// The recursive delete also removes subfolders such as "ledger" that the tests' files end up
    /// in.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task ChangeIsPreviewedThenAppliedOnceUnderItsIdAndLedgered()
    {
        var settings = new SettingsConnector();
        var ledgerFile = Path.Combine(_dir, "ledger", "changes.jsonl");
        var registry = new ToolRegistry(ChangeTools.Create([settings], new ChangeLedger(ledgerFile), TimeProvider.System));
        // The same context, with its own proposal id, is passed to both preview and apply; an
        // apply under a different proposal is answered not_found in the next test.
        var context = TestContexts.For("apply-change", ProposalId.New());
        Assert.Equal(ChangeTools.Names, registry.Definitions.Select(d => d.Name));

        var targets = Ok(await Call(registry, "list-change-targets", "{}", context)).GetProperty("targets");
        Assert.Equal("settings", targets[0].GetProperty("name").GetString());
        Assert.Equal("set", targets[0].GetProperty("actions")[0].GetProperty("name").GetString());

        // Previewing reads without writing: "before" is the current "slow", "version" is "v" plus
        // Version, which is 1, and the store still holds "slow".
        var preview = Ok(await Call(registry, "preview-change",
            """{"target":"settings","action":"set","arguments":{"key":"mode","value":"fast"}}""", context));
        var id = preview.GetProperty("changeId").GetString()!;
        Assert.Equal("slow", preview.GetProperty("before").GetString());
        Assert.Equal("v1", preview.GetProperty("version").GetString());
        Assert.Equal("slow", settings.Values["mode"]);

        // The change id becomes the idempotency key, so SettingsConnector records exactly that id
        // in Keys, writes "fast" and bumps Version from 1 to 2.
        var applied = Ok(await Call(registry, "apply-change", $$"""{"changeId":"{{id}}"}""", context));
        Assert.Equal("applied", applied.GetProperty("status").GetString());
        Assert.Equal("fast", settings.Values["mode"]);
        Assert.Equal(new[] { id }, settings.Keys);

        // Applying again answers from the ledger: the target is not called a second time.
        var again = Ok(await Call(registry, "apply-change", $$"""{"changeId":"{{id}}"}""", context));
        Assert.Equal(applied.GetProperty("reference").GetString(), again.GetProperty("reference").GetString());
        Assert.Single(settings.Keys);

        // The ledger is JSON lines, one per status transition of the same change id, written in
        // the order proposed, applying, applied.
        var lines = File.ReadAllLines(ledgerFile).Select(l => JsonNode.Parse(l)!).ToList();
        Assert.Equal(new[] { "proposed", "applying", "applied" }, lines.Select(l => (string)l["status"]!));
        Assert.All(lines, l => Assert.Equal(id, (string)l["id"]!));
        // A fresh ChangeLedger over the same file rebuilds the change's latest status from those
        // lines.
        Assert.Equal("applied", new ChangeLedger(ledgerFile).Get(id)!.Status);

        // The approver reads the previewed summary, and the resource names the target.
        var apply = (TypedToolAdapter<ChangeIdRequest, ApplyChangeResult>)Tool(registry, "apply-change");
        var args = JsonSerializer.SerializeToElement(new { changeId = id });
        Assert.Equal("settings set: set mode to \"fast\"", apply.ApprovalDetail(args));
        Assert.Equal("changes/settings", apply.ResolveResource(args));
        Assert.Equal(RiskTier.SignificantSharedWrite, apply.Definition.BaseRiskTier);
    }

    [Fact]
    public async Task ApplyIsRefusedWhenStaleExpiredForeignOrUnseen()
    {
        var settings = new SettingsConnector();
        var ledgerFile = Path.Combine(_dir, "changes.jsonl");
        var ledger = new ChangeLedger(ledgerFile);
        var registry = new ToolRegistry(ChangeTools.Create([settings], ledger, TimeProvider.System));
        var context = TestContexts.For("apply-change", ProposalId.New());
        // Local helpers preview a "set mode" change and return its id, and apply an id under the
        // shared context unless another caller is given.
        async Task<string> Preview(string value) => Ok(await Call(registry, "preview-change",
            $$$"""{"target":"settings","action":"set","arguments":{"key":"mode","value":"{{{value}}}"}}""", context)).GetProperty("changeId").GetString()!;
        Task<ToolExecutionResult> Apply(string id, ToolContext? caller = null) => Call(registry, "apply-change", $$"""{"changeId":"{{id}}"}""", caller ?? context);

        // The target moved on after the preview: refused, recorded as failed, never applied.
        var stale = await Preview("fast");
        // Moving the value and the version makes CurrentVersionAsync answer "v2" against the
        // previewed "v1", so the apply is refused as stale.
        settings.Values["mode"] = "manual";
        settings.Version++;
        Assert.Equal("stale", Failed(await Apply(stale)));
        Assert.Equal("failed", ledger.Get(stale)!.Status);
        // Once a change is failed it can't be applied again, and the empty Keys shows ApplyAsync
        // was never reached.
        Assert.Equal("not_appliable", Failed(await Apply(stale)));
        Assert.Empty(settings.Keys);

        var fresh = await Preview("fast");
        // Two hours after the preview the change is expired; a caller under another proposal and
        // an id never previewed both get not_found, and none of these refusals moves the record
        // off proposed.
        Assert.Equal("expired", Failed(await Apply(fresh, context with { Now = context.Now.AddHours(2) })));
        Assert.Equal("not_found", Failed(await Apply(fresh, TestContexts.For("apply-change", ProposalId.New()))));
        Assert.Equal("not_found", Failed(await Apply("nope")));
        Assert.Equal("proposed", ledger.Get(fresh)!.Status);

        // A refusal by the target is a known failure; a lost answer is an unknown outcome.
        settings.Throw = new ChangeException("locked", "mode is locked");
        Assert.Equal("locked", Failed(await Apply(fresh)));
        Assert.Equal("failed", ledger.Get(fresh)!.Status);
        var lost = await Preview("fast");
        // When the target's answer is lost the change is ledgered as unknown, and like failed it
        // is refused by later applies. Throw stays set, but the previews after this don't call
        // ApplyAsync.
        settings.Throw = new ChangeOutcomeUnknownException("connection reset");
        Assert.Equal("outcome_unknown", Failed(await Apply(lost)));
        Assert.Equal("unknown", ledger.Get(lost)!.Status);
        Assert.Equal("not_appliable", Failed(await Apply(lost)));

        Assert.Equal("unknown_target", Failed(await Call(registry, "preview-change", """{"target":"other","action":"set","arguments":{}}""", context)));
        Assert.Equal("unknown_action", Failed(await Call(registry, "preview-change", """{"target":"settings","action":"drop","arguments":{}}""", context)));
        // Arguments that are a JSON array rather than an object are refused before the connector
        // is asked for a preview.
        Assert.Equal("invalid_arguments", Failed(await Call(registry, "preview-change", """{"target":"settings","action":"set","arguments":[1]}""", context)));

        // A change whose apply was cut off by a stop is reloaded as unknown, not as applying.
        var stranded = ledger.Get(await Preview("fast"))!;
        // Writing an "applying" record directly stands in for an apply that a stop interrupted;
        // reloading the file turns it into unknown.
        stranded.Status = "applying";
        ledger.Put(stranded);
        Assert.Equal("unknown", new ChangeLedger(ledgerFile).Get(stranded.Id)!.Status);
        // Two connectors sharing the name "settings" make ChangeTools.Create throw.
        Assert.Throws<InvalidOperationException>(() => ChangeTools.Create([settings, new SettingsConnector()], ledger, TimeProvider.System));
    }

    [Fact]
    public async Task RecordToolsReadFindHistoryMetricsAndProfile()
    {
        var (records, db) = Merchants();
        var registry = new ToolRegistry(RecordTools.Create(records, TimeProvider.System));
        Assert.Equal(RecordTools.Names, registry.Definitions.Select(d => d.Name));
        // Every records tool declares its output as LocalOnly.
        Assert.All(registry.Definitions, d => Assert.Equal(DataPlacement.LocalOnly, d.OutputPlacement));

        var described = Ok(await Call(registry, "describe-records", "{}"));
        var merchants = described.GetProperty("entities")[0];
        // Writable fields and metric names come straight from the fixture config, and history is
        // true because merchants has a RecordHistory.
        Assert.Equal(new[] { "status", "note" }, merchants.GetProperty("writable").EnumerateArray().Select(e => e.GetString()));
        Assert.True(merchants.GetProperty("history").GetBoolean());
        Assert.Equal("total_gmv", described.GetProperty("metrics")[0].GetString());

        var record = Ok(await Call(registry, "get-record", """{"entity":"merchants","id":2}""")).GetProperty("record");
        Assert.Equal("O'Brien Ltd", record.GetProperty("name").GetString());

        // Text matches trimmed and ignoring case; the quote inside the value stays a value.
        var found = Ok(await Call(registry, "find-records", """{"entity":"merchants","field":"name","value":"  o'brien LTD "}"""));
        Assert.Equal(2, found.GetProperty("records")[0].GetProperty("merchant_id").GetInt32());
        Assert.Contains(db.Statements, s => s.Contains("LOWER(TRIM(name)) = 'o''brien ltd'", StringComparison.Ordinal));
        // Rows 1 and 2 are active, and the limit of 5 is above that count, so both come back.
        Assert.Equal(2, Ok(await Call(registry, "find-records", """{"entity":"merchants","field":"status","value":"active","limit":5}""")).GetProperty("count").GetInt32());

        // The service orders history by changed_at descending with a limit of 1, so the newer
        // "2026-02-01" row with "pending" is the only one returned.
        var history = Ok(await Call(registry, "get-record-history", """{"entity":"merchants","id":1,"limit":1}""")).GetProperty("history");
        Assert.Equal("pending", Assert.Single(history.EnumerateArray()).GetProperty("status").GetString());

        // Metric lookup ignores case ("TOTAL_GMV" finds total_gmv); with no name, both metrics are
        // listed.
        Assert.Equal("GMV", Ok(await Call(registry, "get-metric-definition", """{"name":"TOTAL_GMV"}""")).GetProperty("metric").GetProperty("label").GetString());
        Assert.Equal(2, Ok(await Call(registry, "get-metric-definition", "{}")).GetProperty("metrics").GetArrayLength());

        // The data-quality tool is built on its own, taking the records service's ProfileAsync as
        // its profile source.
        var quality = new ToolRegistry([new TypedToolAdapter<CheckDataQualityRequest, ToolOutputMap>(
            new CheckDataQualityTool(null, records.ProfileAsync), TrustLevel.Local, TimeProvider.System)]);
        var profile = Ok(await Call(quality, "check-data-quality", """{"entity":"merchants","keyColumn":"status"}"""));
        // Of the 3 merchants, "active" appears twice in the status key column, giving one
        // duplicate key; notes null and "" both count as missing, giving 2 of 3.
        Assert.Equal(3, profile.GetProperty("rows").GetInt32());
        Assert.Equal(1, profile.GetProperty("duplicateKeys").GetProperty("count").GetInt32());
        Assert.Contains("2 of 3 rows have no note", profile.GetProperty("issues").EnumerateArray().Select(i => i.GetString()));
    }

    [Fact]
    public async Task RecordToolsRefuseUnknownEntitiesFieldsAndValues()
    {
        var (records, db) = Merchants();
        var registry = new ToolRegistry(RecordTools.Create(records, TimeProvider.System));

        Assert.Equal("unknown_entity", Failed(await Call(registry, "get-record", """{"entity":"customers","id":1}""")));
        // Merchant 9 has no row, while an object given as an id is refused as invalid_value.
        Assert.Equal("not_found", Failed(await Call(registry, "get-record", """{"entity":"merchants","id":9}""")));
        Assert.Equal("invalid_value", Failed(await Call(registry, "get-record", """{"entity":"merchants","id":{"a":1}}""")));
        // note is a field of merchants but not in its searchable list, which holds name and
        // status.
        Assert.Equal("not_searchable", Failed(await Call(registry, "find-records", """{"entity":"merchants","field":"note","value":"x"}""")));
        Assert.Equal("no_history", Failed(await Call(registry, "get-record-history", """{"entity":"refunds","id":1}""")));
        Assert.Equal("unknown_metric", Failed(await Call(registry, "get-metric-definition", """{"name":"churn"}""")));
        // With Fail set, the double answers every statement with a failed result, which the tool
        // reports as query_failed; clearing it keeps the rest of the test unaffected.
        db.Fail = "relation does not exist";
        Assert.Equal("query_failed", Failed(await Call(registry, "get-record", """{"entity":"merchants","id":1}""")));
        db.Fail = null;
        // The same config over a disabled "payments" connection is refused as
        // connection_unavailable.
        var disabled = new RecordsService(records.Config, Databases(enabled: false), db);
        Assert.Equal("connection_unavailable", Failed(await Call(new ToolRegistry(RecordTools.Create(disabled, TimeProvider.System)),
            "get-record", """{"entity":"merchants","id":1}""")));
    }

    [Fact]
    public async Task RecordsChangeTargetWritesOnlyWritableFieldsOfAnUnchangedRecord()
    {
        var (records, db) = Merchants();
        // A records service with a writable entity exposes a change target named "records".
        var connector = Assert.IsAssignableFrom<IChangeConnector>(records.Changes);
        Assert.Equal("records", connector.Name);
        var registry = new ToolRegistry(ChangeTools.Create([connector], new ChangeLedger(), TimeProvider.System, records.Placement));
        var context = TestContexts.For("apply-change", ProposalId.New());

        var preview = Ok(await Call(registry, "preview-change",
            """{"target":"records","action":"update","arguments":{"entity":"merchants","id":1,"fields":{"status":"suspended","note":"it's late"}}}""", context));
        // The summary lists the fields in argument order, and "before" holds only those fields'
        // current values, with note null, as JSON text; there is one effect per field.
        Assert.Equal("set status, note of merchants 1", preview.GetProperty("summary").GetString());
        Assert.Equal("""{"status":"active","note":null}""", preview.GetProperty("before").GetString());
        Assert.Equal(2, preview.GetProperty("effects").GetArrayLength());
        Assert.Equal("active", (string)db.Tables["merchants"][0]["status"]!);

        var applied = Ok(await Call(registry, "apply-change", $$"""{"changeId":"{{preview.GetProperty("changeId").GetString()}}"}""", context));
        // The reference begins with entity and id, and the fields are written with the quote in
        // "it's late" read back correctly.
        Assert.StartsWith("merchants/1@", applied.GetProperty("reference").GetString());
        Assert.Equal("suspended", (string)db.Tables["merchants"][0]["status"]!);
        Assert.Equal("it's late", (string)db.Tables["merchants"][0]["note"]!);
        // The write is guarded on the previewed values, with the values quoted as literals.
        Assert.Contains("UPDATE merchants SET status = 'suspended', note = 'it''s late' WHERE merchant_id = 1 AND status = 'active' AND note IS NULL",
            db.Statements);

        // The record changed between preview and apply: its version (a digest of the row) moved.
        var stale = Ok(await Call(registry, "preview-change",
            """{"target":"records","action":"update","arguments":{"entity":"merchants","id":2,"fields":{"status":"closed"}}}""", context));
        // Renaming a field the change doesn't touch still alters the row's version, so the apply
        // is stale and status stays active.
        db.Tables["merchants"][1]["name"] = "Renamed";
        Assert.Equal("stale", Failed(await Call(registry, "apply-change", $$"""{"changeId":"{{stale.GetProperty("changeId").GetString()}}"}""", context)));
        Assert.Equal("active", (string)db.Tables["merchants"][1]["status"]!);

        Task<ToolExecutionResult> Update(string arguments) =>
            Call(registry, "preview-change", $$$"""{"target":"records","action":"update","arguments":{{{arguments}}}}""", context);
        // Neither name, though searchable, nor the merchant_id key can be written, and refunds has
        // no writable fields at all.
        Assert.Equal("not_writable", Failed(await Update("""{"entity":"merchants","id":1,"fields":{"name":"X"}}""")));
        Assert.Equal("not_writable", Failed(await Update("""{"entity":"merchants","id":1,"fields":{"merchant_id":7}}""")));
        Assert.Equal("not_writable", Failed(await Update("""{"entity":"refunds","id":1,"fields":{"reason":"x"}}""")));
        Assert.Equal("unknown_entity", Failed(await Update("""{"entity":"customers","id":1,"fields":{"status":"x"}}""")));
        Assert.Equal("not_found", Failed(await Update("""{"entity":"merchants","id":9,"fields":{"status":"x"}}""")));
        Assert.Equal("invalid_value", Failed(await Update("""{"entity":"merchants","id":1,"fields":{"status":["x"]}}""")));
        // An empty fields object is refused as invalid_arguments, while a field given an array
        // value is refused as invalid_value.
        Assert.Equal("invalid_arguments", Failed(await Update("""{"entity":"merchants","id":1,"fields":{}}""")));
        // A config holding only refunds, which has no writable fields, yields no records change
        // target.
        Assert.Null(new RecordsService(new RecordsConfig([records.Config.Entities[1]], []), Databases(), db).Changes);
    }

    [Fact]
    public void RecordsFileIsLoadedOverDeclaredConnectionsWithPlainNames()
    {
        // Write wraps one entity definition into a records file with a single metric and returns
        // its path.
        string Write(string entity) => WriteFile($$"""{"entities":[{{entity}}],"metrics":[{"name":"total_gmv"}]}""");
        // Loading checks each entity's connection against Databases(), which declares only
        // "payments"; a schema-qualified table name is accepted.
        var config = Records.Load(Write("""
            {"name":"merchants","connection":"payments","table":"public.merchants","key":"merchant_id","fields":["merchant_id","status"],
             "writable":["status"],"history":{"table":"merchant_history","key":"merchant_id","orderBy":"changed_at","fields":["status"]}}
            """), Databases());
        var merchants = config.Entity("merchants")!;
        Assert.Equal(("public.merchants", "merchant_id"), (merchants.Table, merchants.Key));
        Assert.Equal(new[] { "status" }, merchants.Writable);
        Assert.Equal("changed_at", merchants.History!.OrderBy);
        Assert.Equal("total_gmv", (string)config.Metrics[0]["name"]!);

        void Refused(string entity, string message) =>
            Assert.Contains(message, Assert.Throws<RecordsConfigException>(() => Records.Load(Write(entity), Databases())).Message);
        Refused("""{"name":"m","connection":"crm","table":"t","fields":["a"]}""", "'crm' is not a declared database connection");
        // Table, key and field names must be plain identifiers, so text carrying a statement is
        // refused.
        Refused("""{"name":"m","connection":"payments","table":"t; drop table t","fields":["a"]}""", "is not a plain identifier");
        Refused("""{"name":"m","connection":"payments","table":"t","key":"a","fields":["a"],"writable":["b"]}""", "'b' is not one of its fields");
        // A writable list requires a key, and that key can't itself be writable.
        Refused("""{"name":"m","connection":"payments","table":"t","fields":["a"],"writable":["a"]}""", "needs a key");
        Refused("""{"name":"m","connection":"payments","table":"t","key":"a","fields":["a"],"writable":["a"]}""", "cannot include the key");
        // A missing file is reported as RecordsConfigException too.
        Assert.Throws<RecordsConfigException>(() => Records.Load(Path.Combine(_dir, "missing.json"), Databases()));
    }

    private string WriteFile(string json)
    {
        // A fresh Guid name keeps every written file distinct within the test's directory.
        var path = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path, json);
        return path;
    }

    /// <summary>Merchants (writable status and note, with history) and refunds (read-only), over the double.</summary>
    private static (RecordsService Records, TableBackend Db) Merchants()
    {
        var db = new TableBackend();
        // Row 2's name carries a quote for the escaping checks; the notes null, "vip" and "" give
        // the profile two missing notes; two active statuses give one duplicate key.
        db.Tables["merchants"] =
        [
            new() { ["merchant_id"] = 1, ["name"] = "Acme", ["status"] = "active", ["note"] = null },
            new() { ["merchant_id"] = 2, ["name"] = "O'Brien Ltd", ["status"] = "active", ["note"] = "vip" },
            new() { ["merchant_id"] = 3, ["name"] = "Zed", ["status"] = "closed", ["note"] = "" },
        ];
        db.Tables["merchant_history"] =
        [
            new() { ["merchant_id"] = 1, ["status"] = "new", ["changed_at"] = "2026-01-01" },
            new() { ["merchant_id"] = 1, ["status"] = "pending", ["changed_at"] = "2026-02-01" },
        ];
        db.Tables["refunds"] = [new() { ["refund_id"] = 1, ["reason"] = "damaged" }];
        // Merchants are searchable by name and status and writable in status and note; refunds has
        // no searchable or writable fields and no history.
        var config = new RecordsConfig(
        [
            new RecordType("merchants", "who sells", "payments", "merchants", "merchant_id", ["merchant_id", "name", "status", "note"],
                ["name", "status"], null, ["status", "note"], new RecordHistory("merchant_history", "merchant_id", "changed_at", ["status", "changed_at"])),
            new RecordType("refunds", "money returned", "payments", "refunds", "refund_id", ["refund_id", "reason"], [], null, [], null),
        ],
        [
            new JsonObject { ["name"] = "total_gmv", ["label"] = "GMV" },
            new JsonObject { ["name"] = "total_transactions" },
        ]);
        return (new RecordsService(config, Databases(), db), db);
    }

    /// <summary>
    /// A single "payments" connection; enabled toggles whether the records tools may use it.
    /// </summary>
    private static DatabaseConnectionsConfig Databases(bool enabled = true) => new(
        [new DatabaseConnection("payments", "postgres", "payments db", enabled, "server", [], new Dictionary<string, string>(), null,
            new Dictionary<string, string>(), "query", "sql", TimeSpan.FromSeconds(5), 10000, null)],
        DataPlacement.LocalOnly, "backups", []);

    private static IExecutableTool Tool(ToolRegistry registry, string name)
    {
        // A missing tool fails the test here rather than with a null reference later.
        Assert.True(registry.TryGet(name, out var tool));
        return tool!;
    }

    private static Task<ToolExecutionResult> Call(ToolRegistry registry, string tool, string json, ToolContext? context = null)
    {
        // Each call gets a fresh proposal id and, unless a context is passed, a context built for
        // that tool and proposal.
        var proposal = ProposalId.New();
        using var document = JsonDocument.Parse(json);
        // The root element is cloned because the parsed document is disposed when Call returns,
        // while the tool may still be running asynchronously.
        return Tool(registry, tool).ExecuteAsync(new ToolRequest(proposal, tool, document.RootElement.Clone(), ""),
            context ?? TestContexts.For(tool, proposal), CancellationToken.None);
    }

    /// <summary>A settings store with one action, <c>set</c>; every applied change bumps its version.</summary>
    private sealed class SettingsConnector : IChangeConnector
    {
        public Dictionary<string, string> Values { get; } = new() { ["mode"] = "slow" };

        /// <summary>
        /// Version appears as "v" plus the number in both the preview and CurrentVersionAsync;
        /// tests bump it to simulate drift.
        /// </summary>
        public int Version { get; set; } = 1;

        /// <summary>The idempotency keys applied, in order.</summary>
        public List<string> Keys { get; } = [];

        /// <summary>
        /// When set, ApplyAsync throws before touching anything, so Keys, Values and Version stay
        /// unchanged.
        /// </summary>
        public Exception? Throw { get; set; }

        public string Name => "settings";

        public string Description => "application settings";

        public IReadOnlyList<ChangeAction> Actions { get; } =
            [new("set", "set one setting", JsonSerializer.SerializeToElement(new { type = "object" }))];

        public Task<ChangePreview> PreviewAsync(string action, JsonObject arguments, CancellationToken ct)
        {
            // "before" is the current value, or null if the key is absent, and the version is
            // captured at preview time.
            var (key, value) = ((string)arguments["key"]!, (string)arguments["value"]!);
            return Task.FromResult(new ChangePreview($"set {key} to \"{value}\"", JsonValue.Create(Values.GetValueOrDefault(key)),
                JsonValue.Create(value), [$"{key} changes"], "v" + Version));
        }

        /// <summary>
        /// The version ignores the action and arguments, so any change to Version makes every
        /// earlier preview stale.
        /// </summary>
        public Task<string?> CurrentVersionAsync(string action, JsonObject arguments, CancellationToken ct) =>
            Task.FromResult<string?>("v" + Version);

        public Task<ChangeOutcome> ApplyAsync(string action, JsonObject arguments, ChangePreview preview, string idempotencyKey, CancellationToken ct)
        {
            if (Throw is { } fault)
            {
                throw fault;
            }

            // Each apply records the key, writes the value and bumps Version; a first apply from
            // Version 1 returns reference "rev-2".
            Keys.Add(idempotencyKey);
            Values[(string)arguments["key"]!] = (string)arguments["value"]!;
            Version++;
            return Task.FromResult(new ChangeOutcome("rev-" + Version, new JsonObject { ["ok"] = true }));
        }
    }

    /// <summary>
    /// Tables as lists of rows, answering the statements the records service writes: SELECT with
    /// equality, IS NULL and LOWER(TRIM()) conditions, ORDER BY … DESC and LIMIT, and UPDATE … SET.
    /// Values arrive as SQL literals and are read back from them.
    /// </summary>
    private sealed partial class TableBackend : IDatabaseBackend
    {
        /// <summary>
        /// Each table name maps to its rows; a statement naming a table not added here throws a
        /// KeyNotFoundException.
        /// </summary>
        public Dictionary<string, List<JsonObject>> Tables { get; } = [];

        public List<string> Statements { get; } = [];

        public string? Fail { get; set; }

        public Task<DatabaseResult> ExecuteAsync(DatabaseConnection connection, string sql, TimeSpan timeout, CancellationToken ct)
        {
            // Every statement is recorded, including those answered with Fail, so tests can assert
            // the exact SQL text.
            Statements.Add(sql);
            if (Fail is not null)
            {
                return Task.FromResult(DatabaseResult.Failure(Fail));
            }

            if (Update().Match(sql) is { Success: true } update)
            {
                // Group 1 is the table, group 2 the SET list and group 3 the WHERE conditions;
                // each matching row gets every assignment.
                foreach (var row in Tables[update.Groups[1].Value].Where(r => Matches(r, update.Groups[3].Value)))
                {
                    // A quoted value may contain commas and doubled quotes, as in note = 'it''s
                    // late'; an unquoted value runs to the next comma.
                    foreach (Match set in Assignment().Matches(update.Groups[2].Value))
                    {
                        row[set.Groups[1].Value] = Value(set.Groups[2].Value);
                    }
                }

                return Task.FromResult(new DatabaseResult(true, "UPDATE"));
            }

            var select = Select().Match(sql);
            Assert.True(select.Success, sql);
            // Without a WHERE clause every row is kept.
            IEnumerable<JsonObject> rows = Tables[select.Groups[2].Value].Where(r => !select.Groups[3].Success || Matches(r, select.Groups[3].Value));
            if (select.Groups[4].Success)
            {
                // Descending ordinal order on the column's text, which orders ISO-style dates such
                // as "2026-02-01" before "2026-01-01".
                rows = rows.OrderByDescending(r => (string?)r[select.Groups[4].Value], StringComparer.Ordinal);
            }

            // The column list must be names separated by ", "; each is projected from the row, and
            // a missing one comes out as null.
            var columns = select.Groups[1].Value.Split(", ");
            var answer = new JsonArray([.. rows.Take(select.Groups[5].Success ? int.Parse(select.Groups[5].Value, CultureInfo.InvariantCulture) : int.MaxValue)
                .Select(r => (JsonNode)new JsonObject(columns.Select(c => KeyValuePair.Create(c, r[c]?.DeepClone()))))]);
            return Task.FromResult(new DatabaseResult(true, answer.ToJsonString(), null, JsonSerializer.SerializeToElement(answer)));
        }

        /// <summary>
        /// Every AND-joined condition must hold. IS NULL tests for a null or absent field;
        /// LOWER(TRIM()) compares trimmed lower-case text with the literal; a plain equality
        /// compares JSON values.
        /// </summary>
        private static bool Matches(JsonObject row, string conditions) => conditions.Split(" AND ").All(condition =>
            Condition().Match(condition) is var c && c.Groups[4].Success
                ? row[c.Groups[4].Value] is null
                : c.Groups[1].Success
                    ? ((string?)row[c.Groups[1].Value])?.Trim().ToLowerInvariant() == (string?)Value(c.Groups[3].Value)
                    : JsonNode.DeepEquals(row[c.Groups[2].Value], Value(c.Groups[3].Value)));

        /// <summary>
        /// Turns a SQL literal back into a JSON value: 'it''s late' becomes it's late, NULL becomes
        /// null, and an unquoted 1 is parsed as the number 1.
        /// </summary>
        private static JsonNode? Value(string literal) => literal switch
        {
            "NULL" => null,
            "TRUE" => true,
            "FALSE" => false,
            _ when literal.StartsWith('\'') => literal[1..^1].Replace("''", "'"),
            _ => JsonNode.Parse(literal),
        };

        /// <summary>
        /// The lazy SET list stops at the first " WHERE ", and the rest of the statement is the
        /// condition list.
        /// </summary>
        [GeneratedRegex(@"^UPDATE (\w+) SET (.+?) WHERE (.+)$")]
        private static partial Regex Update();

        [GeneratedRegex(@"(\w+) = ('(?:[^']|'')*'|[^,]+)")]
        private static partial Regex Assignment();

        /// <summary>
        /// The table may be schema-qualified; WHERE is lazy so that the optional ORDER BY … DESC
        /// and LIMIT clauses are peeled off the end.
        /// </summary>
        [GeneratedRegex(@"^SELECT (.+?) FROM ([\w.]+)(?: WHERE (.+?))?(?: ORDER BY (\w+) DESC)?(?: LIMIT (\d+))?$")]
        private static partial Regex Select();

        /// <summary>
        /// Three shapes: LOWER(TRIM(column)) = literal in group 1, column = literal in group 2 with
        /// the literal in group 3, and column IS NULL in group 4.
        /// </summary>
        [GeneratedRegex(@"^(?:LOWER\(TRIM\((\w+)\)\)|(\w+)) = ('(?:[^']|'')*'|\S+)$|^(\w+) IS NULL$")]
        private static partial Regex Condition();
    }
}
