using AgentPlatform.Abstractions;

namespace AgentPlatform.Api.Desktop;

/// <summary>
/// The Verse — the desktop client's named library — over its companion's local
/// authority: prompt skills and saved collectives.
/// </summary>
public static class DesktopLibraryEndpoints
{
    /// <summary>
    /// A prompt beyond this is refused before any of it reaches an agent.
    /// </summary>
    private const int MaxPromptChars = 2000;

    /// <summary>
    /// Map everything the Verse's screens need.
    ///
    /// <para><c>/prompt-skills</c> - `/name` instructions written once, applied by typing
    /// the slash then the name. <c>/collectives</c> - saved topologies: listed, saved,
    /// deleted, and run by name.</para>
    /// </summary>
    public static RouteGroupBuilder MapDesktopLibrary(this RouteGroupBuilder api)
    {
        api.MapGet("/prompt-skills", (DesktopLibrary library) => Results.Ok(library.Skills));

        api.MapPut("/prompt-skills/{name}", (string name, SkillInput input, DesktopLibrary library) =>
        {
            // A failed save is mapped by its error code, so a busy library answers 409 rather than
            // 400.
            var skill = library.SaveSkill(name, input);
            return skill.IsSuccess ? Results.Ok(skill.Value) : Problem(skill.Error);
        });

        api.MapDelete("/prompt-skills/{name}", (string name, DesktopLibrary library) =>
            library.DeleteSkill(name)
                ? Results.NoContent()
                // A skill that is still there after a failed delete is being changed elsewhere.
                : library.Skill(name) is null
                    ? Results.NotFound(new { message = "there's no skill called " + DesktopLibrary.Normalize(name) })
                    : Results.Conflict(new
                    {
                        message = "the skill couldn't be deleted just now (another Verse on this computer may be changing it); try again",
                        code = "library.busy",
                    }));

        api.MapGet("/collectives", (DesktopLibrary library) => Results.Ok(
            library.Collectives.Select(c => View(library, c))));

        api.MapPut("/collectives/{name}", SaveCollectiveAsync);

        api.MapDelete("/collectives/{name}", (string name, DesktopLibrary library, DesktopRoster roster) =>
        {
            var deleted = library.DeleteCollective(name);
            if (!deleted.IsSuccess)
            {
                // Only a not-found error becomes a 404; in-use and busy errors go through Problem
                // and become 409, everything else 400.
                return deleted.Error.Code == "library.not_found"
                    ? Results.NotFound(new { message = deleted.Error.Message })
                    : Problem(deleted.Error);
            }
            // A deleted collective is forgotten by the roster with it.
            roster.RemoveCollective(DesktopLibrary.Normalize(name));
            return Results.NoContent();
        });

        api.MapPost("/collectives/{name}/runs", RunAsync);

        return api;
    }

    /// <summary>Resolve the skill names on a request: unknown ones are named back to the user.</summary>
    public static (IReadOnlyList<PromptSkill> Skills, string? Missing) ResolveSkills(DesktopLibrary library, IEnumerable<string> names)
    {
        var skills = new List<PromptSkill>();
        // Names are normalized, blanks dropped and duplicates removed before the cap, so at most
        // five distinct skills are looked up; any past the fifth are ignored without being
        // reported as missing.
        foreach (var name in (names ?? []).Select(DesktopLibrary.Normalize).Where(n => n.Length > 0).Distinct().Take(5))
        {
            var skill = library.Skill(name);
            if (skill is null)
            {
                // The first unknown name ends resolution and discards the skills already found, so
                // a run never starts with only some of the requested skills.
                return ([], name);
            }
            skills.Add(skill);
        }
        return (skills, null);
    }

    /// <summary>
    /// A saved collective as the palette lists it.
    /// </summary>
    private static CollectiveView View(DesktopLibrary library, AgentCollective collective) =>
        new(
            collective.Name,
            collective.Description,
            collective.Coordination,
            collective.Members,
            collective.Structure,
            // Derived, not stored: the agent id of the collective's coordinator.
            CollectiveRunner.CoordinatorCharter(collective).AgentId.Value,
            library.Depth(collective.Name),
            collective.UpdatedAt);

