using System.Collections.Generic;

namespace AgentPlatform.Abstractions;

/// <summary>
/// A machine-checkable goal criterion.
/// </summary>
/// <param name="Id">Stable identifier.</param>
/// <param name="Description">Human-readable description.</param>
/// <param name="Check">The evaluator name.</param>
/// <param name="Parameters">Check-specific parameters.</param>
/// <param name="Required">Whether this criterion must be met or is informational.</param>
public sealed record GoalCriterion(
    string Id,
    string Description,
    string Check,
    IReadOnlyDictionary<string, string>? Parameters = null,
    bool Required = true)
{
    /// <summary>
    /// Returns the parameter value for the given name, or null if missing.
    /// </summary>
    public string? Parameter(string name) =>
        Parameters is not null && Parameters.TryGetValue(name, out var v) ? v : null;
}
