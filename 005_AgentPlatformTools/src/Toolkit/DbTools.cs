using System.Text.Json;

namespace AgentPlatform.Tools.Toolkit;

public sealed record DbConnectionInfo(string Name, string Engine, string Description,
    bool Migrations, string TestConnection, bool Backup);

public sealed record DbListConnectionsResult(IReadOnlyList<DbConnectionInfo> Connections);

/// <summary>
/// Table is optional; null leaves the table unnamed, so the request covers the connection as a
/// whole rather than one table.
/// </summary>
public sealed record DbInspectSchemaRequest(string Connection, string? Table = null);

/// <summary>
/// Truncated tells the agent that Output is not the complete schema text.
/// </summary>
public sealed record DbInspectSchemaResult(string Connection, string Engine, string Output,
    bool Truncated);

public sealed record DbQueryRequest(string Connection, string Sql);

public sealed record DbQueryResult(string Connection, string Output, bool Truncated);

public sealed record DbExplainResult(string Connection, string Plan, bool Truncated);

public sealed record DbMigrationFileRequest(string Connection, string File);
