using System.Text.Json;
using System.Text.Json.Serialization;

namespace AgentPlatform.Abstractions;

/// <summary>A strongly typed id over a Guid; <see cref="From"/> rebuilds it from its value.</summary>
public interface IEntityId<TSelf> where TSelf : struct, IEntityId<TSelf>
{
    Guid Value { get; }

    static abstract TSelf From(Guid value);
}

/// <summary>
/// The platform's JSON settings: camelCase names, enums as camelCase strings, ids as bare UUIDs.
/// Strict also refuses duplicate, unknown and missing required properties, and nulls where none is allowed.
/// </summary>
public static class PlatformJson
{
    public static JsonSerializerOptions Standard { get; } = Create(strict: false);

    public static JsonSerializerOptions Strict { get; } = Create(strict: true);

    private static JsonSerializerOptions Create(bool strict)
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            Converters = { new EntityIdJsonConverterFactory(), new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        };
        if (strict)
        {
            options.AllowDuplicateProperties = false;
            options.UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow;
            options.RespectRequiredConstructorParameters = true;
            options.RespectNullableAnnotations = true;
        }

        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }
}

public static class DataPlacements
{
    /// <summary>The most restrictive of the given placements; nulls are ignored, none gives Any.</summary>
    public static DataPlacement MostRestrictive(params DataPlacement?[] placements)
    {
        var result = DataPlacement.Any;
        foreach (var placement in placements)
        {
            if (placement is { } p && p > result)
            {
                result = p;
            }
        }

        return result;
    }
}

/// <summary>A stored blob, identified by id and content hash.</summary>
public sealed record ArtifactReference(
    ArtifactId Id,
    string ContentHash,
    string MediaType,
    long SizeBytes,
    string? Description);

/// <summary>
/// What a tool is: its name, operation, request schema, side effects, timeout, rate limit, the
/// resource pattern it may touch and its base risk tier. OutputPlacement, when set, is where its
/// results may go; SensitiveArguments names arguments that must not come from tainted content.
/// </summary>
public sealed record ToolDefinition(
    string Name,
    string Description,
    ToolOperation Operation,
    JsonElement RequestSchema,
    JsonElement ResponseSchema,
    IReadOnlyList<SideEffectKind> SideEffects,
    bool Idempotent,
    TimeSpan Timeout,
    int RateLimitPerMinute,
    string ResourceScopePattern,
    RiskTier BaseRiskTier,
    DataPlacement? OutputPlacement = null,
    IReadOnlyList<string>? SensitiveArguments = null);

/// <summary>One call of a tool, keyed by the proposal that asked for it.</summary>
public sealed record ToolRequest(ProposalId ProposalId, string ToolName, JsonElement Arguments, string Resource);

/// <summary>What a tool may know about the call: task, charter, the capability it runs under, and the remaining budget.</summary>
public sealed record ToolContext(
    AgentTask Task,
    AgentCharter Charter,
    CapabilityToken Capability,
    ProposalId ProposalId,
    DateTimeOffset Now,
    DataPlacement Placement = DataPlacement.Any,
    ResourceBudget? Remaining = null);

public sealed record ToolValidationError(string Field, string Message);

public sealed record ToolValidationResult(bool IsValid, IReadOnlyList<ToolValidationError> Errors)
{
    public static ToolValidationResult Success { get; } = new(true, Array.Empty<ToolValidationError>());

    public static ToolValidationResult Failure(params ToolValidationError[] errors) => new(false, errors);
}

/// <summary>
/// A short-lived grant for one agent and task to call one tool on resources matching a pattern,
/// at most MaxCalls times before ExpiresAt.
/// </summary>
public sealed record CapabilityToken(
    CapabilityTokenId Id,
    AgentId AgentId,
    TaskId TaskId,
    string ToolName,
    string ResourcePattern,
    ToolOperation Operation,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    int MaxCalls,
    int CallsUsed,
    ApprovalId? ApprovalReference = null);

/// <summary>A tool call the agent proposes; the gateway decides whether it runs.</summary>
public sealed record AgentActionProposal(
    ProposalId Id,
    string ToolName,
    ToolOperation Operation,
    JsonElement Arguments,
    string Resource,
    string Justification,
    string ExpectedPostcondition,
    string? IdempotencyKey = null);

public sealed record BeliefUpdate(string Subject, string Claim, double Confidence);

public sealed record AgentPlan(IReadOnlyList<AgentPlanStep> Steps, string Rationale, int CurrentStepIndex = 0);

/// <summary>One structured decision of the model for one step.</summary>
public sealed record AgentDecision(
    DecisionKind Kind,
    IReadOnlyList<BeliefUpdate> BeliefUpdates,
    AgentActionProposal? Action,
    AgentPlan? RevisedPlan,
    double Confidence,
    double Novelty,
    double EstimatedRisk,
    bool ShouldEscalate,
    string? EscalationReason);

