using AgentPlatform.Abstractions;

namespace AgentPlatform.Tools;

/// <summary>
/// Thrown by a tool to signal a structured, recoverable failure (distinct from an unexpected bug,
/// which still propagates normally). The adapter turns it into a failed result carrying its code.
/// </summary>
public sealed class ToolExecutionException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

public sealed class ToolRegistry : IToolRegistry
{
    private readonly Dictionary<string, IExecutableTool> _tools;

    public ToolRegistry(IEnumerable<IExecutableTool> tools)
    {
        _tools = new Dictionary<string, IExecutableTool>(StringComparer.Ordinal);
        foreach (var tool in tools)
        {
            // Names are matched ordinally, so names differing only in case both register; an exact
            // duplicate fails the whole registry.
            if (!_tools.TryAdd(tool.Definition.Name, tool))
            {
                throw new InvalidOperationException($"Duplicate tool name '{tool.Definition.Name}'.");
            }
        }

        // Built once after all registrations; the list is a snapshot and follows dictionary
        // enumeration order.
        Definitions = _tools.Values.Select(t => t.Definition).ToList();
    }

    public IReadOnlyList<ToolDefinition> Definitions { get; }

    /// <summary>
    /// When the name is absent, tool is null despite the non-nullable signature.
    /// </summary>
    public bool TryGet(string toolName, out IExecutableTool tool) => _tools.TryGetValue(toolName, out tool!);
}
