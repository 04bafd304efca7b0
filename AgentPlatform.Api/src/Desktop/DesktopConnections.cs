
namespace AgentPlatform.Api.Desktop;

//
// Read models for the desktop's “Agent Connections” panel — the GUI's
// answer to “what can the agent do right now, and through which tool
// servers?”.
//

/// <summary>One tool server, joined with its live runtime state.</summary>
public sealed record ConnectionView(
    string Name,
    bool Enabled,
    string Transport,
    string State,
    string? Error,
    IReadOnlyList<string> Tools,
    IReadOnlyList<string> Actions);

/// <summary>GET /api/v1/connections.</summary>
public sealed class DesktopConnections(IReadOnlyList<ConnectionView> all)
{
    /// <summary>
    /// Holds the list given to the constructor, with one ConnectionView per tool server. The class
    /// builds no list of its own and applies no filtering or ordering here.
    /// </summary>
    public IReadOnlyList<ConnectionView> All { get; } = all;
}
