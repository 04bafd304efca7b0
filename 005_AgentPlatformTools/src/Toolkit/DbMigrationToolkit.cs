using System.Collections.Generic;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// Input to planning or testing a migration: names the target connection, the script file and the
/// digest the caller expects that file to have.
/// </summary>
public sealed record DbMigrationRequest(string Connection, string File, string Digest);

public sealed record DbMigrationFinding(string Code, string Severity, string Message);

public sealed record DbPlannedStatement(
    int Index,
    string Class,
    string Summary,
    IReadOnlyList<DbMigrationFinding> Findings);

/// <summary>
/// Plan outcome; Destructive, ApplyAllowed and RequiresBackup are reported separately.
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

public sealed record DbBackupRequest(string Connection);
