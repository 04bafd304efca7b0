/*
 * Records for a database migration workflow: a request naming a connection, SQL file and digest,
 * then results for planning, testing, backing up and applying. Each is a sealed positional record
 * with value equality and no logic.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// The property: target puts each Description attribute on the generated property rather than on
/// the constructor parameter.
/// </summary>
public sealed record DbMigrationRequest(
    [property: Description("The connection the migration is for.")] string Connection,
    [property: Description("Workspace path of the migration's SQL file.")] string File,
    [property: Description("The file's digest as db-plan-migration reported it.")] string Digest);

public sealed record DbMigrationFinding(string Code, string Severity, string Message);

/// <summary>
/// Equality compares the Findings list by reference, so two statements with equal but separate
/// lists are not equal.
/// </summary>
public sealed record DbPlannedStatement(
    int Index,
    string Class,
    string Summary,
    IReadOnlyList<DbMigrationFinding> Findings);

/// <summary>
/// No rule here ties Destructive, ApplyAllowed and RequiresBackup together.
/// </summary>
public sealed record DbPlanMigrationResult(
    string Connection,
    string File,
    string Digest,
    IReadOnlyList<DbPlannedStatement> Statements,
    bool Destructive,
    bool ApplyAllowed,
    string TestConnection,
    bool RequiresBackup,
    string Next);

public sealed record DbTestMigrationResult(
    string Connection,
    string TestConnection,
    string Digest,
    bool Passed,
    string Output,
    bool Truncated);

public sealed record DbBackupRequest(
    [property: Description("The connection to back up.")] string Connection);

/// <summary>A finished dump: its file name in the backup directory, size and time.</summary>
public sealed record DbBackupResult(string Connection, string File, long SizeBytes, DateTimeOffset CreatedAt);

/// <summary>An applied migration and what the server answered.</summary>
public sealed record DbApplyMigrationResult(
    string Connection,
    string File,
    string Digest,
    string Output,
    bool Truncated);
