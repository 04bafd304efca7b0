/*
 * Runs the migration workflow for a SQL file in the workspace. MigrationPlanner splits the text
 * with SqlText and gives each statement a class and findings, graded destructive or warning. The
 * four tools share one DatabaseToolContext. db-plan-migration reports the statements, the sha256
 * digest and the steps the connection's policy asks for. db-test-migration runs the file on the
 * test connection and records a success in Tested. db-backup writes a timestamped dump.
 * db-apply-migration checks the digest again, plans again, and requires that the migration was not
 * applied yet, that it has an entry in Tested when a test connection is set, and that a recent
 * enough backup exists when one is required; it then records the migration in Applied. The digest
 * that the caller passes back ties testing and applying to the exact bytes that were planned.
 */
using System.Globalization;
using System.Text;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// Reads a migration statement by statement and names what in it destroys or risks data. A
/// lexical reading (see <see cref="SqlText"/>): it flags, it does not prove anything safe.
/// </summary>
internal static class MigrationPlanner
{
    /// <summary>
    /// Destructive findings are the only ones that can refuse a plan or an apply. Warnings are
    /// reported and never block.
    /// </summary>
    public const string Destructive = "destructive";
    /// <summary>
    /// A warning is a risk worth reading that still lets the migration proceed.
    /// </summary>
    public const string Warning = "warning";

    /// <summary>
    /// Statements are numbered from 1, in the order SqlText.Split returns them.
    /// </summary>
    public static IReadOnlyList<DbPlannedStatement> Plan(string sql) =>
        SqlText.Split(sql).Select((statement, index) => Statement(index + 1, statement)).ToList();

    private static DbPlannedStatement Statement(int index, SqlText.Statement statement)
    {
        var words = statement.Words;
        var head = words[0];
        var findings = new List<DbMigrationFinding>();
        // Only the leading word decides the class, compared against upper-case keywords. A
        // statement that starts with anything unlisted, such as WITH, is classed as "other".
        var @class = head switch
        {
            "CREATE" => "create",
            "ALTER" => "alter",
            "DROP" => "drop",
            "TRUNCATE" => "truncate",
            "INSERT" or "UPDATE" or "DELETE" or "MERGE" or "COPY" => "data",
            "BEGIN" or "START" or "COMMIT" or "END" or "ROLLBACK" or "SAVEPOINT" or "RELEASE" => "transaction",
            "GRANT" or "REVOKE" => "privilege",
            _ => "other",
        };

        switch (head)
        {
            case "DROP":
                // A DROP with no second word is reported as dropping an "object". Dropping an
                // index, constraint, trigger or sequence is a warning. Every other kind, such as
                // TABLE, VIEW or SCHEMA, is destructive, so "DROP TABLE users" gives "drops a
                // table and everything in it".
                var what = words.Count > 1 ? words[1] : "OBJECT";
                findings.Add(what is "INDEX" or "CONSTRAINT" or "TRIGGER" or "SEQUENCE"
                    ? new DbMigrationFinding("drop-" + what.ToLowerInvariant(), Warning, $"drops a {what.ToLowerInvariant()}")
                    : new DbMigrationFinding("drop", Destructive, $"drops a {what.ToLowerInvariant()} and everything in it"));
                break;
            case "TRUNCATE":
                findings.Add(new DbMigrationFinding("truncate", Destructive, "removes every row of the table"));
                break;
            // The guarded case must come before the plain one. A WHERE anywhere among the
            // statement's words counts, so "DELETE FROM t WHERE id = 1" is only a warning.
            case "DELETE" when !words.Contains("WHERE"):
                findings.Add(new DbMigrationFinding("delete-all", Destructive, "deletes every row: there is no WHERE"));
                break;
            case "DELETE":
                findings.Add(new DbMigrationFinding("delete", Warning, "deletes rows"));
                break;
            // An UPDATE that has a WHERE gets no finding at all, because there is no unguarded
            // UPDATE case.
            case "UPDATE" when !words.Contains("WHERE"):
                findings.Add(new DbMigrationFinding("update-all", Destructive, "overwrites every row: there is no WHERE"));
                break;
            case "ALTER":
                Alter(words, findings);
                break;
            // SAVEPOINT and RELEASE are classed as transaction statements but not flagged.
            case "BEGIN" or "START" or "COMMIT" or "END" or "ROLLBACK":
                findings.Add(new DbMigrationFinding("transaction-control", Warning,
                    "the file is applied as one unit; its own transaction statements split that unit"));
                break;
        }

        return new DbPlannedStatement(index, @class, SqlText.Summary(statement.Text), findings);
    }

