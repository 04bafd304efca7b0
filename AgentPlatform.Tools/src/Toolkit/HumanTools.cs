using System.ComponentModel;
using AgentPlatform.Abstractions;
using AgentPlatform.Domain;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>Arguments of ask-human.</summary>
public sealed record AskHumanRequest(
    [property: Description("The question for a person, complete enough to answer without other context.")]
    string Question);

/// <summary>Arguments of request-review.</summary>
public sealed record RequestReviewRequest(
    [property: Description("What the reviewer should look at and what you want to know.")]
    string Summary,
    [property: Description("The id of a saved artifact to review (from save-artifact), if any.")]
    string? ArtifactId = null);

/// <summary>A question or review request raised for a person: its id (for check-answer), status and expiry.</summary>
public sealed record HumanRequestResult(ApprovalId Id, ApprovalStatus Status, DateTimeOffset ExpiresAt);

/// <summary>Arguments of check-answer.</summary>
public sealed record CheckAnswerRequest(
    [property: Description("The id ask-human or request-review returned.")]
    string Id);

/// <summary>
/// Where a question or review stands: pending until a person decides it; then whether it was
/// approved (yes) or rejected (no), the person's answer (the decision note) and who decided.
/// </summary>
public sealed record CheckAnswerResult(
    ApprovalId Id,
    ApprovalStatus Status,
    bool Decided,
    bool? Approved,
    string? Answer,
    string? DecidedBy,
    DateTimeOffset ExpiresAt);

/// <summary>
/// What ask-human and request-review share: both raise a pending request on the approval
/// service — the approvals API lists it for a person to decide with a yes/no and a note — and
/// return at once. The request is keyed by a proposal derived from the call's, so a retried call
/// finds the request it raised before instead of raising a second one.
/// </summary>
public abstract class HumanRequestTool<TRequest> : ToolkitTool<TRequest, HumanRequestResult>
    where TRequest : class
{
    /// <summary>Questions and reviews are no action to weigh: they carry no risk of their own.</summary>
    private static readonly RiskAssessment NoRisk = new(0, RiskTier.CognitiveOnly, false, false, false, false, ["a request for a person's answer, not an action"]);

    private readonly IApprovalService _approvals;

    protected HumanRequestTool(ToolDefinition definition, IApprovalService approvals)
        : base(definition) => _approvals = approvals;

    /// <summary>The text the approver sees.</summary>
    protected abstract Task<string> SummaryAsync(TRequest request, ToolContext context, CancellationToken ct);

    public sealed override async Task<HumanRequestResult> ExecuteAsync(TRequest request, ToolContext context, CancellationToken ct)
    {
        var summary = await SummaryAsync(request, context, ct).ConfigureAwait(false);
        var proposal = ServiceToolSupport.DerivedProposal(context.ProposalId, Definition.Name);
        var raised = await _approvals.FindByProposalAsync(proposal, ct).ConfigureAwait(false)
            ?? await _approvals.RequestAsync(context.Task.Id, context.Task.AssignedAgent, proposal, summary, NoRisk,
                ContentHash.Compute(summary), ct).ConfigureAwait(false);
        return new HumanRequestResult(raised.Id, raised.Status, raised.ExpiresAt);
    }
}

/// <summary>
/// <c>ask-human</c> — asks a person a question. The answer is not waited for: read it later with
/// check-answer, which says pending until someone has decided.
/// </summary>
public sealed class AskHumanTool : HumanRequestTool<AskHumanRequest>
{
    private const string Name = "ask-human";

    public AskHumanTool(IApprovalService approvals)
        : base(Define(
            Name,
            "ask a person a question; returns an id at once: call check-answer with it later to read the answer "
            + "(a yes/no and a note), which stays pending until someone answers",
            ToolOperation.RequestApproval,
            SideEffectKind.Local,
            RiskTier.ReadOnly,
            "approvals/*",
            30,
            10,
            true), approvals)
    {
    }

    public override string ResolveResource(AskHumanRequest request) => "approvals/question";

