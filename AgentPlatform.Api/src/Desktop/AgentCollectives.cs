using AgentPlatform.Orchestration;

namespace AgentPlatform.Api.Desktop;

/// <summary>
/// One member of a collective — a reference to an agent or a collective by name. Referenced by name
/// (not by holding the agent object) so every appearance resolves to the same live, latest-registered
/// version of that agent, and a deleted member is naturally skipped at run time.
/// </summary>
public sealed record CollectiveMember(string Kind, string Name);

/// <summary>
/// A sigil is a graphical word — a placed node, "name x y [skills...]" — and a collective's members
/// are woven through the scene rather than listed in an order. The skills a node carries ride in the
/// same line (self, comma-joined, so a name with a space still parses); an older server simply never
/// sees them and the engine falls back to naming the archetype.
/// </summary>
public sealed record CollectiveNode(
    string Id,
    string Kind,
    string Name,
    double X,
    double Y,
    IReadOnlyList<string>? Skills = null);

/// <summary>
/// A directed edge — a line of scribed speech, from one node to another (the verse is the node
/// "verse"). Node ids rather than names, so every appearance of a member resolves to the same node.
/// </summary>
public sealed record CollectiveEdge(string From, string To);

/// <summary>
/// The declared structure of a collective — who is with whom, not the speech between them (that is
/// <see cref="CollectiveEdge"/>) and not who is free to be inside it (the archetype does). An edge's
/// <c>From</c> supervises its <c>To</c>: a sub-collective, or a router choosing among lieutenants.
/// <para>
/// When a collective carries no graph, the runner derives the flat supervisor-over-crew graph
/// (<see cref="Flat"/>) — so the existing first two patterns, powering the existing first two node
/// kinds, are the absent-graph case and not a second code path.
/// </para>
/// </summary>
public sealed record CollectiveGraph(
    IReadOnlyList<CollectiveNode> Nodes,
    IReadOnlyList<CollectiveEdge> Edges)
{
    /// <summary>
    /// Node id of the implicit supervisor. Flat never creates a node with this id, so
    /// ChildrenOf(Verse) works on edges alone, while each edge's To finds the member node that Flat
    /// keyed by its name.
    /// </summary>
    public const string Verse = "verse";

    /// <summary>The nodes the edges leaving <paramref name="id"/> point to.</summary>
    public IReadOnlyList<CollectiveNode> ChildrenOf(string id) =>
        Edges.Where(e => e.From == id).Select(e => Nodes.FirstOrDefault(n => n.Id == e.To)).OfType<CollectiveNode>().ToList();

    /// <summary>One supervisor ("verse") over the given members — the shape before there was a graph.</summary>
    public static CollectiveGraph Flat(IReadOnlyList<CollectiveMember> members) => new(
        members.Select((m, i) => new CollectiveNode(m.Name, m.Kind, m.Name, (i - ((members.Count - 1) / 2.0)) * 260, 200)).ToList(),
        members.Select(m => new CollectiveEdge(Verse, m.Name)).ToList());
}

/// <summary>
/// A named group — an <see cref="Agent"/> for an ensemble of agents. <see cref="Coordination"/> names
/// how its members speak together at run time (<see cref="OrchestrationPatterns"/>); <c>null</c> means
/// "let the server pick for this collective's shape". A member list can name agents and collectives
/// that do not exist (yet) — the save carries those as-is and the save-time verse flags them — so
/// <see cref="UpdatedAt"/> is what the Bridge sorts and pages its directory by.
/// </summary>
public sealed record AgentCollective(
    string Name,
    string? Description,
    string? Coordination,
    IReadOnlyList<CollectiveMember> Members,
    DateTimeOffset UpdatedAt,
    CollectiveGraph? Graph = null)
{
    /// <summary>
    /// The collective's declared structure, or the flat derivation of its members when it has none —
    /// the single place that seam is resolved, so the runner and the Bridge agree.
    /// </summary>
    public CollectiveGraph Structure => Graph ?? CollectiveGraph.Flat(Members);
}

/// <summary>
/// The body of PUT /api/v1/prompt-skills/{name}.
/// </summary>
public sealed record SkillInput(string Description, string Instructions);

/// <summary>
/// The body of PUT /api/v1/collectives/{name}. Edges say who reports to whom — the pair
/// <c>["verse","member"]</c> supervises that member; omit <c>graph</c> for the flat supervisor-over-crew
/// collective the first two patterns power.
/// </summary>
public sealed record CollectiveInput(
    string Description,
    string? Coordination,
    CollectiveMember[] Members,
    CollectiveGraph? Graph = null);