    /// <summary>
    /// Every word after ALTER is examined, so one statement can yield several findings. "ALTER
    /// TABLE t DROP COLUMN a, RENAME b TO c" gives drop-column and rename.
    /// </summary>
    private static void Alter(IReadOnlyList<string> words, List<DbMigrationFinding> findings)
    {
        for (var i = 1; i < words.Count; i++)
        {
            // At the last word next is empty, so the guards below can test it without a bounds
            // check.
            var next = i + 1 < words.Count ? words[i + 1] : string.Empty;
            switch (words[i])
            {
                case "DROP" when next is "COLUMN":
                    findings.Add(new DbMigrationFinding("drop-column", Destructive, "drops a column and its data"));
                    break;
                case "DROP" when next is "CONSTRAINT" or "DEFAULT" or "NOT" or "INDEX" or "PRIMARY" or "FOREIGN":
                    findings.Add(new DbMigrationFinding("drop-constraint", Warning, "drops a constraint or default"));
                    break;
                // A DROP followed by IF, or at the very end, adds nothing here. Any other
                // following word is read as a column name, so "ALTER TABLE t DROP c" is
                // destructive.
                case "DROP" when next is not ("IF" or ""):
                    // MySQL's ALTER TABLE t DROP c drops a column without saying COLUMN.
                    findings.Add(new DbMigrationFinding("drop-column", Destructive, "drops a column and its data"));
                    break;
                // TYPE covers forms such as "ALTER COLUMN c TYPE bigint", and MODIFY is the MySQL
                // form. Either word anywhere after ALTER adds the finding.
                case "TYPE" or "MODIFY":
                    findings.Add(new DbMigrationFinding("type-change", Warning, "changes a column's type: values may be rewritten or cut"));
                    break;
                case "RENAME":
                    findings.Add(new DbMigrationFinding("rename", Warning, "renames: readers of the old name break"));
                    break;
                // NOT, NULL and DEFAULT are searched in all words from this ADD onward. "ADD
                // COLUMN c int NOT NULL" warns, while "… NOT NULL DEFAULT 0" does not.
                case "ADD" when words.Skip(i).Contains("NOT") && words.Skip(i).Contains("NULL") && !words.Skip(i).Contains("DEFAULT"):
                    findings.Add(new DbMigrationFinding("not-null-without-default", Warning, "adds a NOT NULL column without a default: fails on a table with rows"));
                    break;
            }
        }
    }
}

/// <summary><c>db-plan-migration</c> — what a workspace migration file would do, and whether it may be applied.</summary>
internal sealed class DbPlanMigrationTool(DatabaseToolContext db)
    : ToolkitTool<DbMigrationFileRequest, DbPlanMigrationResult>(Define("db-plan-migration",
        "read a SQL migration file from the workspace and list its statements, what each destroys or risks, its digest, and the steps before it may be applied",
        ToolOperation.Analyze, SideEffectKind.None, RiskTier.ReadOnly, "workspace/*", 30, 30, true))
{
    /// <summary>
    /// This name also prefixes the error codes, as in "db-plan-migration.empty".
    /// </summary>
    private const string Name = "db-plan-migration";

    /// <summary>
    /// The resource is the workspace file being read, not the database.
    /// </summary>
    public override string ResolveResource(DbMigrationFileRequest request) => WorkspaceResource(request.File);

    public override Task<DbPlanMigrationResult> ExecuteAsync(DbMigrationFileRequest request, ToolContext context, CancellationToken cancellationToken)
    {
        // The connection and its policy are checked before the file is read, so an unknown,
        // disabled or migration-less connection fails first.
        var connection = db.Connection(Name, request.Connection);
        var migrations = db.Migrations(Name, connection);
        // Planning reads the file without a digest to match, because this is where the digest is
        // first produced.
        var (text, digest) = db.ReadMigration(Name, request.File);
        var statements = MigrationPlanner.Plan(text);
        if (statements.Count == 0)
        {
            throw new ToolExecutionException($"{Name}.empty", $"'{request.File}' holds no SQL statement");
        }

        // Only destructive findings count here. A file with nothing but warnings is always
        // allowed.
        var destructive = statements.Any(s => s.Findings.Any(f => f.Severity == MigrationPlanner.Destructive));
        var allowed = !destructive || migrations.AllowDestructive;
        var steps = new List<string>();
        // A refusal leaves that sentence as the only step. Otherwise the steps run test, then
        // backup, then apply. With test connection "staging" and requireBackup set, the reply
        // reads "db-test-migration with this digest (runs on 'staging'), then db-backup, then
        // db-apply-migration with this digest".
        if (!allowed)
        {
            steps.Add($"not allowed: '{connection.Name}' takes no destructive migration; rewrite the file");
        }
        else
        {
            if (migrations.TestConnection is { } test)
            {
                steps.Add($"db-test-migration with this digest (runs on '{test}')");
            }

            if (migrations.RequireBackup)
            {
                steps.Add("db-backup");
            }

            steps.Add("db-apply-migration with this digest");
        }

        // A missing test connection is reported as an empty string.
        return Task.FromResult(new DbPlanMigrationResult(connection.Name, request.File, digest, statements, destructive, allowed,
            migrations.TestConnection ?? string.Empty, migrations.RequireBackup, string.Join(", then ", steps)));
    }
}

