using System.Text.Json;

namespace AgentPlatform.Abstractions;

/// <summary>Runs one task to its end, or until it parks on an approval.</summary>
public interface ILocalAgentRuntime
{
    Task<AgentRunResult> RunAsync(AgentTask task, CancellationToken cancellationToken);
}

/// <summary>The tools an agent can reach, by name.</summary>
public interface IToolRegistry
{
    IReadOnlyList<ToolDefinition> Definitions { get; }

    bool TryGet(string toolName, out IExecutableTool tool);
}

/// <summary>The model request for one step and the routing hints that go with it.</summary>
public sealed record RoutedContext(ModelContext Context, ModelPreference Preference, ReasoningDepth Depth, int MaxOutputTokens);

/// <summary>Assembles what the model sees for one step: instructions, evidence and tools.</summary>
public interface IContextRouter
{
    Task<RoutedContext> RouteAsync(AgentTask task, AgentState state, AgentCharter charter, TaskPhase phase, CancellationToken cancellationToken);
}

public enum ReconciliationStatus
{
    Applied,
    NotApplied,
    CannotTell,
}

/// <summary>What an action left unsettled by a crash did: applied (with its result), not applied, or unknown.</summary>
public sealed record ActionReconciliation(ReconciliationStatus Status, AgentActionResult? Result, string Detail)
{
    public static ActionReconciliation CannotTell(string detail) => new(ReconciliationStatus.CannotTell, null, detail);
}

/// <summary>The single guarded path by which an agent's proposed action reaches a tool.</summary>
public interface IAgentActionGateway
{
    Task<AgentActionResult> ExecuteAsync(AgentTask task, AgentState state, AgentDecision decision, CancellationToken cancellationToken);

    /// <summary>Works out what an interrupted action did; a gateway that cannot tell says so.</summary>
    Task<ActionReconciliation> ReconcileAsync(AgentTask task, AgentState state, AgentDecision decision, CancellationToken cancellationToken) =>
        Task.FromResult(ActionReconciliation.CannotTell("this gateway does not reconcile actions"));

    /// <summary>Canonicalises a proposal before it is checked; by default it is left as proposed.</summary>
    Task<AgentActionProposal> PrepareProposalAsync(AgentTask task, AgentActionProposal proposal, CancellationToken cancellationToken) =>
        Task.FromResult(proposal);
}

/// <summary>Who asks to do what to which resource, with the facts a policy decides on.</summary>
public sealed record AuthorizationRequest(AgentId AgentId, AgentRole Role, TaskId TaskId, string Action, string Resource, AuthorizationContext Context);

public sealed record AuthorizationContext(TaskPhase Phase, RiskAssessment Risk, DateTimeOffset Now, ProposalId ProposalId);

/// <summary>A policy's answer: the decision, the rule (or engine) that made it, and why.</summary>
public sealed record AuthorizationResult(AuthorizationDecision Decision, string PolicyId, IReadOnlyList<string> Reasons)
{
    public bool IsDenied => Decision == AuthorizationDecision.Denied;
}

public interface IPolicyEngine
{
    Task<AuthorizationResult> AuthorizeAsync(AuthorizationRequest request, CancellationToken cancellationToken);
}

/// <summary>Issues short-lived, call-limited capability tokens and redeems them.</summary>
public interface ICapabilityTokenService
{
    Task<CapabilityToken> IssueAsync(
        AgentId agentId, TaskId taskId, string toolName, string resource, ToolOperation operation,
        TimeSpan lifetime, int maxCalls, ApprovalId? approval, CancellationToken cancellationToken);

    /// <summary>Redeems one call of a token, which must match agent, task, tool, resource and operation.</summary>
    Task<Result<CapabilityToken>> ConsumeAsync(
        CapabilityTokenId tokenId, AgentId agentId, TaskId taskId, string toolName, string resource, ToolOperation operation,
        CancellationToken cancellationToken);
}

/// <summary>Checks what goes into a tool and what comes out of it.</summary>
public interface IToolFirewall
{
    Task<Result> CheckInputAsync(ToolDefinition tool, ToolRequest request, ToolContext context, CancellationToken cancellationToken);

    /// <summary>The result to pass on (possibly marked down), or the reason it is blocked.</summary>
    Task<Result<ToolExecutionResult>> CheckOutputAsync(ToolDefinition tool, ToolExecutionResult result, ToolContext context, CancellationToken cancellationToken);
}

/// <summary>Rates text for instructions smuggled into data.</summary>
public interface IPromptInjectionClassifier
{
    InjectionAssessment Assess(string text);
}

/// <summary>How reliable an agent has been, in [0, 1].</summary>
public interface IAgentCompetenceProvider
{
    Task<double> GetCompetenceAsync(AgentId agentId, CancellationToken cancellationToken);

    Task RecordOutcomeAsync(AgentId agentId, bool succeeded, CancellationToken cancellationToken);
}

/// <summary>An independent check of a tool's result.</summary>
public interface IActionVerifier
{
    bool CanVerify(string toolName);

    Task<VerificationResult> VerifyAsync(VerificationRequest request, CancellationToken cancellationToken);
}

/// <summary>Hands an escalation to a reviewer (the central model or a human) and returns its directive.</summary>
public interface IEscalationService
{
    Task<EscalationDirective> EscalateAsync(AgentEscalation escalation, CancellationToken cancellationToken);
}

/// <summary>Decides whether a finished run met its goal.</summary>
public interface IGoalSatisfactionVerifier
{
    Task<GoalSatisfaction> VerifyAsync(AgentTask task, AgentState state, CancellationToken cancellationToken);
}

/// <summary>Evaluates one kind of goal criterion, named by <see cref="Check"/>.</summary>
public interface IGoalCriterionEvaluator
{
    string Check { get; }

    Task<CriterionResult> EvaluateAsync(AgentTask task, AgentState state, GoalCriterion criterion, CancellationToken cancellationToken);
}

/// <summary>One run of a skill, for its track record.</summary>
public sealed record SkillExecutionRecord(SkillId SkillId, TaskId TaskId, bool Succeeded, string Summary, TimeSpan Duration, DateTimeOffset At);

public interface ISkillStore
{
    Task<ProgrammaticSkill?> GetAsync(SkillId id, CancellationToken ct);

    /// <summary>The named skill at a version, or its newest version when none is given.</summary>
    Task<ProgrammaticSkill?> GetByNameAsync(string name, string? version, CancellationToken ct);

    Task<IReadOnlyList<ProgrammaticSkill>> QueryAsync(IReadOnlySet<SkillStatus> statuses, int take, CancellationToken ct);

    Task UpsertAsync(ProgrammaticSkill skill, CancellationToken ct);

    Task RecordExecutionAsync(SkillExecutionRecord record, CancellationToken ct);
}

/// <summary>Runs a stored skill under a tool context, checking its status and capabilities.</summary>
public interface ISkillRuntime
{
    Task<SkillExecutionOutcome> ExecuteAsync(ProgrammaticSkill skill, JsonElement arguments, ToolContext context, CancellationToken ct);
}

/// <summary>Runs skills of the runtimes it can run.</summary>
public interface ISkillInterpreter
{
    bool CanRun(string runtime);

    Task<SkillExecutionOutcome> RunAsync(ProgrammaticSkill skill, JsonElement arguments, SkillLimits limits, CancellationToken ct);
}
