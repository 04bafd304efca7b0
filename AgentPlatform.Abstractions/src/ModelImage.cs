namespace AgentPlatform.Abstractions;

/// <summary>An image carried by a model request.</summary>
public sealed record ModelImage(string MediaType, string Data, string? Description);
