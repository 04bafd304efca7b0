/*
 * Builds the database tools around one shared DatabaseToolContext and defines the query tools.
 * DatabaseTools.Create makes the context and wraps each tool in a TypedToolAdapter with a trust
 * level. The migration tools are added only when a workspace root is given. DatabaseToolContext
 * finds enabled connections and their migration policies, runs SQL and redacts configured secrets
 * from results, clips output, reads migration files with their digests, and holds the in-memory
 * Tested and Applied maps keyed by connection and digest. Each query tool looks up its connection,
 * sends either fixed catalogue SQL or SQL that passed the read-only check to the backend, then
 * redacts and clips the reply. DatabaseEngines folds engine spellings into families, which pick
 * the catalogue query and the EXPLAIN syntax.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// The database toolkit over the connections file: the query tools (list, inspect schema, query,
/// explain — read-only) and, with a workspace root, the migration tools (plan, test, back up,
/// apply a migration file from the workspace). Every database is reached through
/// <see cref="IDatabaseBackend"/>; backups run the configured dump command through the sandbox
/// executor.
/// </summary>
public static class DatabaseTools
{
    /// <summary>
    /// These are the names the query tools define for themselves, and Create always adds them.
    /// </summary>
    public static readonly IReadOnlyList<string> QueryToolNames =
        ["db-list-connections", "db-inspect-schema", "db-query", "db-explain"];

    /// <summary>
    /// Create adds these tools only when a workspace root is given.
    /// </summary>
    public static readonly IReadOnlyList<string> MigrationToolNames =
        ["db-plan-migration", "db-test-migration", "db-backup", "db-apply-migration"];

    /// <summary>
    /// The query tools, plus the migration tools when <paramref name="root"/> is set. Without an
    /// executor, db-backup reports itself unconfigured.
    /// </summary>
    public static IReadOnlyList<IExecutableTool> Create(
        DatabaseConnectionsConfig config,
        IDatabaseBackend backend,
        string? root,
        ISandboxExecutor? executor,
        TimeProvider clock)
    {
        // All tools share one context, so what db-test-migration records in Tested is what
        // db-apply-migration reads.
        var db = new DatabaseToolContext(config, backend, root, executor, clock);
        // db-list-connections, db-plan-migration and db-backup are wrapped as Local. Every tool
        // whose reply carries text from a database server is wrapped as UntrustedExternalData.
        var tools = new List<IExecutableTool>
        {
            Wrap(new DbListConnectionsTool(db), TrustLevel.Local, clock),
            Wrap(new DbInspectSchemaTool(db), TrustLevel.UntrustedExternalData, clock),
            Wrap(new DbQueryTool(db), TrustLevel.UntrustedExternalData, clock),
            Wrap(new DbExplainTool(db), TrustLevel.UntrustedExternalData, clock),
        };
        // Without a root, the migration tools are not offered at all.
        if (root is not null)
        {
            tools.AddRange(
            [
                Wrap(new DbPlanMigrationTool(db), TrustLevel.Local, clock),
                Wrap(new DbTestMigrationTool(db), TrustLevel.UntrustedExternalData, clock),
                Wrap(new DbBackupTool(db), TrustLevel.Local, clock),
                Wrap(new DbApplyMigrationTool(db), TrustLevel.UntrustedExternalData, clock),
            ]);
        }

        return tools;
    }

    /// <summary>
    /// A generic helper that lets typed tools of different request and result types share one list.
    /// </summary>
    private static IExecutableTool Wrap<TRequest, TResult>(IAgentTool<TRequest, TResult> tool, TrustLevel trust, TimeProvider time)
        where TRequest : class
        where TResult : class =>
        new TypedToolAdapter<TRequest, TResult>(tool, trust, time);
}

/// <summary>
/// What the database tools share: the config, the backend, the clock, and which migration
/// digests passed their test or were applied in this process.
/// </summary>
internal sealed class DatabaseToolContext(
    DatabaseConnectionsConfig config,
    IDatabaseBackend backend,
    string? root,
    ISandboxExecutor? executor,
    TimeProvider clock)
{
    /// <summary>Migration files larger than this are refused.</summary>
    private const long MaxMigrationBytes = 4 * 1024 * 1024;

    /// <summary>Secret values shorter than this are not scrubbed (they would blank ordinary text).</summary>
    private const int MinSecretLength = 6;

    public DatabaseConnectionsConfig Config { get; } = config;

    public IDatabaseBackend Backend { get; } = backend;

    /// <summary>
    /// A null root makes ReadMigration fail, and db-list-connections then reports migrations as
    /// unavailable.
    /// </summary>
    public string? Root { get; } = root;

    public ISandboxExecutor? Executor { get; } = executor;

    public TimeProvider Clock { get; } = clock;

    /// <summary>"connection\ndigest" of migrations that passed on the test connection.</summary>
    public ConcurrentDictionary<string, DateTimeOffset> Tested { get; } = new(StringComparer.Ordinal);

    /// <summary>"connection\ndigest" of migrations applied.</summary>
    public ConcurrentDictionary<string, DateTimeOffset> Applied { get; } = new(StringComparer.Ordinal);

    /// <summary>Definition timeouts leave room for the longest configured query.</summary>
    public int QueryTimeoutSeconds => Seconds(Config.Connections.Select(c => c.Timeout), 30);

    /// <summary>
    /// Connections without a migration policy count as zero, so the fallback of 300 sets the
    /// minimum.
    /// </summary>
    public int MigrationTimeoutSeconds => Seconds(Config.Connections.Select(c => c.Migrations?.Timeout ?? TimeSpan.Zero), 300);

    /// <summary>
    /// Only configured backup timeouts are counted, with 600 as the floor.
    /// </summary>
    public int BackupTimeoutSeconds => Seconds(Config.Connections.Select(c => c.Migrations?.Backup?.Timeout ?? TimeSpan.Zero), 600);

    /// <summary>
    /// The digest is normalised first, so "sha256:AB12" and "ab12" give the same key. Connection
    /// names cannot contain a newline, so the separator cannot be ambiguous.
    /// </summary>
    public static string Key(string connection, string digest) => connection + "\n" + Bare(digest);

    /// <summary>The named enabled connection, or the tool's <c>unknown_connection</c> failure.</summary>
    public DatabaseConnection Connection(string tool, string name) =>
        Config.Enabled(name) ?? throw new ToolExecutionException($"{tool}.unknown_connection",
            $"no enabled database connection '{name}' (db-list-connections lists them)");

    /// <summary>The connection's migration policy, or the tool's <c>migrations_off</c> failure.</summary>
    public DatabaseMigrations Migrations(string tool, DatabaseConnection connection) =>
        connection.Migrations ?? throw new ToolExecutionException($"{tool}.migrations_off",
            $"the connection '{connection.Name}' takes no migrations");

    /// <summary>Runs SQL and fails the tool with the (scrubbed) server error when it fails.</summary>
    public async Task<string> RunAsync(string tool, DatabaseConnection connection, string sql, TimeSpan timeout, CancellationToken ct)
    {
        // db-query and db-explain use this path. The schema and migration tools call Backend
        // directly, because they need the rows or their own error codes.
        var result = await Backend.ExecuteAsync(connection, sql, timeout, ct).ConfigureAwait(false);
        return result.Succeeded
            ? Redact(result.Output)
            : throw new ToolExecutionException($"{tool}.query_failed",
                $"'{connection.Name}' refused the SQL: {Redact(result.Error ?? "no reason given")}");
    }

    /// <summary>Configured secret values (what <c>${env:…}</c> brought in) scrubbed out of text.</summary>
    public string Redact(string text)
    {
        // Longer secrets are replaced first, so a secret that contains a shorter one is masked
        // whole. With "abcdef" and "abcdefgh", doing the shorter one first would leave "***gh".
        foreach (var secret in Config.Secrets.Where(s => s.Length >= MinSecretLength).OrderByDescending(s => s.Length))
        {
            text = text.Replace(secret, "***", StringComparison.Ordinal);
        }

        return text;
    }

    /// <summary>
    /// The length is counted in UTF-16 characters. A 25,000-character reply with a limit of 20,000
    /// keeps the first 20,000 and reports true.
    /// </summary>
    public static (string Text, bool Truncated) Clip(string text, int max) =>
        text.Length <= max ? (text, false) : (text[..max], true);

    /// <summary>A migration file from the workspace: its text and <c>sha256:</c> digest.</summary>
    public (string Text, string Digest) ReadMigration(string tool, string file)
    {
        // Without a workspace root, every migration tool fails here with its own unconfigured
        // code.
        if (Root is null)
        {
            throw new ToolExecutionException($"{tool}.unconfigured", $"{tool} is not configured on this host");
        }

        // The workspace-relative name is passed through FileToolPaths.SafePath before any file is
        // touched.
        var path = FileToolPaths.SafePath(Root, file);
        if (!File.Exists(path))
        {
            throw new ToolExecutionException($"{tool}.file_missing", $"no file '{file}' in the workspace");
        }

        // The size is checked before the bytes are read, so an oversized file is never loaded.
        if (new FileInfo(path).Length > MaxMigrationBytes)
        {
            throw new ToolExecutionException($"{tool}.file_too_large", $"'{file}' is larger than {MaxMigrationBytes} bytes");
        }

        // The digest covers the raw bytes, BOM included, while the returned text drops a leading
        // BOM. Invalid UTF-8 decodes to replacement characters rather than throwing.
        var bytes = File.ReadAllBytes(path);
        var text = new UTF8Encoding(false).GetString(bytes).TrimStart('\uFEFF');
        // The digest is 64 lowercase hex characters after the "sha256:" prefix.
        return (text, "sha256:" + Convert.ToHexStringLower(SHA256.HashData(bytes)));
    }

    /// <summary>Reads the file and checks it still has the digest the caller planned against.</summary>
    public (string Text, string Digest) ReadPlannedMigration(string tool, string file, string digest)
    {
        // The file is read again on every call, so an edit made after planning changes the digest
        // and is caught here.
        var migration = ReadMigration(tool, file);
        // Both digests are stripped to their bare lowercase hex first, so the prefix and letter
        // case do not matter.
        if (!string.Equals(Bare(digest), Bare(migration.Digest), StringComparison.OrdinalIgnoreCase))
        {
            throw new ToolExecutionException($"{tool}.digest_mismatch",
                $"'{file}' has changed since it was planned (its digest is now {migration.Digest}): plan it again");
        }

        return migration;
    }

    /// <summary>
    /// For example, " SHA256:AB12 " becomes "ab12".
    /// </summary>
    private static string Bare(string digest)
    {
        var text = digest.Trim();
        return (text.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase) ? text[7..] : text).ToLowerInvariant();
    }

    /// <summary>
    /// The fallback is always in the set, so the result is never below fallback plus 15. With
    /// migration timeouts of 120 and 450 seconds and a fallback of 300, the maximum is 450, which
    /// gives 465.
    /// </summary>
    private static int Seconds(IEnumerable<TimeSpan> timeouts, int fallback) =>
        (int)Math.Ceiling(timeouts.Append(TimeSpan.FromSeconds(fallback)).Max().TotalSeconds) + 15;
}

/// <summary><c>db-list-connections</c> — the enabled connections and what each one allows.</summary>
internal sealed class DbListConnectionsTool(DatabaseToolContext db)
    : ToolkitTool<DbListConnectionsRequest, DbListConnectionsResult>(Define("db-list-connections",
        "the database connections available: name, engine, description, and whether migrations, a test connection and backups are set up",
        ToolOperation.Read, SideEffectKind.None, RiskTier.ReadOnly, "database/*", 10, 60, true))
{
    /// <summary>
    /// Migrations are reported as available only when a policy exists and a workspace root is set.
    /// Backup is reported whenever a backup block is configured. Disabled connections are left out.
    /// </summary>
    public override Task<DbListConnectionsResult> ExecuteAsync(DbListConnectionsRequest request, ToolContext context, CancellationToken cancellationToken) =>
        Task.FromResult(new DbListConnectionsResult(db.Config.Connections
            .Where(c => c.Enabled)
            .Select(c => new DbConnectionInfo(c.Name, c.Engine, c.Description, c.Migrations is not null && db.Root is not null,
                c.Migrations?.TestConnection ?? string.Empty, c.Migrations?.Backup is not null))
            .ToList()));
}

/// <summary><c>db-inspect-schema</c> — the tables and columns of a connection, or of one table.</summary>
internal sealed class DbInspectSchemaTool(DatabaseToolContext db)
    : ToolkitTool<DbInspectSchemaRequest, DbInspectSchemaResult>(Define("db-inspect-schema",
        "the tables and columns (type, nullability, default) of a database connection, or of one table",
        ToolOperation.Read, SideEffectKind.None, RiskTier.ReadOnly, "database/*", db.QueryTimeoutSeconds, 30, true, db.Config.Placement))
{
    /// <summary>
    /// This name also prefixes the error codes of this tool.
    /// </summary>
    private const string Name = "db-inspect-schema";

    /// <summary>
    /// One fixed catalogue query per engine, carrying no value from the request: a named table is
    /// picked out of the rows afterwards.
    /// </summary>
    private static readonly Dictionary<string, string> CatalogueSql = new(StringComparer.Ordinal)
    {
        ["postgres"] = "SELECT table_schema, table_name, column_name, data_type, is_nullable, column_default FROM information_schema.columns WHERE table_schema NOT IN ('pg_catalog', 'information_schema') ORDER BY table_schema, table_name, ordinal_position",
        ["mysql"] = "SELECT table_schema, table_name, column_name, column_type AS data_type, is_nullable, column_default FROM information_schema.columns WHERE table_schema = DATABASE() ORDER BY table_name, ordinal_position",
        ["sqlite"] = "SELECT m.name AS table_name, p.name AS column_name, p.type AS data_type, CASE p.\"notnull\" WHEN 1 THEN 'NO' ELSE 'YES' END AS is_nullable, p.dflt_value AS column_default FROM sqlite_schema AS m JOIN pragma_table_info(m.name) AS p WHERE m.type IN ('table', 'view') AND m.name NOT LIKE 'sqlite_%' ORDER BY m.name, p.cid",
        ["sqlserver"] = "SELECT table_schema, table_name, column_name, data_type, is_nullable, column_default FROM information_schema.columns ORDER BY table_schema, table_name, ordinal_position",
    };

    /// <summary>
    /// The resource is built from the requested name as given.
    /// </summary>
    public override string ResolveResource(DbInspectSchemaRequest request) => "database/" + request.Connection;

    public override async Task<DbInspectSchemaResult> ExecuteAsync(DbInspectSchemaRequest request, ToolContext context, CancellationToken cancellationToken)
    {
        var connection = db.Connection(Name, request.Connection);
        // The engine is folded to its family first, so "postgresql" and "pg" both use the postgres
        // query. A family with no entry, such as "oracle", is refused.
        if (!CatalogueSql.TryGetValue(DatabaseEngines.Family(connection.Engine), out var sql))
        {
            throw new ToolExecutionException($"{Name}.unsupported_engine", $"{Name} does not know the catalogue of engine '{connection.Engine}'");
        }

        // The backend is called directly so that a failure gets this tool's own message.
        var result = await db.Backend.ExecuteAsync(connection, sql, connection.Timeout, cancellationToken).ConfigureAwait(false);
        if (!result.Succeeded)
        {
            throw new ToolExecutionException($"{Name}.query_failed", $"'{connection.Name}' refused the catalogue query: {db.Redact(result.Error ?? "no reason given")}");
        }

        // Without a table filter, the whole catalogue output is returned.
        var output = db.Redact(result.Output);
        if (!string.IsNullOrWhiteSpace(request.Table))
        {
            // Picking out one table needs structured rows. A server that answers only in text can
            // return just the whole catalogue.
            if (result.Rows is not { ValueKind: JsonValueKind.Array } rows)
            {
                throw new ToolExecutionException($"{Name}.unfilterable", $"the server for '{connection.Name}' does not answer in JSON rows, so one table cannot be picked out; leave out the table");
            }

            // The filter runs on the rows and keeps each matching row whole. The picked rows are
            // serialised again and redacted again.
            var picked = rows.EnumerateArray().Where(row => Matches(row, request.Table.Trim())).ToList();
            if (picked.Count == 0)
            {
                // A name that matches nothing is an error, not an empty result.
                throw new ToolExecutionException($"{Name}.unknown_table", $"'{connection.Name}' has no table '{request.Table}'");
            }

            output = db.Redact(JsonSerializer.Serialize(picked));
        }

        var (text, truncated) = DatabaseToolContext.Clip(output, connection.MaxOutputChars);
        return new DbInspectSchemaResult(connection.Name, connection.Engine, text, truncated);
    }

    /// <summary>Unquoted identifiers fold case, so names compare case-insensitively.</summary>
    private static bool Matches(JsonElement row, string table)
    {
        // Rows without a string table_name never match.
        if (row.ValueKind != JsonValueKind.Object || !row.TryGetProperty("table_name", out var name) || name.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        // The last dot separates schema from table, so "a.b.c" looks for table "c" in schema
        // "a.b". SQLite rows carry no table_schema, so a dotted name never matches there.
        var dot = table.LastIndexOf('.');
        if (dot < 0)
        {
            return string.Equals(name.GetString(), table, StringComparison.OrdinalIgnoreCase);
        }

        return string.Equals(name.GetString(), table[(dot + 1)..], StringComparison.OrdinalIgnoreCase)
               && row.TryGetProperty("table_schema", out var schema) && schema.ValueKind == JsonValueKind.String
               && string.Equals(schema.GetString(), table[..dot], StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary><c>db-query</c> — one reading statement of the agent's, passed on as written.</summary>
internal sealed class DbQueryTool(DatabaseToolContext db)
    : ToolkitTool<DbQueryRequest, DbQueryResult>(Define("db-query",
        "run one read-only SQL statement (SELECT, WITH, VALUES, SHOW) on a database connection and return its rows",
        ToolOperation.Read, SideEffectKind.None, RiskTier.ReadOnly, "database/*", db.QueryTimeoutSeconds, 30, true, db.Config.Placement))
{
    /// <summary>
    /// This name also prefixes the error codes of this tool.
    /// </summary>
    private const string Name = "db-query";

    /// <summary>
    /// The resource is built from the requested name as given.
    /// </summary>
    public override string ResolveResource(DbQueryRequest request) => "database/" + request.Connection;

    /// <summary>
    /// The SQL is refused at validation when SqlText finds a read-only problem.
    /// </summary>
    public override Task<ToolValidationResult> ValidateAsync(DbQueryRequest request, ToolContext context, CancellationToken cancellationToken) =>
        Task.FromResult(SqlText.ReadOnlyProblem(request.Sql) is { } problem
            ? ToolValidationResult.Failure(new ToolValidationError("sql", problem))
            : ToolValidationResult.Success);

    public override async Task<DbQueryResult> ExecuteAsync(DbQueryRequest request, ToolContext context, CancellationToken cancellationToken)
    {
        var connection = db.Connection(Name, request.Connection);
        // The check is repeated here, so the rule does not depend on ValidateAsync having run.
        if (SqlText.ReadOnlyProblem(request.Sql) is { } problem)
        {
            throw new ToolExecutionException($"{Name}.not_read_only", problem);
        }

        // The SQL is sent exactly as the request wrote it. RunAsync redacts the reply before it is
        // clipped.
        var output = await db.RunAsync(Name, connection, request.Sql, connection.Timeout, cancellationToken).ConfigureAwait(false);
        var (text, truncated) = DatabaseToolContext.Clip(output, connection.MaxOutputChars);
        return new DbQueryResult(connection.Name, text, truncated);
    }
}

/// <summary><c>db-explain</c> — the engine's plan for one reading statement, without running it.</summary>
internal sealed class DbExplainTool(DatabaseToolContext db)
    : ToolkitTool<DbQueryRequest, DbExplainResult>(Define("db-explain",
        "the database's execution plan for one read-only SQL statement, without running it",
        ToolOperation.Read, SideEffectKind.None, RiskTier.ReadOnly, "database/*", db.QueryTimeoutSeconds, 30, true, db.Config.Placement))
{
    /// <summary>
    /// This name also prefixes the error codes of this tool.
    /// </summary>
    private const string Name = "db-explain";

    /// <summary>
    /// The resource is built from the requested name as given.
    /// </summary>
    public override string ResolveResource(DbQueryRequest request) => "database/" + request.Connection;

    public override async Task<DbExplainResult> ExecuteAsync(DbQueryRequest request, ToolContext context, CancellationToken cancellationToken)
    {
        var connection = db.Connection(Name, request.Connection);
        if (SqlText.ReadOnlyProblem(request.Sql) is { } problem)
        {
            throw new ToolExecutionException($"{Name}.not_read_only", problem);
        }

        // The prefix is added to the Text of the first split statement, not to the raw request.
        var statement = SqlText.Split(request.Sql)[0];
        // Statements that already explain or describe are refused, so the tool never builds a
        // doubled prefix such as "EXPLAIN EXPLAIN".
        if (statement.Words[0] is "EXPLAIN" or "SHOW" or "DESCRIBE" or "DESC")
        {
            throw new ToolExecutionException($"{Name}.not_explainable", "give the statement itself; the tool adds EXPLAIN");
        }

        // The sqlserver family has no prefix here, so db-explain refuses it even though
        // db-inspect-schema has a catalogue query for it.
        var prefix = DatabaseEngines.Family(connection.Engine) switch
        {
            "postgres" or "mysql" => "EXPLAIN ",
            "sqlite" => "EXPLAIN QUERY PLAN ",
            _ => throw new ToolExecutionException($"{Name}.unsupported_engine", $"{Name} does not know how engine '{connection.Engine}' explains"),
        };
        // The prefixed statement runs through RunAsync, which redacts the reply and turns a server
        // refusal into this tool's query_failed error.
        var output = await db.RunAsync(Name, connection, prefix + statement.Text, connection.Timeout, cancellationToken).ConfigureAwait(false);
        var (text, truncated) = DatabaseToolContext.Clip(output, connection.MaxOutputChars);
        return new DbExplainResult(connection.Name, text, truncated);
    }
}

/// <summary>Engine names as the connections file may spell them, folded to one family each.</summary>
internal static class DatabaseEngines
{
    /// <summary>
    /// An unlisted spelling comes back trimmed and lowercased, so lookups by family then fail for
    /// it. "mariadb" folds to "mysql" and so gets the plain EXPLAIN prefix.
    /// </summary>
    public static string Family(string engine) => engine.Trim().ToLowerInvariant() switch
    {
        "postgres" or "postgresql" or "pg" => "postgres",
        "mysql" or "mariadb" => "mysql",
        "sqlite" or "sqlite3" => "sqlite",
        "sqlserver" or "mssql" => "sqlserver",
        var other => other,
    };
}
