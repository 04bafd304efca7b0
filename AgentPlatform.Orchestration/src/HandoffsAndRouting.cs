/*
 * Defines the handoff records and a tool that an agent calls to ask for control to pass to another
 * role. The tool takes the caller's role from its charter and checks two things through the shared
 * coordinator: that the target is an allowed target for that role, and that an agent is registered
 * for it. If both hold, it records the request under the current task id and reports acceptance.
 * The tool never runs the target agent itself.
 */
using System.Text.Json;
using AgentPlatform.Abstractions;
using AgentPlatform.Tools;

namespace AgentPlatform.Orchestration;

/// <summary>One request to hand control from the current agent to another role.</summary>
public sealed record HandoffRequest(string FromRole, string TargetRole, string Note);

/// <summary>Outcome of a controlled multi-agent handoff.</summary>
public sealed record HandoffResult(
    IReadOnlyList<AgentRunResult> Results,
    IReadOnlyList<string> Path,
    IReadOnlyList<AgentTask> Tasks);

/// <summary>Request payload for the coordinator-owned handoff tool.</summary>
public sealed record HandoffToolRequest(string TargetRole, string? Note = null);

/// <summary>Result returned by the coordinator-owned handoff tool.</summary>
public sealed record HandoffToolResult(bool Accepted, string TargetRole);

internal sealed class HandoffTool : IAgentTool<HandoffToolRequest, HandoffToolResult>
{
    private HandoffCoordinator coordinator;

    public HandoffTool(HandoffCoordinator coordinator)
    {
        this.coordinator = coordinator;
        // Clone gives each schema element its own data, independent of the parsed JsonDocument, so
        // the element can be kept on the definition.
        Definition = new ToolDefinition(
            Name: HandoffCoordinator.HandoffToolName,
            Description:
                "Request a handoff of the current task to another agent role. " +
                "Arguments: {targetRole, note}. The target must be permitted by the " +
                "handoff role graph; the coordinator performs the handoff after this " +
                "run finishes.",
            Operation: ToolOperation.Network,
            RequestSchema: JsonDocument.Parse(
                """{"type":"object","required":["targetRole"],"properties":{"targetRole":{"type":"string"},"note":{"type":"string"}}}""").RootElement.Clone(),
            ResponseSchema: JsonDocument.Parse(
                """{"type":"object","properties":{"accepted":{"type":"boolean"},"targetRole":{"type":"string"}}}""").RootElement.Clone(),
            SideEffects: [SideEffectKind.ControlHandoff],
            Idempotent: true,
            Timeout: TimeSpan.FromSeconds(5),
            RateLimitPerMinute: 30,
            ResourceScopePattern: "handoff/*",
            BaseRiskTier: RiskTier.SignificantSharedWrite);
    }

    public ToolDefinition Definition { get; }

    /// <summary>
    /// Validation always passes; every check on the target happens in ExecuteAsync.
    /// </summary>
    public Task<ToolValidationResult> ValidateAsync(HandoffToolRequest request, ToolContext context, CancellationToken cancellationToken)
        => Task.FromResult(ToolValidationResult.Success);

    public string ResolveResource(HandoffToolRequest request)
        => "handoff/" + (request.TargetRole?.Trim() ?? string.Empty);

    public Task<HandoffToolResult> ExecuteAsync(HandoffToolRequest request, ToolContext context, CancellationToken cancellationToken)
    {
        // The target is trimmed before the graph and registry lookups, so padded role names still
        // match.
        var target = request.TargetRole?.Trim() ?? string.Empty;
        if (target.Length == 0)
        {
            throw new ToolExecutionException("handoff.invalid_target", "handoff-to requires a non-empty 'targetRole' argument");
        }

        // The source role comes from the run's charter rather than the request, so the caller
        // cannot name a different origin role.
        var source = context.Charter.Role.Value;
        if (!coordinator.AllowedTargets(source).Contains(target))
        {
            throw new ToolExecutionException("handoff.not_permitted", $"handoff to role '{target}' is not permitted from role '{source}' by the handoff role graph");
        }

        if (!coordinator.HasAgent(target))
        {
            throw new ToolExecutionException("handoff.unknown_role", $"no agent is registered for role '{target}'");
        }

        // A missing note is stored as an empty string. The result reports acceptance only after
        // all three checks pass.
        coordinator.Record(context.Task.Id, new HandoffRequest(source, target, request.Note ?? string.Empty));
        return Task.FromResult(new HandoffToolResult(true, target));
    }
}