/// <summary>
/// One action in the history. Operation is the operation's name; OutcomeTrust is the trust of the
/// outcome text, and EffectiveTrust caps it at AgentObservation, as tool output always is.
/// </summary>
public sealed record ActionSummary(
    ProposalId ProposalId,
    string ToolName,
    string Operation,
    bool Succeeded,
    string Outcome,
    DateTimeOffset At,
    TrustLevel OutcomeTrust = TrustLevel.UntrustedExternalData)
{
    [JsonIgnore]
    public TrustLevel EffectiveTrust => OutcomeTrust < TrustLevel.AgentObservation ? OutcomeTrust : TrustLevel.AgentObservation;
}

/// <summary>
/// The agent's checkpointed state. Version rises with every checkpoint; InFlightAction is the
/// decision dispatched and not yet recorded; ParkedAt and ApprovalWait account for time spent
/// waiting on approvals.
/// </summary>
public sealed record AgentState
{
    public required AgentId AgentId { get; init; }
    public required TaskId TaskId { get; init; }
    public IReadOnlyList<AgentBelief> Beliefs { get; init; } = [];
    public IReadOnlyList<ActionSummary> ActionHistory { get; init; } = [];
    public IReadOnlyList<AgentObservation> PendingObservations { get; init; } = [];
    public AgentPlan? Plan { get; init; }
    public TaskPhase Phase { get; init; }
    public int StepCount { get; init; }
    public int ToolCallCount { get; init; }
    public long TokensUsed { get; init; }
    public long Version { get; init; }
    public DataPlacement DataPlacement { get; init; }
    public AgentDecision? InFlightAction { get; init; }
    public DateTimeOffset? ParkedAt { get; init; }
    public TimeSpan ApprovalWait { get; init; }
    public DateTimeOffset StartedAt { get; init; }

    public static AgentState Initial(AgentId agentId, TaskId taskId, DateTimeOffset now) =>
        new() { AgentId = agentId, TaskId = taskId, StartedAt = now };
}

/// <summary>What an escalation hands to the central model: the agent's beliefs, evidence and recent actions.</summary>
public sealed record CognitivePacket(
    AgentId AgentId,
    TaskId TaskId,
    AgentGoal Goal,
    IReadOnlyList<AgentBelief> Beliefs,
    IReadOnlyList<ArtifactReference> Evidence,
    IReadOnlyList<ActionSummary> ActionsTaken,
    AgentActionProposal? ProposedNextAction,
    double Confidence,
    double Uncertainty,
    double Risk,
    string EscalationReason);

/// <summary>The answer to an escalation: continue (with guidance or a revised plan), abort, or defer to a human.</summary>
public sealed record EscalationDirective(EscalationDirectiveKind Kind, string Guidance, AgentPlan? RevisedPlan = null);

/// <summary>The risk engine's verdict on one proposal.</summary>
public sealed record RiskAssessment(
    double Score,
    RiskTier Tier,
    bool RequiresIndependentReview,
    bool RequiresApproval,
    bool RequiresDualControl,
    bool RequiresSandbox,
    IReadOnlyList<string> Reasons)
{
    /// <summary>An action that needs a sandbox runs staged (prepare, verify, commit) where the tool allows it.</summary>
    [JsonIgnore]
    public bool RequiresTransactionalExecution => RequiresSandbox;
}

/// <summary>How a run ended, with its step, tool-call and model-usage counts.</summary>
public sealed record AgentRunResult(
    TaskId TaskId,
    RunStatus Status,
    string Summary,
    int Steps,
    int ToolCalls,
    ModelUsageTotals Usage,
    ApprovalId? PendingApproval = null);

/// <summary>Thrown when a checkpoint does not advance the stored version: another worker got there first.</summary>
public sealed class CheckpointConflictException(string message) : InvalidOperationException(message);

/// <summary>Resource caps for one sandboxed process.</summary>
public sealed record SandboxLimits(TimeSpan MaxWallClock, int MaxOutputBytes, int MaxProcesses, int MaxMemoryMb)
{
    public static SandboxLimits Default { get; } = new(TimeSpan.FromSeconds(30), 1_000_000, 16, 512);
}

/// <summary>
/// A command to run in a sandbox: its arguments, standard input, limits and, for interpreters,
/// the program source handed to it.
/// </summary>
public sealed record SandboxSpec(string Command, IReadOnlyList<string> Args, string Stdin, SandboxLimits Limits, string? Source)
{
    /// <summary>The folder to run in; null gives the run a fresh scratch folder.</summary>
    public string? WorkingDirectory { get; init; }

    /// <summary>Variables set (or overridden) in the process environment; null adds none.</summary>
    public IReadOnlyDictionary<string, string>? Environment { get; init; }

    public static SandboxSpec Create(
        string command, IReadOnlyList<string> args, string stdin, SandboxLimits? limits = null, string? source = null) =>
        new(command, args, stdin, limits ?? SandboxLimits.Default, source);
}

