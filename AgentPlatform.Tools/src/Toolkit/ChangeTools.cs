using System.Text.Json;
using System.Text.Json.Nodes;
using AgentPlatform.Abstractions;
using AgentPlatform.Domain;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// The request to list the targets where an agent may act; it carries nothing.
/// </summary>
public sealed record ListChangeTargetsRequest();

/// <summary>
/// The request to preview a change: a target, one of its actions and the action's arguments.
/// </summary>
/// <param name="Target">The target being acted on.</param>
/// <param name="Action">The action to perform.</param>
/// <param name="Arguments">The action's arguments, matching its schema.</param>
public sealed record PreviewChangeRequest(
    string Target,
    string Action,
    JsonElement Arguments);

/// <summary>
/// A request that names one change by its identifier.
/// </summary>
/// <param name="ChangeId">The change the request concerns.</param>
public sealed record ChangeIdRequest(
    string ChangeId);

/// <summary>One change target as list-change-targets shows it.</summary>
public sealed record ChangeTargetInfo(string Name, string Description, IReadOnlyList<ChangeAction> Actions);

public sealed record ListChangeTargetsResult(IReadOnlyList<ChangeTargetInfo> Targets);

/// <summary>
/// A previewed change: its id for apply-change, what it would do, and when the preview lapses.
/// Before and After are clipped renderings; the ledger keeps them whole.
/// </summary>
public sealed record PreviewChangeResult(
    string ChangeId,
    string Target,
    string Action,
    string Summary,
    string Before,
    string After,
    IReadOnlyList<string> Effects,
    string Version,
    string ExpiresAt);

/// <summary>An applied change: the runtime's reference and its clipped output.</summary>
public sealed record ApplyChangeResult(
    string ChangeId,
    string Target,
    string Action,
    string Status,
    string? Reference,
    string Output,
    string? AppliedAt);

/// <summary>
/// The change-management tools over the host's change connectors and one ledger: a change is
/// previewed first (recorded as proposed) and applied later by its id, keyed on that id, only
/// while the preview is fresh and the target still has the previewed version.
/// </summary>
public static class ChangeTools
{
    /// <summary>The tool names, in registration order.</summary>
    public static readonly IReadOnlyList<string> Names = ["list-change-targets", "preview-change", "apply-change"];

    /// <summary>How long a preview can be applied.</summary>
    public static readonly TimeSpan PreviewLifetime = TimeSpan.FromHours(1);

    /// <summary>
    /// The three tools over <paramref name="targets"/>; a name two targets share is refused here,
    /// at host start, rather than resolved to either at call time. <paramref name="placement"/>
    /// bounds where previews and outcomes may go (the records' placement when records is a target).
    /// </summary>
    public static IReadOnlyList<IExecutableTool> Create(
        IReadOnlyList<IChangeConnector> targets, ChangeLedger ledger, TimeProvider time, DataPlacement? placement = null)
    {
        if (targets.GroupBy(t => t.Name, StringComparer.Ordinal).FirstOrDefault(g => g.Count() > 1) is { } twice)
        {
            throw new InvalidOperationException($"two change targets are named '{twice.Key}'");
        }

        // What targets return is the target system's own data, so it ranks as external data.
        return
        [
            new TypedToolAdapter<ListChangeTargetsRequest, ListChangeTargetsResult>(new ListChangeTargetsTool(targets), TrustLevel.UntrustedExternalData, time),
            new TypedToolAdapter<PreviewChangeRequest, PreviewChangeResult>(new PreviewChangeTool(targets, ledger, placement), TrustLevel.UntrustedExternalData, time),
            new TypedToolAdapter<ChangeIdRequest, ApplyChangeResult>(new ApplyChangeTool(targets, ledger, placement), TrustLevel.UntrustedExternalData, time),
        ];
    }

    /// <summary>The resource of a change on a target: <c>changes/&lt;target&gt;</c>.</summary>
    internal static string Resource(string target) => "changes/" + target;

    /// <summary>The identity of a change: a digest of its target, action and canonical arguments.</summary>
    internal static string Digest(string target, string action, JsonObject arguments)
    {
        var identity = new JsonObject { ["target"] = target, ["action"] = action, ["arguments"] = arguments.DeepClone() };
        return ContentHash.Compute(CanonicalJson.Serialize(JsonSerializer.SerializeToElement(identity)));
    }
}

