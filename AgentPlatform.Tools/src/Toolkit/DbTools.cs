/*
 * Declares immutable records that carry requests to and results from the db-* tools, covering
 * connection listing, schema inspection, queries, plans and migration files. The Description
 * attributes on request properties tell callers what each input should hold. They say that
 * connection names come from the db-list-connections result.
 */
using System.ComponentModel;
using System.Text.Json;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>The parameterless request of <c>db-list-connections</c>.</summary>
public sealed record DbListConnectionsRequest;

public sealed record DbConnectionInfo(string Name, string Engine, string Description,
    bool Migrations, string TestConnection, bool Backup);

public sealed record DbListConnectionsResult(IReadOnlyList<DbConnectionInfo> Connections);

/// <summary>
/// Table defaults to null, so a caller may leave it out; its Description says that an omitted table
/// means every table.
/// </summary>
public sealed record DbInspectSchemaRequest(
    [property: Description("The connection name, as db-list-connections gives it.")] string Connection,
    [property: Description("A table (or schema.table) to show the columns of; leave out for every table.")] string? Table = null);

public sealed record DbInspectSchemaResult(string Connection, string Engine, string Output,
    bool Truncated);

public sealed record DbQueryRequest(
    [property: Description("The connection name, as db-list-connections gives it.")] string Connection,
    [property: Description("One reading SQL statement (SELECT, WITH, VALUES, SHOW, …).")] string Sql);

public sealed record DbQueryResult(string Connection, string Output, bool Truncated);

public sealed record DbExplainResult(string Connection, string Plan, bool Truncated);

public sealed record DbMigrationFileRequest(
    [property: Description("The connection the migration is for.")] string Connection,
    [property: Description("Workspace path of the migration's SQL file.")] string File);
