namespace AgentPlatform.Abstractions;

/// <summary>
/// Clean is a shared instance with score zero, no flag and an empty signal list.
/// </summary>
public sealed record InjectionAssessment(
    double Score,
    bool IsLikelyInjection,
    IReadOnlyList<string> Signals)
{
    /// <summary>The "this content carried nothing suspicious" value.</summary>
    public static InjectionAssessment Clean { get; } = new(0d, false, Array.Empty<string>());
}
