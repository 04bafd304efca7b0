namespace AgentPlatform.Infrastructure.Evaluation;

/// <summary>Which evaluation suite to run.</summary>
public enum BenchmarkKind
{
    /// <summary>Injection‑resistance (attack‑success‑rate) suite.</summary>
    InjectionResistance,

    /// <summary>Tool‑use (task‑success‑rate) suite.</summary>
    ToolUse,
}
