using Microsoft.EntityFrameworkCore;

namespace AgentPlatform.Infrastructure.Persistence;

/// <summary>
/// Idempotent additive upgrade for EXISTING databases: <c>EnsureCreatedAsync</c> creates tables of a
/// fresh database but never alters a table that already exists, so a column added later needs an
/// additive ALTER. Every added column is nullable, so it can NEVER rewrite or drop data, and
/// each is guarded by IF NOT EXISTS (Postgres) or a pragma_table_info check (SQLite), so a rerun
/// is a no-op. Other providers are left untouched.
/// </summary>
public static class SchemaUpgrader
{
    /// <summary>
    /// Only nullable TEXT columns are listed here, so an ALTER never has to fill existing rows.
    /// Table and column names are spliced into raw SQL, so each entry must be a fixed identifier.
    /// </summary>
    private static readonly (string Table, string Column)[] AddedTextColumns =
    {
        ("Tasks", "TenantId"),
        ("Tasks", "DataPlacement"),
        ("Tasks", "BudgetCeilingJson"),
    };

    public static async Task UpgradeAsync(AgentPlatformDbContext db, CancellationToken ct)
    {
        if (db.Database.IsSqlite())
        {
            foreach (var (table, column) in AddedTextColumns)
            {
                var sql = $"SELECT name AS \"Value\" FROM pragma_table_info('{table}')";
                var columns = await db.Database.SqlQueryRaw<string>(sql).ToListAsync(ct).ConfigureAwait(false);
                // SQLite has no ADD COLUMN IF NOT EXISTS, so the existing column names are read
                // first. Matching ignores case, just as SQLite's identifier matching does.
                if (columns.Contains(column, StringComparer.OrdinalIgnoreCase))
                    continue;
                var ddl = $"ALTER TABLE \"{table}\" ADD COLUMN \"{column}\" TEXT NULL";
                await db.Database.ExecuteSqlRawAsync(ddl, ct).ConfigureAwait(false);
            }
        }
        else if (db.Database.IsNpgsql())
        {
            foreach (var (table, column) in AddedTextColumns)
            {
                var ddl = $"ALTER TABLE \"{table}\" ADD COLUMN IF NOT EXISTS \"{column}\" text NULL";
                await db.Database.ExecuteSqlRawAsync(ddl, ct).ConfigureAwait(false);
            }
        }
        else
        {
            // Other providers get no index either, since TenantId may not exist there.
            return;
        }
        // The index on the column we just added.
        var createIndex = "CREATE INDEX IF NOT EXISTS \"IX_Tasks_TenantId\" ON \"Tasks\" (\"TenantId\")";
        // Runs after the column loop because the index needs TenantId to exist. IF NOT EXISTS
        // keeps a rerun a no-op.
        await db.Database.ExecuteSqlRawAsync(createIndex, ct).ConfigureAwait(false);
    }
}
