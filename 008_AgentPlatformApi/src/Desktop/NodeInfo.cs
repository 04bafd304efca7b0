namespace AgentPlatform.Api.Desktop;

/// <summary>
/// One enrolled node, as the API describes it to anything that asks: the text a menu would show
/// and whether its module links into this build at all.
/// </summary>
public sealed record NodeInfo(string Name, string Collective, string Module, string Mode, bool IsAvailable);
