using System.Text.Json;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// An action a change target offers: its name, what it does and the schema of its arguments.
/// </summary>
/// <param name="Name">The action's name.</param>
/// <param name="Description">What the action does.</param>
/// <param name="Arguments">The action's argument schema.</param>
public sealed record ChangeAction(string Name, string Description, JsonElement Arguments);
