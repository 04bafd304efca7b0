namespace AgentPlatform.Api;

/// <summary>Wire shape of one persisted task transition (presence event).</summary>
public sealed record TransitionView(long Sequence, string Kind, DateTimeOffset At, string Detail);