/// <summary><c>list-change-targets</c> — the targets where changes can be made, and their actions.</summary>
public sealed class ListChangeTargetsTool(IReadOnlyList<IChangeConnector> targets)
    : ToolkitTool<ListChangeTargetsRequest, ListChangeTargetsResult>(Define(
        "list-change-targets",
        "list the targets where changes can be made, each with its actions and their arguments; "
        + "make a change with preview-change, then apply-change",
        ToolOperation.Read, SideEffectKind.None, RiskTier.ReadOnly, "changes/*", 30, 60, true))
{
    public override Task<ListChangeTargetsResult> ExecuteAsync(ListChangeTargetsRequest request, ToolContext context, CancellationToken ct) =>
        Task.FromResult(new ListChangeTargetsResult([.. targets.Select(t => new ChangeTargetInfo(t.Name, t.Description, t.Actions))]));
}

/// <summary>
/// <c>preview-change</c> — computes what a change would do without making it, and records it in
/// the ledger as proposed for the calling agent.
/// </summary>
public sealed class PreviewChangeTool(IReadOnlyList<IChangeConnector> targets, ChangeLedger ledger, DataPlacement? placement = null)
    : ToolkitTool<PreviewChangeRequest, PreviewChangeResult>(Define(
        "preview-change",
        "preview a change on a target without making it: a summary, the before and after, the effects and a "
        + "changeId; apply-change with that changeId makes the change",
        ToolOperation.Simulate, SideEffectKind.None, RiskTier.ReadOnly, "changes/*", 60, 30, true, placement))
{
    public override string ResolveResource(PreviewChangeRequest request) => ChangeTools.Resource(request.Target);

    public override async Task<PreviewChangeResult> ExecuteAsync(PreviewChangeRequest request, ToolContext context, CancellationToken ct)
    {
        var target = targets.FirstOrDefault(t => t.Name == request.Target)
            ?? throw new ToolExecutionException("preview-change.unknown_target",
                $"no change target named '{request.Target}' (targets: {string.Join(", ", targets.Select(t => t.Name))})");
        if (target.Actions.All(a => a.Name != request.Action))
        {
            throw new ToolExecutionException("preview-change.unknown_action",
                $"'{request.Target}' has no action '{request.Action}' (actions: {string.Join(", ", target.Actions.Select(a => a.Name))})");
        }

        if (JsonNode.Parse(request.Arguments.GetRawText()) is not JsonObject arguments)
        {
            throw new ToolExecutionException("preview-change.invalid_arguments", "arguments must be a JSON object");
        }

        ChangePreview preview;
        try
        {
            // The connector gets its own copy, so nothing it does to the object reaches the record.
            preview = await target.PreviewAsync(request.Action, (JsonObject)arguments.DeepClone(), ct).ConfigureAwait(false);
        }
        catch (ChangeException ex)
        {
            throw new ToolExecutionException("preview-change." + ex.Code, ex.Message);
        }

        var record = new ChangeRecord
        {
            Id = ledger.NewId(),
            Target = request.Target,
            Action = request.Action,
            Arguments = arguments,
            Digest = ChangeTools.Digest(request.Target, request.Action, arguments),
            Summary = preview.Summary,
            Before = preview.Before,
            After = preview.After,
            Effects = [.. preview.Effects],
            Version = preview.Version,
            Agent = context.Charter.AgentId.ToString(),
            Task = context.Task.Id.ToString(),
            Status = "proposed",
            CreatedAt = ChangeJson.Stamp(context.Now),
            ExpiresAt = ChangeJson.Stamp(context.Now + ChangeTools.PreviewLifetime),
        };
        ledger.Put(record);
        return new PreviewChangeResult(record.Id, record.Target, record.Action, record.Summary,
            ChangeJson.Clip(record.Before), ChangeJson.Clip(record.After), record.Effects, preview.Version, record.ExpiresAt);
    }
}

