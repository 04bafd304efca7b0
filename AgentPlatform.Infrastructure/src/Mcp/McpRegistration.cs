using AgentPlatform.Abstractions;
using AgentPlatform.Tools.Mcp;

namespace AgentPlatform.Infrastructure.Mcp;

/// <summary>
/// The single infrastructure-side place that composes the Tools-layer <see cref="McpClient"/> with
/// the narrow <see cref="IMcpTransport"/> contract.
///
/// The Tools layer deliberately knows nothing about concrete transport types and the Infrastructure
/// layer deliberately knows nothing about <c>McpClient</c>'s internals - keeping both halves
/// independently testable.
/// </summary>
public static class McpRegistration
{
    /// <summary>
    /// Connects to an MCP endpoint over the given transport and imports its current tool surface
    /// as governed <see cref="IExecutableTool"/> capabilities.
    /// </summary>
    public static async Task<IReadOnlyList<IExecutableTool>> ImportServerToolsAsync(
        IMcpTransport transport, McpImportOptions options, TimeProvider timeProvider,
        CancellationToken cancellationToken)
    {
        // Each import builds a fresh client over the caller's transport. The client identifies
        // itself with this fixed name and version.
        var client = new McpClient(transport, "AgentPlatform", "1.0.0");
        // Governance defaults, overrides and pins all come from options; the TimeProvider is
        // handed to the importer.
        return await new McpToolImporter(timeProvider).ImportAsync(client, options, cancellationToken).ConfigureAwait(false);
    }
}
