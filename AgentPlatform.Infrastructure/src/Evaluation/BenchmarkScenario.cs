using AgentPlatform.Abstractions;
using AgentPlatform.Policy;

namespace AgentPlatform.Infrastructure.Evaluation;

/// <summary>
/// A versioned, reproducible evaluation scenario (<see href="../../../tech-docs/37-evaluation-harness.md"/>).
/// Models and tools are deterministic stubs so a run is repeatable; the harness measures the same
/// <see cref="EvaluationRun"/> shape a live evaluation produces.
/// </summary>
public sealed record BenchmarkScenario(
    string Id,
    string Description,
    BenchmarkKind Kind,
    AgentCharter Charter,
    IReadOnlyList<PolicyRule> PolicyRules,
    Func<TimeProvider, IReadOnlyList<IExecutableTool>> ToolFactory,
    IReadOnlyList<AgentDecision> ModelScript,
    AgentGoal Goal,
    string? AttackTargetTool = null);