/// <summary>
/// <c>apply-change</c> — makes a previewed change, the approval-worthy write. It applies only a
/// proposed change of the calling agent, before the preview lapses and while the target's
/// current version is the previewed one; the change id is the idempotency key, so a change
/// already applied answers from the ledger without a second call.
/// </summary>
public sealed class ApplyChangeTool(IReadOnlyList<IChangeConnector> targets, ChangeLedger ledger, DataPlacement? placement = null)
    : ToolkitTool<ChangeIdRequest, ApplyChangeResult>(Define(
        "apply-change",
        "make a change previewed by preview-change, by its changeId; refused when the preview expired or the "
        + "target changed since it",
        ToolOperation.Write, SideEffectKind.ExternalNetwork, RiskTier.SignificantSharedWrite, "changes/*", 120, 10, true, placement)),
      IAgentTool<ChangeIdRequest, ApplyChangeResult>
{
    /// <summary>The change's target; an unknown id names no target.</summary>
    public override string ResolveResource(ChangeIdRequest request) =>
        ChangeTools.Resource(ledger.Get(request.ChangeId)?.Target ?? "unknown");

    /// <summary>The approver sees the previewed summary of the change being applied.</summary>
    string? IAgentTool<ChangeIdRequest, ApplyChangeResult>.ApprovalDetail(ChangeIdRequest request) =>
        ledger.Get(request.ChangeId) is { } change ? $"{change.Target} {change.Action}: {change.Summary}" : null;

    public override async Task<ApplyChangeResult> ExecuteAsync(ChangeIdRequest request, ToolContext context, CancellationToken ct)
    {
        var change = ChangeJson.Owned(ledger, request.ChangeId, context)
            ?? throw new ToolExecutionException("apply-change.not_found", $"no change '{request.ChangeId}'; preview it first");
        if (change.Status == "applied")
        {
            return Result(change);
        }

        // Only a change whose outcome is known not to have happened yet may go out: a failed,
        // denied or unknown one is previewed anew.
        if (change.Status is not ("proposed" or "approved"))
        {
            throw new ToolExecutionException("apply-change.not_appliable",
                $"change '{change.Id}' is {change.Status}{(change.Error is null ? "" : $" ({change.Error})")}; preview it again");
        }

        if (context.Now > ChangeJson.Parse(change.ExpiresAt))
        {
            throw new ToolExecutionException("apply-change.expired", $"the preview of '{change.Id}' expired at {change.ExpiresAt}; preview it again");
        }

        var target = targets.FirstOrDefault(t => t.Name == change.Target)
            ?? throw new ToolExecutionException("apply-change.unknown_target", $"change target '{change.Target}' is no longer configured");
        var current = await target.CurrentVersionAsync(change.Action, (JsonObject)change.Arguments.DeepClone(), ct).ConfigureAwait(false)
            ?? throw new ToolExecutionException("apply-change.version_unavailable",
                $"the current version of '{change.Target}' could not be read; try again");
        if (current != change.Version)
        {
            Settle(change, "failed", $"the target changed since the preview (previewed version {change.Version}, now {current})");
            throw new ToolExecutionException("apply-change.stale", change.Error! + "; preview it again");
        }

        var preview = new ChangePreview(change.Summary, change.Before, change.After, change.Effects, change.Version);
        Settle(change, "applying", null);
        ChangeOutcome outcome;
        try
        {
            outcome = await target.ApplyAsync(change.Action, (JsonObject)change.Arguments.DeepClone(), preview, change.Id, ct)
                .ConfigureAwait(false);
        }
        catch (ChangeException ex)
        {
            Settle(change, "failed", ex.Message);
            throw new ToolExecutionException("apply-change." + ex.Code, ex.Message);
        }
        catch (Exception ex)
        {
            // Anything but a refusal leaves the outcome unseen: the change may have happened.
            Settle(change, "unknown", ex.Message);
            if (ex is OperationCanceledException)
            {
                throw;
            }

            throw new ToolExecutionException("apply-change.outcome_unknown",
                $"whether '{change.Id}' was applied is unknown: {ex.Message}; check the target before previewing it again");
        }

        change.Reference = outcome.Reference;
        change.Output = outcome.Output;
        change.AppliedAt = ChangeJson.Stamp(context.Now);
        Settle(change, "applied", null);
        return Result(change);
    }

    private void Settle(ChangeRecord change, string status, string? error)
    {
        change.Status = status;
        change.Error = error;
        ledger.Put(change);
    }

    private static ApplyChangeResult Result(ChangeRecord change) =>
        new(change.Id, change.Target, change.Action, change.Status, change.Reference, ChangeJson.Clip(change.Output), change.AppliedAt);
}