/// <summary><c>db-test-migration</c> — runs a planned migration on the connection's test database.</summary>
internal sealed class DbTestMigrationTool(DatabaseToolContext db)
    : ToolkitTool<DbMigrationRequest, DbTestMigrationResult>(Define("db-test-migration",
        "run a planned migration file on the connection's test database and report whether it passed",
        ToolOperation.Write, SideEffectKind.ExternalNetwork, RiskTier.ReversibleWrite, "database/*", db.MigrationTimeoutSeconds, 10, false, db.Config.Placement))
{
    /// <summary>
    /// This name also prefixes the error codes of this tool.
    /// </summary>
    private const string Name = "db-test-migration";

    /// <summary>
    /// The resource is the test database, since that is what gets written. If the named connection
    /// is unknown, disabled, or lacks a migration policy or a test connection, no resource is given
    /// and ExecuteAsync fails with its own code.
    /// </summary>
    public override string? ResolveResource(DbMigrationRequest request) =>
        db.Config.Enabled(request.Connection)?.Migrations?.TestConnection is { } test ? "database/" + test : null;

    public override async Task<DbTestMigrationResult> ExecuteAsync(DbMigrationRequest request, ToolContext context, CancellationToken cancellationToken)
    {
        var connection = db.Connection(Name, request.Connection);
        var migrations = db.Migrations(Name, connection);
        var testName = migrations.TestConnection
                       ?? throw new ToolExecutionException($"{Name}.no_test_connection", $"'{connection.Name}' has no test connection");
        // The test connection is looked up like any other, so it has to be enabled here even
        // though the file may mark it disabled.
        var test = db.Connection(Name, testName);
        // The digest is checked before anything runs, so an edited file is never tested under an
        // old plan.
        var (text, digest) = db.ReadPlannedMigration(Name, request.File, request.Digest);

        // The whole file goes to the backend in one call, bounded by the policy's migration
        // timeout rather than the connection's query timeout.
        var result = await db.Backend.ExecuteAsync(test, text, migrations.Timeout, cancellationToken).ConfigureAwait(false);
        // The success is stored under the target connection's name, not the test connection's,
        // because that is the key db-apply-migration looks up.
        if (result.Succeeded)
        {
            db.Tested[DatabaseToolContext.Key(connection.Name, digest)] = db.Clock.GetUtcNow();
        }

        // A failed run still returns a result with the server's error as its output. The text is
        // redacted first and then clipped to the target connection's MaxOutputChars.
        var (output, truncated) = DatabaseToolContext.Clip(
            db.Redact(result.Succeeded ? result.Output : result.Error ?? "no reason given"), connection.MaxOutputChars);
        return new DbTestMigrationResult(connection.Name, test.Name, digest, result.Succeeded, output, truncated);
    }
}

