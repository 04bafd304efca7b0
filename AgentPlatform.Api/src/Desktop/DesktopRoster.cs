using AgentPlatform.Abstractions;

namespace AgentPlatform.Api.Desktop;

/// <summary>
/// The agents and the collectives registered this session, by role name. The two are kept apart:
/// <see cref="FindByRole"/> finds agents only, <see cref="FindCollective"/> collectives only.
/// </summary>
public sealed class DesktopRoster
{
    private readonly Lock _lock = new();
    private readonly Dictionary<string, AgentCharter> _agents = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, AgentCharter> _collectives = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The registered agents, in role order.</summary>
    public IReadOnlyList<AgentCharter> All
    {
        get
        {
            using (_lock.EnterScope())
            {
                return _agents.Values.OrderBy(c => c.Role.Value, StringComparer.Ordinal).ToList();
            }
        }
    }

    /// <summary>Adds an agent, replacing one with the same role.</summary>
    public void Add(AgentCharter charter)
    {
        using (_lock.EnterScope()) _agents[charter.Role.Value] = charter;
    }

    public AgentCharter? FindByRole(string role)
    {
        using (_lock.EnterScope()) return _agents.GetValueOrDefault(role);
    }

    /// <summary>Adds a collective's coordinator (or a node's companion), replacing one with the same name.</summary>
    public void AddCollective(AgentCharter charter)
    {
        using (_lock.EnterScope()) _collectives[charter.Role.Value] = charter;
    }

    public AgentCharter? FindCollective(string name)
    {
        using (_lock.EnterScope()) return _collectives.GetValueOrDefault(name);
    }

    public void RemoveCollective(string name)
    {
        using (_lock.EnterScope()) _collectives.Remove(name);
    }
}
