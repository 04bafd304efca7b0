/*
 * Lets an agent run a stored skill by name as a tool call. Validation only checks that a name is
 * present. Each execution opens its own service scope to resolve the skill store, runtime and
 * critic. The skill is looked up, rejected if missing or not in a runnable status, run, and its
 * outcome recorded before the result is returned. Lookup and status problems come back as a failed
 * result with a message rather than as exceptions.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AgentPlatform.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace AgentPlatform.Application.Skills;

/// <summary>Agent-callable tool that invokes a stored skill by name with JSON arguments.</summary>
public sealed record UseSkillRequest(string SkillName, JsonElement Arguments, string? Version = null);
public sealed record UseSkillResult(bool Succeeded, JsonElement? Output, string? Error);

public sealed class UseSkillTool : IAgentTool<UseSkillRequest, UseSkillResult>
{
    private readonly IServiceScopeFactory _scopeFactory;

    public UseSkillTool(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
        // The declared schema requires skillName and arguments and allows version to be a string
        // or null. The tool is marked non-idempotent with a 60-second timeout, 60 calls per minute
        // and the SignificantSharedWrite risk tier.
        Definition = new ToolDefinition(
            Name: "use-skill",
            Description: "Invoke a stored, validated procedural skill by name with JSON arguments.",
            Operation: ToolOperation.Execute,
            RequestSchema: JsonDocument.Parse("{\"type\":\"object\",\"properties\":{\"skillName\":{\"type\":\"string\"},\"version\":{\"type\":[\"string\",\"null\"]},\"arguments\":{\"type\":\"object\"}},\"required\":[\"skillName\",\"arguments\"]}").RootElement,
            ResponseSchema: JsonDocument.Parse("{}").RootElement,
            SideEffects: new[] { SideEffectKind.None },
            Idempotent: false,
            Timeout: TimeSpan.FromSeconds(60),
            RateLimitPerMinute: 60,
            ResourceScopePattern: "*",
            BaseRiskTier: RiskTier.SignificantSharedWrite);
    }

    public ToolDefinition Definition { get; }

    /// <summary>
    /// Arguments and version are not checked here; they are passed on as given.
    /// </summary>
    public Task<ToolValidationResult> ValidateAsync(UseSkillRequest request, ToolContext context, CancellationToken ct) =>
        Task.FromResult(string.IsNullOrWhiteSpace(request.SkillName)
            ? ToolValidationResult.Failure(new ToolValidationError("skillName", "required"))
            : ToolValidationResult.Success);

    public async Task<UseSkillResult> ExecuteAsync(UseSkillRequest request, ToolContext context, CancellationToken ct)
    {
        // Disposing the scope at the end of each call releases the scoped services resolved below.
        await using var scope = _scopeFactory.CreateAsyncScope();
        var store = scope.ServiceProvider.GetRequiredService<ISkillStore>();
        var runtime = scope.ServiceProvider.GetRequiredService<ISkillRuntime>();
        var critic = scope.ServiceProvider.GetRequiredService<ISkillCritic>();

        var skill = await store.GetByNameAsync(request.SkillName, request.Version, ct).ConfigureAwait(false);
        if (skill is null) return new UseSkillResult(false, null, $"skill '{request.SkillName}' not found");
        // Only TestedDraft and Trusted skills run, so a Draft skill is refused even when named
        // exactly.
        if (skill.Status is not (SkillStatus.Trusted or SkillStatus.TestedDraft))
            return new UseSkillResult(false, null, $"skill '{request.SkillName}' is {skill.Status} and not runnable");

        var outcome = await runtime.ExecuteAsync(skill, request.Arguments, context, ct).ConfigureAwait(false);
        // Success and failure are both recorded; an exception from the critic propagates instead
        // of the outcome being returned.
        await critic.RecordAndEvolveAsync(skill, outcome, context.Task.Id, ct).ConfigureAwait(false);

        // On failure the error text joins the error code and message with ": ".
        return new UseSkillResult(outcome.Succeeded, outcome.Output,
            outcome.Succeeded ? null : $"{outcome.ErrorCode}: {outcome.ErrorMessage}");
    }
}
