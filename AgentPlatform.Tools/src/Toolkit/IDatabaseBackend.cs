using System.Text.Json;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// The database toolkit's call port: executes one SQL string against a connection within a
/// timeout.
/// </summary>
public interface IDatabaseBackend
{
    /// <summary>
    /// The timeout bounds the query itself; the token cancels independently of it. The SQL is
    /// passed through as one string. A failed or timed-out query comes back as a result with
    /// <see cref="DatabaseResult.Succeeded"/> false, not as an exception.
    /// </summary>
    Task<DatabaseResult> ExecuteAsync(DatabaseConnection connection, string sql, TimeSpan timeout, CancellationToken ct);
}

/// <summary>
/// What one statement run gave back: the server's text output, or the error it reported.
/// </summary>
/// <param name="Succeeded">False when the server refused or failed the SQL, or the call timed out.</param>
/// <param name="Output">The server's output as text (empty on failure).</param>
/// <param name="Error">Why it failed; null on success.</param>
/// <param name="Rows">The output parsed as a JSON array of rows, when it is one (as the reference
/// Postgres MCP server answers); null otherwise.</param>
public sealed record DatabaseResult(bool Succeeded, string Output, string? Error = null, JsonElement? Rows = null)
{
    /// <summary>A failed run with its reason.</summary>
    public static DatabaseResult Failure(string error) => new(false, string.Empty, error);
}
