using AgentPlatform.Abstractions;

namespace AgentPlatform.Api.Desktop;

/// One machine in the desktop fleet: its name, prompt, whether it's online, the agent kinds it runs and its OS name.
public sealed record NodeInfo(string Name, string Prompt, bool Online, IReadOnlyList<string> Agents, string Os);
/// A node run: where it is now, and the reply when it's finished.
public sealed record NodeRunState(string Status, string Summary, string Reply);
