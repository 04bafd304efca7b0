using System.Collections.Immutable;
using System.Security;
using System.Text.Encodings.Web;
using System.Text.Json;
using AgentPlatform.Abstractions;
using Microsoft.Extensions.Options;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// The database toolkit's call port: executes one SQL string against a connection within a
/// timeout.
/// </summary>
public interface IDatabaseBackend
{
    /// <summary>
    /// The timeout bounds the query itself; the token cancels independently of it. The SQL is
    /// passed through as one string.
    /// </summary>
    Task<DatabaseResult> ExecuteAsync(DatabaseConnection connection, string sql, TimeSpan timeout, CancellationToken ct);
}
