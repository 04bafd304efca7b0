/*
 * Defines publish-finding: its request and result records and a tool that posts one finding of the
 * calling agent to the shared workspace. ExecuteAsync first rejects a charter that allows no
 * publication and an explicit None scope, then validates topic and content, caps the requested
 * scope at the charter's maximum, and publishes a WorkspaceItem whose provenance names the agent.
 * The result reports whether the scope was lowered.
 */
using System.ComponentModel;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>Arguments of publish-finding.</summary>
public sealed record PublishFindingRequest(
    [property: Description("A short topic other agents can look the finding up by.")]
    string Topic,
    [property: Description("The finding itself.")]
    string Content,
    [property: Description("How sure you are, from 0 to 1.")]
    double Confidence = 0.5,
    [property: Description("Who may see it: private, taskParticipants, domain or global; at most what your charter allows, which is also the default.")]
    AccessScope? Scope = null);

/// <summary>The published item's id, the scope it got and whether that was narrowed to the charter's.</summary>
public sealed record PublishFindingResult(WorkspaceItemId Id, AccessScope Scope, bool ScopeCapped);

/// <summary>
/// <c>publish-finding</c> — puts a finding of the calling agent on the shared workspace. Its reach
/// is capped by the charter's <see cref="AgentCharter.WorkspacePublicationScope"/>, and its
/// provenance says it is the agent's claim (<see cref="TrustLevel.Derived"/>), so readers treat
/// it as data.
/// </summary>
public sealed class PublishFindingTool : ToolkitTool<PublishFindingRequest, PublishFindingResult>
{
    private const string Name = "publish-finding";
    private readonly IGlobalWorkspace _workspace;
    private readonly TimeProvider _time;

    /// <summary>
    /// Without a TimeProvider the system clock stamps items; passing one fixes their timestamps.
    /// </summary>
    public PublishFindingTool(IGlobalWorkspace workspace, TimeProvider? timeProvider = null)
        : base(Define(
            Name,
            "share a finding with other agents on the workspace blackboard, under a topic; "
            + "it reaches at most as far as your charter allows",
            ToolOperation.Write,
            SideEffectKind.Local,
            RiskTier.ReversibleWrite,
            "findings/*",
            30,
            30,
            false))
        => (_workspace, _time) = (workspace, timeProvider ?? TimeProvider.System);

    /// <summary><c>findings/&lt;topic&gt;</c>.</summary>
    public override string ResolveResource(PublishFindingRequest request) => "findings/" + (request.Topic?.Trim() ?? string.Empty);

    public override async Task<PublishFindingResult> ExecuteAsync(PublishFindingRequest request, ToolContext context, CancellationToken ct)
    {
        var max = context.Charter.WorkspacePublicationScope.MaxPublicationScope;
        // The charter check comes before any input check, so a charter without publication rights
        // gets not_permitted even for malformed requests.
        if (max == AccessScope.None)
        {
            throw new ToolExecutionException($"{Name}.not_permitted", "this agent's charter allows no workspace publication");
        }

        // An explicit None is rejected, while a null Scope means the charter's maximum.
        if (request.Scope == AccessScope.None)
        {
            throw new ToolExecutionException($"{Name}.invalid_scope", "scope must be private, taskParticipants, domain or global");
        }

        var topic = ServiceToolSupport.Required(request.Topic, 200, Name, "topic");
        var content = ServiceToolSupport.Required(request.Content, 8_000, Name, "content");
        var wanted = request.Scope ?? max;
        // Compared by the enum's order: a requested scope above max is replaced by max, so asking
        // for global under a domain charter yields domain.
        var scope = wanted > max ? max : wanted;
        // Out-of-range confidence is clamped rather than rejected; 1.4 becomes 1, and 0.7 gives an
        // uncertainty of 0.3 below.
        var confidence = Math.Clamp(request.Confidence, 0, 1);
        var agent = context.Task.AssignedAgent;
        var now = _time.GetUtcNow();

        var item = new WorkspaceItem(
            WorkspaceItemId.New(), agent, context.Task.Id, now, topic, content,
            confidence, 1 - confidence, now,
            Risk: 0, Novelty: 0.5, ExpectedValue: 0.5, PredictionError: 0,
            new Provenance($"{agent} ({Name})", TrustLevel.Derived, []),
            scope, []);
        await _workspace.PublishAsync(item, ct).ConfigureAwait(false);
        // A null Scope sets wanted to max, so ScopeCapped is true only when an explicit request
        // was lowered.
        return new PublishFindingResult(item.Id, scope, scope != wanted);
    }
}
