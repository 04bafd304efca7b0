/*
 * Carries a proposed skill as one immutable positional record: its metadata, trigger phrases,
 * runtime and entry function, source code, and pre- and termination conditions.
 */
using System.Text.Json;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Application.Skills;

public sealed record InducedSkillDraft(
    string Name,
    string Description,
    IReadOnlyList<string> Triggers,
    string Runtime,
    string FunctionName,
    string SourceCode,
    IReadOnlyList<string> Preconditions,
    IReadOnlyList<string> TerminationConditions,
    bool IsReusable);
