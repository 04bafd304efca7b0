namespace AgentPlatform.Abstractions;

/// <summary>
/// Where data may be processed. Any is the default (0); LocalOnly keeps data off hosted models.
/// </summary>
public enum DataPlacement
{
    Any = 0,
    LocalOnly,
}

/// <summary>
/// Consecutive tiers, lowest first: the risk engine raises a tier by adding one.
/// </summary>
public enum RiskTier
{
    CognitiveOnly = 0,
    ReadOnly,
    ReversibleWrite,
    SignificantSharedWrite,
    IrreversibleOrHighImpact,
}

/// <summary>
/// Ordered from least to most trusted. Tool output never ranks above AgentObservation; content
/// below PlatformVerified counts as tainted; only UserInstruction and above may instruct a model.
/// </summary>
public enum TrustLevel
{
    UntrustedExternalData = 0,
    Derived,
    Local,
    AgentObservation,
    PlatformVerified,
    UserInstruction,
    SystemPolicy,
}

public enum ToolOperation
{
    Read,
    Write,
    Execute,
    Observe,
    Validate,
    RequestApproval,
    Transact,
    Simulate,
    Admin,
    Analyze,
    Network,
}

public enum SideEffectKind
{
    None,
    Local,
    ExternalNetwork,
    ExternalCommunication,
    ProcessExecution,
    ControlHandoff,
}

public enum TaskPhase
{
    Intake,
    Planning,
    Research,
    Analysis,
    Reasoning,
    Executing,
    Critique,
    Iterate,
    Verification,
    Completing,
}

public enum MemoryKind
{
    Episodic,
    ProjectFact,
    Decision,
}

public enum MemoryStatus
{
    Candidate,
    Unverified,
    Verified,
    Disputed,
    Rejected,
    Expired,
    Promoted,
}

/// <summary>
/// None grants no memory access; AgentOnly records are visible to their owner alone.
/// </summary>
public enum MemoryScopeKind
{
    None,
    AgentOnly,
    Workspace,
}

/// <summary>
/// Local is 0; every hosted model counts as Central.
/// </summary>
public enum ModelPlacement
{
    Local = 0,
    Central,
}

public enum ModelCapability
{
    TextGeneration,
    StructuredOutput,
    StructuredReasoning,
    ToolUse,
    Vision,
    Streaming,
}

public enum QuantizationMode
{
    ProviderManaged,
    Q4_K_M,
}

public enum EscalationTrigger
{
    BudgetExhausted,
    LoopDetected,
    ExplicitOperatorRequest,
    LowConfidenceHighImpact,
    NovelSituation,
    SecurityOrPolicyRisk,
    RepeatedFailures,
}

public enum DecisionKind
{
    Act,
    RevisePlan,
    Finish,
    Escalate,
}

public enum AuditCategory
{
    Policy,
    Approval,
    ToolExecution,
    Verification,
    Rollback,
    Escalation,
    Security,
}

public enum AuthorizationDecision
{
    Allowed,
    RequiresHumanApproval,
    Denied,
}

public enum CriterionVerdict
{
    Unknown,
    Pass,
    Fail,
    NotApplicable,
}

/// <summary>
/// Whether an interrupted action's effect reached its target; Unknown when it cannot be told.
/// </summary>
public enum EffectOutcome
{
    Unknown,
    Applied,
    NotApplied,
}

public enum RollbackCapability
{
    None,
    Full,
}

public enum SandboxIsolation
{
    ProcessOnly,
    Container,
}

public enum TaskTransitionKind
{
    Accepted,
    Started,
    Planned,
    ActionSelected,
    PolicyEvaluated,
    ApprovalRequested,
    ApprovalResolved,
    ToolStarted,
    ToolCompleted,
    Verified,
    EffectCommitted,
    RolledBack,
    Observed,
    HandOff,
    Escalated,
    CheckpointCreated,
    CheckpointVerified,
    Reconciled,
    ResultRejected,
    Retried,
    Crashed,
    Unrecoverable,
    Finished,
    Failed,
    Cancelled,
}

public enum TrajectoryEventKind
{
    TaskStarted,
    Decision,
    ToolCalled,
    ActionCompleted,
    Escalated,
}

public enum ModelPreference
{
    Balanced,
    Executor,
    Quality,
}

public enum ReasoningDepth
{
    Fast,
    Normal,
    Deep,
}

public enum RunStatus
{
    Completed,
    Failed,
    Cancelled,
    WaitingForApproval,
    RejectedByPolicy,
    Denied,
    ToolFailed,
    BudgetExhausted,
    Escalated,
}

public enum EscalationDirectiveKind
{
    RevisePlanAndContinue,
    Abort,
    Defer,
}
