namespace AgentPlatform.Infrastructure.DependencyInjection;

/// <summary>
/// Wiring options for the local platform.
/// </summary>
public sealed class AgentPlatformOptions
{
    /// <summary>
    /// Durability choice.
    /// </summary>
    public PersistenceMode Persistence { get; set; }

    /// <summary>
    /// SQLite connection string; required when Persistence is Sqlite.
    /// </summary>
    public string? ConnectionString { get; set; }

    /// <summary>
    /// When true, AddAgentPlatform() registers the seven GLOBAL Postgres
    /// coordination authorities (ADR-026) behind the single-node LOCAL facades —
    /// same consumer contracts, shared truth. Requires PostgresOptions.ConnectionString.
    /// </summary>
    public bool DistributedCoordination { get; set; }
}
