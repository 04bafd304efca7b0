using AgentPlatform.Abstractions;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// Declarative database connections the <c>database</c> toolkit acts on.
/// </summary>
public sealed record DatabaseConnectionsConfig(
    IReadOnlyList<DatabaseConnection> Connections,
    DataPlacement Placement,
    string BackupDirectory,
    IReadOnlyList<string> Secrets)
{
    /// <summary>The named, enabled connection, if present.</summary>
    public DatabaseConnection? Enabled(string name)
        => Connections.FirstOrDefault(c => c.Name == name && c.Enabled);
}

/// <summary>One named connection (stdio command/args or url/headers) plus its engine policy.</summary>
public sealed record DatabaseConnection(
    string Name,
    string Engine,
    string Description,
    bool Enabled,
    string? Command,
    IReadOnlyList<string> Args,
    IReadOnlyDictionary<string, string> Env,
    string? Url,
    IReadOnlyDictionary<string, string> Headers,
    string? Tool,
    string? SqlArgument,
    TimeSpan Timeout,
    int MaxOutputChars,
    DatabaseMigrations? Migrations);

/// <summary>Per-engine migration policy.</summary>
public sealed record DatabaseMigrations(
    string? TestConnection,
    bool AllowDestructive,
    DatabaseBackup? Backup,
    bool RequireBackup,
    TimeSpan BackupMaxAge,
    TimeSpan Timeout);

/// <summary>Invalid or missing database-connections configuration.</summary>
public sealed class DatabaseConfigException : Exception
{
    /// <summary>
    /// Thrown when database-connection settings are invalid or missing, so callers can tell
    /// configuration faults apart from other failures. Only a message is carried, with no inner
    /// exception, so the text itself must name the connection and the offending setting, since
    /// nothing else identifies the problem.
    /// </summary>
    public DatabaseConfigException(string message) : base(message)
    {
    }
}
