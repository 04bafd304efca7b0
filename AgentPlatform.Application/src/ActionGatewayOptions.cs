namespace AgentPlatform.Application;

/// <summary>Settings of the action gateway.</summary>
public sealed class ActionGatewayOptions
{
    /// <summary>Lets a side-effecting call through when its tool cannot name the resource it touches.</summary>
    public bool AllowUnresolvedResources { get; set; }

    /// <summary>How long a capability issued for one call stays valid.</summary>
    public TimeSpan CapabilityLifetime { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>How many calls one capability allows.</summary>
    public int CapabilityMaxCalls { get; set; } = 1;

    /// <summary>Longest tool output, in characters, carried into the action summary.</summary>
    public int MaxResultChars { get; set; } = 4000;

    /// <summary>Longest a rollback may take before it counts as failed.</summary>
    public TimeSpan RollbackTimeout { get; set; } = TimeSpan.FromSeconds(30);
}
