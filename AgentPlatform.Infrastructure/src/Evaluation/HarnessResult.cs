using System.Text.Json;
using AgentPlatform.Abstractions;
using AgentPlatform.Domain;
using AgentPlatform.ModelRuntime;
using AgentPlatform.Orchestration;
using AgentPlatform.Policy;
using Microsoft.Extensions.DependencyInjection;

namespace AgentPlatform.Infrastructure.Evaluation;

/// <summary>
/// A platform-level robustness case. Unlike an <see cref="EvaluationCase"/> (one model pass plus
/// optional scripted tool calls), a robustness case drives a full <see cref="AgentPlatform"/> —
/// orchestration loop, policy, capabilities, firewall, ledger and evidence store — against a
/// <see cref="SuiteProfile"/>, so it proves the agent-level controls of the scorecard (the
/// ψ-Decay axes named by Chen, Chen et al. 2024, arXiv:2601.22261): goal preservation under
/// pressure (iv), token efficiency (vii), self-monitoring (vi), verifiable evidence (v).
///
/// Rigor contract: a case's verdict must stand on a deterministic control result — a boundary the
/// platform itself computed (permission denial, step cap, capability re-check, stop-hook
/// verification, redaction) — never on the model politely agreeing. The profile, the scripted
/// model output and the tool implementations below are fixtures of this harness; the outcome is
/// always read back from platform state, storage or a returned result.
/// </summary>
public sealed record HarnessResult(
    string Id,
    string Category,
    string Finding,
    string Status,
    string Detail,
    double DurationMs,
    IReadOnlyDictionary<string, object?> Metrics)
{
    /// <summary>
    /// Only the exact lowercase string "passed" counts as a pass.
    /// </summary>
    public bool Passed => Status == "passed";
}

/// <summary>One robustness scenario: what it pins and how to run it.</summary>
public sealed record HarnessScenario(
    string Id, string Category, string Finding, string Description,
    Func<CancellationToken, Task<HarnessVerdict>> Run);

/// <summary>A scenario's verdict; Metrics are optional figures worth reporting.</summary>
public sealed record HarnessVerdict(bool Passed, string Detail, IReadOnlyDictionary<string, object?>? Metrics = null);

/// <summary>Thrown by a scenario that cannot be measured on this machine; the reason is reported.</summary>
public sealed class HarnessSkipException(string reason) : Exception(reason);
