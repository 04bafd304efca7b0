namespace AgentPlatform.Abstractions;

/// <summary>Static metadata about a model adapter.</summary>
public sealed record AdapterDescriptor(
    AdapterId Id,
    AgentRole Role,
    ModelId BaseModel,
    string Version,
    string Uri);
