using AgentPlatform.Abstractions;
using AgentPlatform.Infrastructure.Persistence;
using Npgsql;

namespace AgentPlatform.Infrastructure.Coordination;

/// <summary>
/// A durable <see cref="ITaskQueue"/> backed by PostgreSQL — the cross‑process queue.
/// Multiple orchestration workers — in the same process or different ones
/// — pull from one shared queue, so the platform scales out instead of running on a
/// single machine.
/// </summary>
/// <remarks>
/// <para>
/// <b>Claiming is atomic and non‑blocking.</b> A task is claimed with
/// <c>DELETE … WHERE id = (SELECT … FOR UPDATE SKIP LOCKED LIMIT 1) RETURNING</c>:
/// concurrent workers each skip over rows another worker has locked, so exactly one
/// worker receives each task, and no connection is held while waiting for work. When
/// the queue is empty, <see cref="DequeueAsync"/> polls on <see cref="PollInterval"/>.
/// </para>
/// <para>
/// <b>Recovery.</b> Because a claimed task is gone from the table, a worker that dies
/// right after claiming loses its task. That is the accepted trade‑off versus an
/// unbounded queue here; a claim‑lease/visibility‑timeout would add re‑delivery.
/// </para>
/// </remarks>
public sealed class PostgresTaskQueue : ITaskQueue
{
    /// <summary>The queue table DDL.</summary>
    public const string CreateTableSql = """
        CREATE TABLE IF NOT EXISTS agent_task_queue (
            id         BIGSERIAL PRIMARY KEY,
            task_json  TEXT NOT NULL,
            enqueued_at TIMESTAMPTZ NOT NULL DEFAULT now()
        );
        """;

    /// <summary>
    /// This bounds both the pickup delay after an enqueue and the polling load per idle worker.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);
    private readonly NpgsqlDataSource _dataSource;

    /// <summary>Creates a queue over <paramref name="dataSource"/>.</summary>
    public PostgresTaskQueue(NpgsqlDataSource dataSource) => _dataSource = dataSource;

    /// <summary>Creates the queue table if missing. Idempotent.</summary>
    public async Task EnsureCreatedAsync(CancellationToken ct)
    {
        // Safe to call repeatedly because the DDL uses IF NOT EXISTS.
        await using NpgsqlConnection connection = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using NpgsqlCommand command = connection.CreateCommand();
        command.CommandText = CreateTableSql;
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task EnqueueAsync(AgentTask task, CancellationToken ct)
    {
        await using NpgsqlConnection connection = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using NpgsqlCommand command = connection.CreateCommand();
        command.CommandText = "INSERT INTO agent_task_queue (task_json) VALUES (@json)";
        // The task is serialized with the shared Json helper so DequeueAsync can read it back.
        command.Parameters.AddWithValue("json", Json.Serialize(task));
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<AgentTask?> DequeueAsync(CancellationToken ct)
    {
        // Cancellation yields null rather than an exception, so callers treat null as "stop".
        while (!ct.IsCancellationRequested)
        {
            string? json;
            try
            {
                json = await TryClaimAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return null;
            }
            catch (NpgsqlException)
            {
                // The database is unreachable for now (readiness answers 503): poll again rather
                // than end the worker, and with it the host.
                json = null;
            }

            if (json is not null)
            {
                // The row is already deleted here, so a deserialization failure loses the task.
                return Json.Deserialize<AgentTask>(json);
            }

            try
            {
                // An empty queue is checked again every 250 ms; no connection is held during the
                // wait.
                await Task.Delay(PollInterval, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
        }

        return null;
    }

    /// <summary>
    /// Atomically removes and returns the oldest queued task's JSON, or <c>null</c> when
    /// the queue is empty. <c>SKIP LOCKED</c> makes this safe under concurrent dequeuers.
    /// </summary>
    private async Task<string?> TryClaimAsync(CancellationToken ct)
    {
        await using NpgsqlConnection connection = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using NpgsqlCommand command = connection.CreateCommand();
        // ORDER BY id gives oldest-first, since BIGSERIAL ids rise with each insert; SKIP LOCKED
        // lets a concurrent claimer take the next row instead of waiting on the locked one.
        command.CommandText = """
            DELETE FROM agent_task_queue
            WHERE id = (
                SELECT id FROM agent_task_queue
                ORDER BY id
                FOR UPDATE SKIP LOCKED
                LIMIT 1
            )
            RETURNING task_json;
            """;
        // The claim runs with CancellationToken.None so a started DELETE finishes and its row is
        // returned rather than lost; cancellation is honoured only while opening the connection.
        object? value = await command.ExecuteScalarAsync(CancellationToken.None).ConfigureAwait(false);
        // A null scalar means no row matched, because every stored row has a non-null task_json.
        return value as string;
    }
}