/// <summary><c>db-backup</c> — runs the connection's dump command into the backup directory.</summary>
internal sealed class DbBackupTool(DatabaseToolContext db)
    : ToolkitTool<DbBackupRequest, DbBackupResult>(Define("db-backup",
        "dump a database connection to a backup file with its configured dump command, before a migration",
        ToolOperation.Execute, SideEffectKind.ProcessExecution, RiskTier.ReversibleWrite, "database/*", db.BackupTimeoutSeconds, 5, false))
{
    /// <summary>
    /// This name also prefixes the error codes of this tool.
    /// </summary>
    private const string Name = "db-backup";

    /// <summary>An argument holding this is given the dump file's path; without one, stdout is the dump.</summary>
    private const string FilePlaceholder = "{file}";

    /// <summary>How much of a dump written to stdout is taken.</summary>
    private const int MaxStdoutDump = 256 * 1024 * 1024;

    /// <summary>
    /// The resource is built from the requested name as given, before the connection is looked up.
    /// </summary>
    public override string ResolveResource(DbBackupRequest request) => "database/" + request.Connection;

    public override async Task<DbBackupResult> ExecuteAsync(DbBackupRequest request, ToolContext context, CancellationToken cancellationToken)
    {
        // Without a sandbox executor, the tool fails with the error that Unconfigured produces,
        // before it touches any file.
        var executor = db.Executor ?? throw Unconfigured(Name);
        var connection = db.Connection(Name, request.Connection);
        var backup = db.Migrations(Name, connection).Backup
                     ?? throw new ToolExecutionException($"{Name}.no_backup", $"'{connection.Name}' has no backup command");

        Directory.CreateDirectory(db.Config.BackupDirectory);
        var now = db.Clock.GetUtcNow();
        // The stamp has the form name-yyyyMMddTHHmmssZ, in UTC and invariant culture, so it never
        // depends on local time or locale.
        var stamp = $"{connection.Name}-{now.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture)}";
        // A second dump within the same second gets a suffix rather than overwriting the first.
        var fileName = $"{stamp}.{backup.Extension}";
        // Numbering starts at 2, so within the same second the second dump gets "-2" and the third
        // "-3". Latest's "name-*.ext" pattern still matches these.
        for (var n = 2; File.Exists(Path.Combine(db.Config.BackupDirectory, fileName)); n++)
        {
            fileName = $"{stamp}-{n}.{backup.Extension}";
        }

        var path = Path.Combine(db.Config.BackupDirectory, fileName);
        // One {file} anywhere switches the tool to file mode. Every occurrence is replaced with
        // the full output path.
        var toFile = backup.Command.Any(a => a.Contains(FilePlaceholder, StringComparison.Ordinal));
        var argv = backup.Command.Select(a => a.Replace(FilePlaceholder, path, StringComparison.Ordinal)).ToList();
        // In file mode, output is capped at 64 KiB because it is only diagnostics. When the dump
        // comes on stdout, the cap is MaxStdoutDump. An env block that is empty is passed as null.
        var spec = SandboxSpec.Create(argv[0], argv[1..], string.Empty,
            new SandboxLimits(backup.Timeout, toFile ? 64 * 1024 : MaxStdoutDump, 16, 2048)) with
        {
            Environment = backup.Env.Count > 0 ? backup.Env : null,
        };

        var result = await executor.ExecuteAsync(spec, cancellationToken).ConfigureAwait(false);
        // A failed or timed-out run removes whatever partial file is there. File.Delete does not
        // throw when no file exists.
        if (result.TimedOut || result.ExitCode != 0)
        {
            File.Delete(path);
            // The message carries the last part of stderr, passed through Redact before it is
            // shown.
            var reason = result.TimedOut ? $"did not finish within {backup.Timeout}" : $"exited with {result.ExitCode}";
            throw new ToolExecutionException($"{Name}.failed",
                $"the dump command {reason}: {db.Redact(Tail(result.StdErr))}");
        }

        // In stdout mode, a truncated capture is refused rather than saved as a dump that looks
        // complete. The text is written as UTF-8 without a BOM.
        if (!toFile)
        {
            if (result.OutputTruncated)
            {
                throw new ToolExecutionException($"{Name}.too_large",
                    $"the dump on stdout is larger than {MaxStdoutDump} bytes; give the command a {FilePlaceholder} argument to write it to a file");
            }

            await File.WriteAllTextAsync(path, result.StdOut, new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
        }

        // This check covers both modes. In file mode it catches a command that ignored the path,
        // and an empty file is deleted.
        var written = new FileInfo(path);
        if (!written.Exists || written.Length == 0)
        {
            File.Delete(path);
            throw new ToolExecutionException($"{Name}.empty", "the dump command finished but wrote no dump");
        }

        // The reported time is the one taken before the dump began, the same one used in the file
        // name.
        return new DbBackupResult(connection.Name, fileName, written.Length, now);
    }

    /// <summary>The newest backup of <paramref name="connection"/> in the directory, if one is there.</summary>
    public static DateTimeOffset? Latest(DatabaseToolContext db, DatabaseConnection connection, DatabaseBackup backup)
    {
        // A directory that does not exist yet means there is no backup.
        var directory = new DirectoryInfo(db.Config.BackupDirectory);
        if (!directory.Exists)
        {
            return null;
        }

        // Age comes from each file's last write time, not from the stamp in its name, and
        // zero-length files are ignored. Max over an empty sequence of nullable values is null, so
        // finding no file gives null.
        return directory.EnumerateFiles($"{connection.Name}-*.{backup.Extension}")
            .Where(f => f.Length > 0)
            .Select(f => (DateTimeOffset?)new DateTimeOffset(f.LastWriteTimeUtc, TimeSpan.Zero))
            .Max();
    }

    /// <summary>
    /// Only the last 2000 characters are kept, marked with a leading ellipsis when cut.
    /// </summary>
    private static string Tail(string text) => text.Length <= 2000 ? text.Trim() : "…" + text[^2000..].Trim();
}

/// <summary><c>db-apply-migration</c> — applies a planned, tested and backed-up migration.</summary>
internal sealed class DbApplyMigrationTool(DatabaseToolContext db)
    : ToolkitTool<DbMigrationRequest, DbApplyMigrationResult>(Define("db-apply-migration",
        "apply a planned migration file to a database connection, once it passed on the test connection and a fresh backup exists where the connection asks for them",
        ToolOperation.Write, SideEffectKind.ExternalNetwork, RiskTier.IrreversibleOrHighImpact, "database/*", db.MigrationTimeoutSeconds, 5, false, db.Config.Placement))
{
    /// <summary>
    /// This name also prefixes the error codes of this tool.
    /// </summary>
    private const string Name = "db-apply-migration";

    public override string ResolveResource(DbMigrationRequest request) => "database/" + request.Connection;

    public override async Task<DbApplyMigrationResult> ExecuteAsync(DbMigrationRequest request, ToolContext context, CancellationToken cancellationToken)
    {
        var connection = db.Connection(Name, request.Connection);
        var migrations = db.Migrations(Name, connection);
        // The digest is checked first, so every later gate judges the bytes that were planned.
        var (text, digest) = db.ReadPlannedMigration(Name, request.File, request.Digest);
        // This is the same key db-test-migration writes, so its record of a pass is found here.
        var key = DatabaseToolContext.Key(connection.Name, digest);

        // The file is planned again from its current text, so the destructive gate holds even if
        // db-plan-migration was never called.
        var statements = MigrationPlanner.Plan(text);
        if (statements.Count == 0)
        {
            throw new ToolExecutionException($"{Name}.empty", $"'{request.File}' holds no SQL statement");
        }

        if (!migrations.AllowDestructive && statements.Any(s => s.Findings.Any(f => f.Severity == MigrationPlanner.Destructive)))
        {
            throw new ToolExecutionException($"{Name}.destructive", $"'{connection.Name}' takes no destructive migration (see db-plan-migration)");
        }

        // Because the key includes the digest, the same file applied again is refused. Any edit
        // changes the digest, and the digest check above then fails.
        if (db.Applied.ContainsKey(key))
        {
            throw new ToolExecutionException($"{Name}.already_applied", $"this migration was already applied to '{connection.Name}'");
        }

        // A pass on the test connection is required only when the policy names one.
        if (migrations.TestConnection is { } test && !db.Tested.ContainsKey(key))
        {
            throw new ToolExecutionException($"{Name}.untested", $"run db-test-migration first: this digest has not passed on '{test}'");
        }

        if (migrations.RequireBackup)
        {
            // Backup is non-null here because Parse refuses requireBackup without a backup block.
            // With a 24-hour limit, a newest dump 25 hours old is refused.
            var latest = DbBackupTool.Latest(db, connection, migrations.Backup!);
            if (latest is null || db.Clock.GetUtcNow() - latest.Value > migrations.BackupMaxAge)
            {
                throw new ToolExecutionException($"{Name}.backup_required",
                    $"run db-backup first: '{connection.Name}' needs a backup younger than {migrations.BackupMaxAge}");
            }
        }

        // The migration runs on the real connection, under the policy's migration timeout.
        var result = await db.Backend.ExecuteAsync(connection, text, migrations.Timeout, cancellationToken).ConfigureAwait(false);
        // Unlike the test tool, a failure here throws, and nothing is recorded in Applied.
        if (!result.Succeeded)
        {
            throw new ToolExecutionException($"{Name}.failed", $"'{connection.Name}' refused the migration: {db.Redact(result.Error ?? "no reason given")}");
        }

        // The migration is recorded only after the backend reports success.
        db.Applied[key] = db.Clock.GetUtcNow();
        var (output, truncated) = DatabaseToolContext.Clip(db.Redact(result.Output), connection.MaxOutputChars);
        return new DbApplyMigrationResult(connection.Name, request.File, digest, output, truncated);
    }
}
