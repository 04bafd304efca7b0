namespace AgentPlatform.Api.Desktop;

/// <summary>
/// A collective as the palette lists it: its topology, and its depth — how many levels of
/// collectives-of-collectives it reaches through (<see cref="DesktopLibrary.Depth"/>).
/// </summary>
public sealed record CollectiveView(
    string Name,
    string Description,
    string Coordination,
    IReadOnlyList<CollectiveMember> Members,
    CollectiveGraph? Graph,
    Guid AgentId,
    int Depth,
    DateTimeOffset UpdatedAt);
