namespace AgentPlatform.Infrastructure.DependencyInjection;

/// <summary>How provenance and incidents are persisted.</summary>
public enum PersistenceMode
{
    /// <summary>Volatile, ephemeral. The default.</summary>
    InMemory,

    /// <summary>SQLite at a configured file path — durable, zero dependencies.</summary>
    Sqlite,

    /// <summary>A PostgreSQL database.</summary>
    Postgres,
}
