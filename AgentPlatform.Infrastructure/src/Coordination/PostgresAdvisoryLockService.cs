using System.Security.Cryptography;
using System.Text;
using AgentPlatform.Abstractions;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace AgentPlatform.Infrastructure.Coordination;

/// <summary>
/// Advisory <see cref="IResourceLockService"/> over Postgres session-level locks
/// so a <c>scheduled-check</c> and a concurrent <c>event-triggered</c> run
/// targeting the same tenant+signal serialize on one held connection — the second claimant
/// gets <c>null</c>. Resources are hashed to a 64-bit
/// advisory-lock key (first 8 bytes of SHA-256, since
/// <c>pg_try_advisory_lock(bigint)</c> takes a signed key).
/// </summary>
/// <remarks>
/// Advisory locks are session-scoped, so the holder keeps its connection open for the
/// lock's whole life and releases by unlocking on that same session before disposing.
/// </remarks>
public sealed class PostgresAdvisoryLockService : IResourceLockService
{
    private readonly NpgsqlDataSource _dataSource;
    private readonly ILogger<PostgresAdvisoryLockService> _logger;

    public PostgresAdvisoryLockService(NpgsqlDataSource dataSource, ILogger<PostgresAdvisoryLockService> logger)
    {
        _dataSource = dataSource;
        _logger = logger;
    }

    public async Task<IAsyncDisposable?> TryAcquireAsync(string resource, TaskId holder, CancellationToken ct)
    {
        var key = DeriveKey(resource);
        // The connection is not returned to the caller: it either moves into the handle or is
        // disposed on every other path.
        var connection = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        try
        {
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT pg_try_advisory_lock(@key)";
            command.Parameters.AddWithValue("key", key);
            // pg_try_advisory_lock does not wait; false means another session holds the key right
            // now.
            var acquired = (bool)(await command.ExecuteScalarAsync(ct).ConfigureAwait(false))!;

            if (!acquired)
            {
                // Nothing was locked, so the connection can be closed straight away.
                await connection.DisposeAsync().ConfigureAwait(false);
                return null;
            }

            return new AdvisoryLockHandle(connection, key, _logger);
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    public static long DeriveKey(string resource)
    {
        // Distinct resources can share a key when their first 8 hash bytes match; they would then
        // block each other.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(resource));
        // Byte order follows the machine, so every process sharing locks must run on the same
        // endianness to agree on keys.
        return BitConverter.ToInt64(hash, 0);
    }

    // Disposal owns the held connection: unlock on the same session, then close it.
    private sealed class AdvisoryLockHandle : IAsyncDisposable
    {
        private readonly NpgsqlConnection _connection;
        private readonly long _key;
        private readonly ILogger _logger;

        public AdvisoryLockHandle(NpgsqlConnection connection, long key, ILogger logger)
        {
            _connection = connection;
            _key = key;
            _logger = logger;
        }

        public async ValueTask DisposeAsync()
        {
            try
            {
                await using (var command = _connection.CreateCommand())
                {
                    command.CommandText = "SELECT pg_advisory_unlock(@key)";
                    command.Parameters.AddWithValue("key", _key);
                    // No cancellation token is passed, so the unlock cannot be cut short during
                    // disposal.
                    await command.ExecuteScalarAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // Best-effort unlock: the lock releases when the session disconnects regardless.
                _logger.LogWarning(ex, "Failed to release advisory lock {Key}; it releases on session close.", _key);
            }
            finally
            {
                // Closing the connection even after a failed unlock ends the session, which drops
                // any advisory locks it still holds.
                await _connection.DisposeAsync().ConfigureAwait(false);
            }
        }
    }
}
