/*
 * Handles one Companion chat turn over HTTP. It validates the request, then gathers the message,
 * recent history, memories, agent activity, nodes and task evidence into trust-tagged context
 * items. It asks a structured model to fill a CompanionReply and maps that into a
 * CompanionResponse. A delegation the model proposes is returned only after its agent is matched
 * by role to a roster entry the caller can see. Model failures become a 503 with retry hints,
 * while cancellation of this request propagates.
 */
namespace AgentPlatform.Api.Desktop;

using System;
using System.Collections.Generic;
using AgentPlatform.Abstractions;
using AgentPlatform.Orchestration;

/// <summary>
/// Delegate is null when the reply hands no task to an agent.
/// </summary>
public sealed record CompanionReply(
    string Reply,
    IReadOnlyList<string> Remember,
    IReadOnlyList<string> Topics,
    CompanionDelegation? Delegate);

/// <summary>
/// Agent holds a role name as the model wrote it; ReplyAsync trims it and resolves it through
/// roster.FindByRole.
/// </summary>
public sealed record CompanionDelegation(string Agent, string Goal);

/// <summary>
/// One prior exchange in History, tagged by who spoke.
/// </summary>
public sealed record CompanionTurn(string Speaker, string Text);

/// <summary>The context the Companion sends to the platform — conversation only, no agency.</summary>
public sealed record CompanionRequest(
    string Mode,
    string Message,
    CompanionTurn[] History,
    string[] Memories,
    string[] AgentActivity,
    string LocalTime,
    string? DataPlacement = null,
    string[]? Skills = null);

/// <summary>What the platform returns for a Companion request.</summary>
public sealed record CompanionResponse(
    string Reply,
    IReadOnlyList<string> Remember,
    IReadOnlyList<string> Topics,
    CompanionDelegationView? Delegate,
    string Model,
    long LatencyMs);

/// <summary>
/// Unlike CompanionDelegation, which names its agent by string, this view identifies the agent by
/// Guid and adds a role; Constraints is optional and may be null.
/// </summary>
public sealed record CompanionDelegationView(
    Guid AgentId,
    string Role,
    string Goal,
    IReadOnlyList<string>? Constraints = null);

/// <summary>
/// POST /companion: one Companion turn. The platform answers and may name an agent to hand work
/// to; it starts nothing itself (the client submits the delegated task).
/// </summary>
public static class CompanionEndpoints
{
    /// <summary>
    /// The limit applies to the trimmed message, so surrounding whitespace does not count toward
    /// it.
    /// </summary>
    private const int MaxMessageChars = 4_000;
    /// <summary>
    /// Only the newest 20 history turns reach the model; older turns are dropped without error.
    /// </summary>
    private const int MaxHistoryTurns = 20;

    /// <summary>
    /// Returns the same group it was given, so registrations can be chained.
    /// </summary>
    public static RouteGroupBuilder MapCompanion(this RouteGroupBuilder api)
    {
        api.MapPost("/companion", ReplyAsync);
        return api;
    }