    protected override Task<string> SummaryAsync(AskHumanRequest request, ToolContext context, CancellationToken ct) =>
        Task.FromResult("[question from the agent: answer in the note; approve for yes, reject for no] "
            + ServiceToolSupport.Required(request.Question, 2_000, Name, "question"));
}

/// <summary>
/// <c>request-review</c> — asks a person to review a result, optionally a saved artifact (which
/// must exist). The verdict is read later with check-answer.
/// </summary>
public sealed class RequestReviewTool : HumanRequestTool<RequestReviewRequest>
{
    private const string Name = "request-review";
    private readonly IArtifactStore _artifacts;

    public RequestReviewTool(IApprovalService approvals, IArtifactStore artifacts)
        : base(Define(
            Name,
            "ask a person to review your result or a saved artifact; returns an id at once: call check-answer with it "
            + "later to read the verdict (approved or rejected, with a note)",
            ToolOperation.RequestApproval,
            SideEffectKind.Local,
            RiskTier.ReadOnly,
            "approvals/*",
            30,
            10,
            true), approvals)
        => _artifacts = artifacts;

    public override string ResolveResource(RequestReviewRequest request) => "approvals/review";

    protected override async Task<string> SummaryAsync(RequestReviewRequest request, ToolContext context, CancellationToken ct)
    {
        var summary = "[review requested by the agent: approve or reject, with a note] "
            + ServiceToolSupport.Required(request.Summary, 2_000, Name, "summary");
        if (string.IsNullOrWhiteSpace(request.ArtifactId))
        {
            return summary;
        }

        if (!ServiceToolSupport.TryParseId(request.ArtifactId, "artifact", out var id))
        {
            throw new ToolExecutionException($"{Name}.invalid_id", $"'{request.ArtifactId}' is not an artifact id");
        }

        var artifact = ArtifactId.From(id);
        var content = await _artifacts.GetAsync(artifact, ct).ConfigureAwait(false)
            ?? throw new ToolExecutionException($"{Name}.artifact_not_found", $"there is no artifact {artifact.Value}");
        return $"{summary}\nartifact: {artifact.Value} ({content.Length} bytes)";
    }
}

/// <summary>
/// <c>check-answer</c> — reads where an earlier ask-human or request-review stands. Only requests
/// raised by the calling agent are shown.
/// </summary>
public sealed class CheckAnswerTool : ToolkitTool<CheckAnswerRequest, CheckAnswerResult>
{
    private const string Name = "check-answer";
    private readonly IApprovalService _approvals;

    public CheckAnswerTool(IApprovalService approvals)
        : base(Define(
            Name,
            "read the answer to an earlier ask-human or request-review by its id: pending until a person decides, "
            + "then approved or rejected with their note",
            ToolOperation.Read,
            SideEffectKind.None,
            RiskTier.ReadOnly,
            "approvals/*",
            30,
            60,
            true))
        => _approvals = approvals;

    public override async Task<CheckAnswerResult> ExecuteAsync(CheckAnswerRequest request, ToolContext context, CancellationToken ct)
    {
        if (!ServiceToolSupport.TryParseId(request.Id, "approval", out var id))
        {
            throw new ToolExecutionException($"{Name}.invalid_id", $"'{request.Id}' is not an id returned by ask-human or request-review");
        }

        var approval = await _approvals.GetAsync(ApprovalId.From(id), ct).ConfigureAwait(false);
        // Another agent's request is reported exactly like a missing one.
        if (approval is null || approval.AgentId != context.Task.AssignedAgent)
        {
            throw new ToolExecutionException($"{Name}.not_found", $"there is no question or review {id} of yours");
        }

        var decided = approval.Status is ApprovalStatus.Approved or ApprovalStatus.Rejected;
        return new CheckAnswerResult(
            approval.Id,
            approval.Status,
            decided,
            decided ? approval.Status == ApprovalStatus.Approved : null,
            decided ? approval.DecisionNote : null,
            decided ? approval.DecidedBy : null,
            approval.ExpiresAt);
    }
}