    // Collective save: member roles must be known to the roster, and node references must name
    // nodes the gateway knows. The saved collective is registered with the runner.
    private static async Task<IResult> SaveCollectiveAsync(string name, CollectiveInput input,
        DesktopLibrary library, DesktopRoster roster, CollectiveRunner runner, INodeGateway nodes, CancellationToken ct)
    {
        // The node list is fetched only when the graph has at least one node of kind "node", so
        // saving a collective without node references makes no gateway call.
        var hasNodes = input.Graph?.Nodes?.Any(n => string.Equals(n.Kind, "node", StringComparison.OrdinalIgnoreCase)) == true;
        var knownNodes = hasNodes
            ? (await nodes.NodesAsync(ct).ConfigureAwait(false)).Select(n => n.Name).ToHashSet(StringComparer.Ordinal)
            : [];

        // Role and node checks are passed in as predicates; node names match ordinally, so a
        // reference differing only in case from a known node is not found.
        var saved = library.SaveCollective(name, input, role => roster.FindByRole(role) is not null, knownNodes.Contains);
        if (!saved.IsSuccess)
        {
            return Problem(saved.Error);
        }

        // Registration happens only after the library has stored the collective, so a failed save
        // never leaves the runner with a collective the library lacks.
        await runner.RegisterAsync(saved.Value, ct).ConfigureAwait(false);
        return Results.Ok(View(library, saved.Value));
    }

    // Run by name with the prompt from the palette UI. The skills applied to the whole run
    // are resolved here: the client sends names only, and an unknown one is named back
    // rather than silently ignored. A plan failing is a companion failure: 503.
    private static async Task<IResult> RunAsync(string name, CollectiveRunRequest request,
        HttpContext http, DesktopLibrary library, CollectiveRunner runner, ILoggerFactory loggers, CancellationToken ct)
    {
        // Length is checked after trimming, so a prompt of only whitespace counts as empty and
        // surrounding spaces don't count toward the 2000-character limit.
        var prompt = request.Prompt?.Trim() ?? string.Empty;
        if (prompt.Length == 0 || prompt.Length > MaxPromptChars)
        {
            return Results.BadRequest(new { message = $"say what the collective should do (up to {MaxPromptChars} characters)" });
        }

        // A placement the enum doesn't name is refused as a 400 rather than guessed.
        DataPlacement dataPlacement = default;
        // A missing placement keeps the enum's default value; only a non-null name that fails to
        // parse is refused.
        if (request.DataPlacement is { } placementName
            && (!Enum.TryParse(placementName, ignoreCase: true, out dataPlacement) || !Enum.IsDefined(dataPlacement)))
        {
            return Results.BadRequest(new { message = "dataPlacement must be one of: " + string.Join(", ", Enum.GetNames<DataPlacement>()) });
        }

        var (skills, missing) = ResolveSkills(library, request.Skills);
        if (missing is not null)
        {
            return Results.BadRequest(new { message = "there's no skill called /" + missing });
        }
        Result<CollectiveRunView> result;
        try
        {
            result = await runner.StartAsync(name, prompt, skills, dataPlacement, TenantScope.Of(http.User), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            loggers.CreateLogger("Collectives").LogWarning(ex, "Collective {Name} could not start", name);
            var (retryAfter, category) = DesktopEndpoints.ModelFailure(ex);
            return Results.Json(new
            {
                message = "the collective couldn't plan: the companion model is unavailable",
                detail = ex.GetType().Name,
                retrySeconds = retryAfter,
                category,
            }, statusCode: StatusCodes.Status503ServiceUnavailable);
        }

        if (!result.IsSuccess)
        {
            // An unknown collective name is a 404; any other start error goes through Problem.
            return result.Error.Code == "collective.not_found"
                ? Results.NotFound(new { message = result.Error.Message })
                : Problem(result.Error);
        }
        return Results.Ok(result.Value);
    }

    /// <summary>A Result error as the palette expects: in-use and busy are conflicts, anything else a bad request.</summary>
    private static IResult Problem(Error error) => error.Code is "library.in_use" or "library.busy"
        ? Results.Conflict(new { message = error.Message, code = error.Code })
        : Results.BadRequest(new { message = error.Message, code = error.Code });
}