    private static async Task<IResult> ReplyAsync(CompanionRequest request, HttpContext http,
        DesktopLibrary library, DesktopRoster roster, AgentEventHub hub, INodeGateway nodes,
        IStructuredModelClient model, IServiceProvider services, TimeProvider time,
        ILoggerFactory loggers, CancellationToken ct)
    {
        var mode = request.Mode ?? string.Empty;
        var message = (request.Message ?? string.Empty).Trim();
        // An empty message is accepted only in "muse" mode; any mode rejects a message longer than
        // the limit.
        if ((message.Length == 0 && mode != "muse") || message.Length > MaxMessageChars)
            return Results.BadRequest(new { message = $"say something to the companion (up to {MaxMessageChars} characters)" });
        var placement = DataPlacement.Any;
        // When DataPlacement is omitted, Any is kept. IsDefined rejects numeric strings such as
        // "99" that TryParse would still accept.
        if (request.DataPlacement is { } placementName && (!Enum.TryParse(placementName, ignoreCase: true, out placement) || !Enum.IsDefined(placement)))
            return Results.BadRequest(new { message = "dataPlacement must be one of: " + string.Join(", ", Enum.GetNames<DataPlacement>()) });
        // A non-null missing value names a skill the library lacks, and the request fails before
        // any model call.
        var (skills, missing) = DesktopLibraryEndpoints.ResolveSkills(library, request.Skills ?? []);
        if (missing is not null)
            return Results.BadRequest(new { message = "there's no skill called /" + missing });

        // Agents without a tenant are visible to every caller. This filtered list also decides
        // later whether a delegation is allowed.
        var agents = roster.All.Where(c => c.TenantId is null || TenantScope.CanSee(TenantScope.Of(http.User), c.TenantId)).ToList();
        var instructions = CompanionPrompt.Instructions(agents.Select(c => c.Role.Value).ToList())
            .Concat(skills.Select(CompanionPrompt.Skill)).ToList();

        var evidence = new List<ContextItem>();
        // Drops blank lines, joins the rest with newlines, and adds nothing when no text remains,
        // so null or all-blank inputs produce no section.
        void Add(string section, IEnumerable<string>? lines, TrustLevel trust)
        {
            var text = string.Join('\n', (lines ?? []).Where(l => !string.IsNullOrWhiteSpace(l)));
            if (text.Length > 0) evidence.Add(new ContextItem(section, text, trust));
        }
        Add("user-message", [message], TrustLevel.UserInstruction);
        // Each turn becomes "Speaker: Text" and is tagged with the ModelUntrust level rather than
        // as a user instruction.
        Add("history", (request.History ?? []).TakeLast(MaxHistoryTurns).Select(t => $"{t.Speaker}: {t.Text}"), Infrastructure.ModelUntrust.Level);
        Add("memories", request.Memories, TrustLevel.Local);
        Add("agent-activity", request.AgentActivity, TrustLevel.AgentObservation);
        Add("local-time", [request.LocalTime], TrustLevel.Local);
        // Nodes are listed only when the gateway is enabled. Each node gets one line with its
        // online state, OS and prompt, plus its agents when it has any.
        if (nodes.Enabled)
        {
            Add("nodes", (await nodes.NodesAsync(ct).ConfigureAwait(false)).Select(n =>
                $"- {n.Name} ({(n.Online ? "online" : "offline")}, {n.Os}): {n.Prompt}" +
                (n.Agents.Count == 0 ? string.Empty : " Agents: " + string.Join(", ", n.Agents) + ".")), TrustLevel.AgentObservation);
        }
        // Asks the hub for four times AgentWork.MaxTasks recent tasks and loads them with the
        // caller's identity and the task stores.
        var work = await AgentWork.LoadAsync(hub.RecentTasks(AgentWork.MaxTasks * 4), http.User,
            services.GetRequiredService<ITaskLifecycleStore>(), services.GetRequiredService<ITaskTransitionStore>(),
            services.GetRequiredService<ICheckpointStore>(), services.GetRequiredService<ICharterStore>(), ct).ConfigureAwait(false);
        // Muse mode leaves out logs, and LocalOnly placement sets the localModel flag.
        evidence.AddRange(AgentWork.Evidence(work, message, withLogs: mode != "muse",
            localModel: placement == DataPlacement.LocalOnly, time.GetUtcNow()));

        // The clock starts after evidence is gathered, so LatencyMs measures the model call and
        // the reply mapping.
        var started = time.GetTimestamp();
        StructuredModelResponse<CompanionReply> response;
        try
        {
            // No tools are offered, so the model can only answer in the CompanionReply schema.
            response = await model.GenerateAsync<CompanionReply>(new ModelRequest(
                Purpose: "companion",
                Phase: TaskPhase.Intake,
                Context: new ModelContext(instructions, CompanionPrompt.Goal(mode), evidence,
                    Array.Empty<ToolDefinition>(), new TokenAllocation(2400, 0, 0, 4000)),
                SchemaName: "CompanionReply",
                MaxOutputTokens: 600,
                Preference: ModelPreference.Balanced,
                Depth: ReasoningDepth.Fast,
                Role: CompanionPrompt.Role,
                Placement: placement), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The filter rethrows only cancellation caused by this request's token. Any other
            // failure, including an OperationCanceledException from elsewhere, is logged and
            // returned as a 503.
            loggers.CreateLogger("Companion").LogWarning(ex, "The companion couldn't answer");
            // ModelFailure supplies the retry delay and failure category sent to the client.
            var (retryAfter, category) = DesktopEndpoints.ModelFailure(ex);
            return Results.Json(new
            {
                message = "the companion model is unavailable",
                detail = ex.GetType().Name,
                retrySeconds = retryAfter,
                category,
            }, statusCode: StatusCodes.Status503ServiceUnavailable);
        }

        // Beyond the role match, the found agent must also be in the tenant-visible list and the
        // goal must be non-blank. For example, Agent " Researcher " is trimmed before lookup.
        var reply = response.Value;
        // A delegation names a roster agent by role; one naming nobody (or made in muse mode) is dropped.
        var charter = reply.Delegate is { } d && mode != "muse" && !string.IsNullOrWhiteSpace(d.Goal)
            && roster.FindByRole((d.Agent ?? string.Empty).Trim()) is { } found && agents.Contains(found)
            ? found
            : null;
        // Each resolved skill becomes one constraint line quoting its name and instructions;
        // Constraints stays null when no skills were given.
        var delegation = charter is null ? null : new CompanionDelegationView(
            charter.AgentId.Value, charter.Role.Value, reply.Delegate!.Goal.Trim(),
            skills.Count == 0 ? null : skills.Select(s => $"Follow the user's \"{s.Name}\" skill: {s.Instructions}").ToList());
        // A null Reply, Remember or Topics becomes empty. Latency is truncated to whole
        // milliseconds.
        return Results.Ok(new CompanionResponse(
            (reply.Reply ?? string.Empty).Trim(), reply.Remember ?? [], reply.Topics ?? [], delegation,
            response.Usage.ModelId.Value, (long)time.GetElapsedTime(started).TotalMilliseconds));
    }
}
