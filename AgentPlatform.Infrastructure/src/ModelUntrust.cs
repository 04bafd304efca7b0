using AgentPlatform.Abstractions;

namespace AgentPlatform.Infrastructure;

/// <summary>How far text a model wrote is trusted when it is handed on: as derived content, never as instructions.</summary>
public static class ModelUntrust
{
    public const TrustLevel Level = TrustLevel.Derived;
}
