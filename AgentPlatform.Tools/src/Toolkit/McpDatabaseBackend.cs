using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using AgentPlatform.Tools.Mcp;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// Runs SQL through a database's MCP server: each connection's tool (default <c>query</c>) is
/// called with the SQL in its argument (default <c>sql</c>), as the reference Postgres server
/// takes it. One transport and client per connection name, made on first use and kept; a server
/// error, an <c>isError</c> result or a timeout comes back as a failed
/// <see cref="DatabaseResult"/>.
/// </summary>
public sealed class McpDatabaseBackend(Func<DatabaseConnection, IMcpTransport> transportFactory) : IDatabaseBackend, IDisposable
{
    private readonly ConcurrentDictionary<string, Lazy<(IMcpTransport Transport, McpClient Client)>> _servers = new(StringComparer.Ordinal);

    public async Task<DatabaseResult> ExecuteAsync(DatabaseConnection connection, string sql, TimeSpan timeout, CancellationToken ct)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout);
        try
        {
            var client = _servers.GetOrAdd(connection.Name, _ => new(() =>
            {
                var transport = transportFactory(connection);
                return (transport, new McpClient(transport, "AgentPlatform", "1.0.0"));
            })).Value.Client;
            var result = await client.CallToolAsync(connection.Tool ?? "query",
                new JsonObject { [connection.SqlArgument ?? "sql"] = sql }, null, limit.Token).ConfigureAwait(false);
            var content = await McpContent.ReadAsync(result, null, connection.Name, limit.Token).ConfigureAwait(false);
            if (content.IsError)
            {
                return DatabaseResult.Failure(content.Text.Length > 0 ? content.Text : "the database server reported an error");
            }

            return new DatabaseResult(true, content.Text, null, Rows(content.Text));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return DatabaseResult.Failure($"the query did not finish within {timeout}");
        }
        catch (McpException e)
        {
            return DatabaseResult.Failure(e.Message);
        }
        catch (Exception e) when (e is IOException or HttpRequestException or JsonException or System.ComponentModel.Win32Exception)
        {
            return DatabaseResult.Failure($"the database server of '{connection.Name}' could not be reached: {e.Message}");
        }
    }

    /// <summary>Disposes the transports it made (a stdio server's process ends with it).</summary>
    public void Dispose()
    {
        foreach (var server in _servers.Values.Where(s => s.IsValueCreated))
        {
            (server.Value.Transport as IDisposable)?.Dispose();
        }

        _servers.Clear();
    }

    /// <summary>
    /// The text as a JSON array of rows, when it is one or an object whose <c>rows</c> is one (as
    /// a writing server's tool answers, e.g. enhanced-postgres-mcp-server's <c>execute</c>).
    /// </summary>
    private static JsonElement? Rows(string text)
    {
        var trimmed = text.TrimStart();
        if (!trimmed.StartsWith('[') && !trimmed.StartsWith('{'))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(trimmed);
            var rows = document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("rows", out var inner)
                ? inner : document.RootElement;
            return rows.ValueKind == JsonValueKind.Array ? rows.Clone() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
