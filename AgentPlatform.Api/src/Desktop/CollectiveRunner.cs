using System.Security.Cryptography;
using System.Text;
using AgentPlatform.Abstractions;
using AgentPlatform.Orchestration;

namespace AgentPlatform.Api.Desktop;

/// <summary>
/// Runs a named agent collective against one request from the board.
///
/// The collective's structure decides who is in charge. With one member that leads,
/// that member takes the whole request and plans it for its own reports. With
/// several roots, a coordinator agent works like a lead, and each root is spoken to
/// in its own voice. Roots that lead in turn hand their own step to their own
/// reports; a root that leads nothing does its step itself. A report may be another
/// collective of agents or a node, another paired computer on the network: the node
/// does the work itself, with its own agents and its own files.
///
/// Every unit of the run is an ordinary task, and it writes down which agent or node
/// it handed work to, in what order. A cancelled run is cancelled everywhere,
/// including what it handed out.
/// </summary>
public sealed class CollectiveRunner(
    DesktopLibrary library,
    DesktopRoster roster,
    IStructuredModelClient model,
    IServiceScopeFactory scopes,
    TimeProvider time,
    IHostApplicationLifetime lifetime,
    INodeGateway nodes,
    ILogger<CollectiveRunner> logger)
{
    public const int MaxSteps = 6;

    private const int MaxResultChars = 900;
    private const int MaxNesting = 12;

    /// <summary>A collective is slower to run than one agent, and its reports are as much to blame.</summary>
    public TimeSpan RunTimeout { get; set; } = TimeSpan.FromMinutes(30);

    /// <summary>How often the run looks at what its reports are doing.</summary>
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// The agent that speaks for a collective: the answer to a question about it comes
    /// from this agent, the collective decides what to hand whom, and what the user
    /// sees as the collective is just the board. The id is derived from the name, so
    /// it never changes.
    /// </summary>
    public static AgentCharter CoordinatorCharter(AgentCollective collective) => new(
        AgentId.From(new Guid(SHA256.HashData(Encoding.UTF8.GetBytes("verse-collective:" + collective.Name)).AsSpan(0, 16))),
        new AgentRole(collective.Name),
        collective.Description,
        new HashSet<string> { "collective" },
        new HashSet<string>(),
        new HashSet<string>(),
        Array.Empty<EscalationRule>(),
        new ResourceBudget(1, 0, 1, TimeSpan.FromMinutes(1), CountApprovalWait: true),
        RiskPolicy.Conservative,
        new MemoryScope(MemoryScopeKind.AgentOnly, MemoryScopeKind.AgentOnly, new HashSet<MemoryKind> { MemoryKind.Episodic }),
        new WorkspaceScope(AccessScope.Private));

    /// <summary>
    /// The companion that works for a node. Its name never leaves this process: a
    /// person asks for a computer by name, and the task on the user's own machine
    /// is addressed to this companion, not to the node.
    /// </summary>
    public static AgentCharter NodeCharter(string node) => new(
        AgentId.From(new Guid(SHA256.HashData(Encoding.UTF8.GetBytes("verse-node:" + node)).AsSpan(0, 16))),
        new AgentRole(node + " node"),
        "Another computer on the network, running Verse Node: the " + node + " node.",
        new HashSet<string> { "node" },
        new HashSet<string>(),
        new HashSet<string>(),
        Array.Empty<EscalationRule>(),
        new ResourceBudget(1, 0, 1, TimeSpan.FromMinutes(1), CountApprovalWait: true),
        RiskPolicy.Conservative,
        new MemoryScope(MemoryScopeKind.AgentOnly, MemoryScopeKind.AgentOnly, new HashSet<MemoryKind> { MemoryKind.Episodic }),
        new WorkspaceScope(AccessScope.Private));

    /// <summary>
    /// Registers the collective's coordinator agent, so the question page can ask a
    /// question about one the way it asks about an agent.
    /// </summary>
    public async Task RegisterAsync(AgentCollective collective, CancellationToken ct)
    {
        var charter = CoordinatorCharter(collective);
        await using var scope = scopes.CreateAsyncScope();
        await scope.ServiceProvider.GetRequiredService<ICharterStore>().PutAsync(charter, ct).ConfigureAwait(false);
        roster.AddCollective(charter);
    }

    /// <summary>
    /// Starts the collective on a request and returns at once, with the task it opened
    /// and what it decided to do about it. A person's computer stays free, and the
    /// hand-off shows on the board as the collective's reports run, one by one.
    /// </summary>
    public async Task<Result<CollectiveRunView>> StartAsync(
        string name,
        string prompt,
        IReadOnlyList<PromptSkill> skills,
        DataPlacement placement,
        string? tenant,
        CancellationToken ct)
    {
        var collective = library.Collective(name);
        if (collective is null)
        {
            return Result<CollectiveRunView>.Failure(
                "collective.not_found", "there's no collective called " + DesktopLibrary.Normalize(name));
        }

        var run = await OpenTaskAsync(
            CoordinatorCharter(collective), prompt, parent: null, placement, tenant,
            "the " + collective.Name + " collective took the request", ct).ConfigureAwait(false);

        var context = new RunContext(collective, prompt, skills, placement, tenant, run.Id,
            time.GetUtcNow() + RunTimeout, new List<TaskId>());

        // Planning is the first model call, and a flaky model must not be able to
        // strand a task without its terminal status.
        Result<Prepared> prepared;
        try
        {
            prepared = await PrepareAsync(
                collective, run, context, depth: 1, ct).ConfigureAwait(false);
        }
        catch (Exception exception) when (!(exception is OperationCanceledException && ct.IsCancellationRequested))
        {
            logger.LogWarning(exception, "Collective {Collective} could not plan", collective.Name);
            await FinishAsync(run, AgentTaskStatus.Failed, TaskTransitionKind.Failed, "planning failed: " + exception.Message)
                .ConfigureAwait(false);
            throw;
        }

        if (!prepared.IsSuccess)
        {
            await FinishAsync(run, AgentTaskStatus.Failed, TaskTransitionKind.Failed, prepared.Error.Message)
                .ConfigureAwait(false);
            return Result<CollectiveRunView>.Failure(prepared.Error);
        }

        var work = prepared.Value;
        // Fire and forget: GuardedAsync makes sure a failure while running still finishes the run
        // instead of becoming an unobserved exception.
        _ = Task.Run(() => GuardedAsync(run, work.Run));

        return Result<CollectiveRunView>.Success(new CollectiveRunView(
            TaskId: run.Id.Value,
            Collective: collective.Name,
            Reply: work.Reply,
            Steps: work.Steps.Select(step => step.View).ToList(),
            Model: work.Model));
    }

    /// <summary>
    /// Keeps only the steps that name a real member, give it something to do, and
    /// follow from steps that came before them, and caps the number of steps.
    /// A model cannot order work up, or send it, to somebody who isn't there.
    /// </summary>
    public static IReadOnlyList<PlannedStep> Validate(AgentCollective collective, CollectivePlan plan) =>
        Validate(Units(collective.Structure.ChildrenOf(CollectiveGraph.Verse), self: null), plan);

    /// <summary>
    /// Validation for a unit's own reports: they may name any of them, or the unit
    /// itself, for a step it does rather than hands on.
    /// </summary>
    public static IReadOnlyList<PlannedStep> Validate(IReadOnlyList<PlanUnit> units, CollectivePlan plan)
    {
        var result = new List<PlannedStep>();
        // The model's own step number of each kept step, mapped to the number it is kept under.
        var kept = new Dictionary<int, int>();
        var position = 0;
        foreach (var step in plan.Steps ?? Array.Empty<CollectiveStep>())
        {
            position++;
            // Steps past MaxSteps (6) that pass validation are dropped silently, along with every
            // step listed after them.
            if (result.Count == MaxSteps)
            {
                break;
            }

            var name = DesktopLibrary.Normalize(step.Member);
            var unit = units.FirstOrDefault(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase));
            var goal = (step.Goal ?? string.Empty).Trim();
            if (unit is null || goal.Length == 0)
            {
                continue;
            }

            // The number counts only the steps that were kept. If the model's second step is
            // dropped, its third becomes step 2, so an "after" list, written against the model's
            // own numbering, is translated to the kept numbers.
            var number = result.Count + 1;
            // Only steps already kept are allowed here. That rules out pointing at itself or at a
            // later step, so the steps cannot form a cycle.
            var after = (step.After ?? Array.Empty<int>())
                .Where(kept.ContainsKey)
                .Select(a => kept[a])
                .Distinct()
                .OrderBy(a => a)
                .ToList();
            // Goals are cut to 600 characters without the "…" that Clip adds.
            result.Add(new PlannedStep(number, unit, goal.Length > 600 ? goal[..600] : goal, after));
            kept[position] = number;
        }

        return result;
    }

    /// <summary>
    /// The agents a unit can hand a step to: its own reports, in what its graph says,
    /// each with its own name unless two of them share a role.
    /// </summary>
    public static IReadOnlyList<PlanUnit> Units(IReadOnlyList<CollectiveNode> reports, CollectiveNode? self)
    {
        var result = new List<PlanUnit>();
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (self is not null)
        {
            result.Add(new PlanUnit(self.Name, "self", self));
            taken.Add(self.Name);
        }

        foreach (var report in reports)
        {
            var name = report.Name;
            var n = 2;
            // Two reports with the same name get suffixes: "writer", "writer-2", "writer-3".
            // "self" claims its own name first, so a report with the same name as the lead becomes
            // "-2". Target keeps the real name for lookups.
            while (!taken.Add(name))
            {
                name = $"{report.Name}-{n}";
                n++;
            }

            result.Add(new PlanUnit(name, report.Kind, report));
        }

        return result;
    }

    /// <summary>
    /// Decides who is in charge of a collective's request: a single member that leads
    /// nothing, or is a collective or node, takes it whole; a single lead plans it for
    /// its reports; several roots are planned for by the coordinator.
    /// </summary>
    async Task<Result<Prepared>> PrepareAsync(
        AgentCollective collective, AgentTask run, RunContext context, int depth, CancellationToken ct)
    {
        var graph = collective.Structure;
        var roots = graph.ChildrenOf(CollectiveGraph.Verse);
        var voice = CollectiveVoice(collective);
        if (roots.Count == 0)
        {
            return Result<Prepared>.Failure(
                "collective.empty", "nothing on the " + collective.Name + " collective's board is wired to Verse");
        }

        // A single root that is a collective, a node, or an agent with no reports gets the whole
        // request as one step, and no model call is made to plan it.
        if (roots.Count == 1 && (roots[0].Kind is "collective" or "node" || graph.ChildrenOf(roots[0].Id).Count == 0))
        {
            PlannedStep[] steps = [new PlannedStep(1, Units(roots, null)[0], context.Prompt, Array.Empty<int>())];
            await AppendAsync(run.Id, TaskTransitionKind.Planned, PlanText(steps)).ConfigureAwait(false);
            var who = roots[0].Kind switch
            {
                "collective" => "the " + roots[0].Name + " collective",
                "node" => "the " + roots[0].Name + " node",
                _ => "the " + roots[0].Name,
            };
            return Result<Prepared>.Success(new Prepared(
                $"The {collective.Name} collective has it: {who} is on it.",
                steps,
                "verse",
                () => ExecuteAsync(run, steps, context with { Collective = collective }, voice, depth)));
        }

        // A single root that leads others becomes the lead. Its task is opened under the run, and
        // it plans for its reports and for itself.
        if (roots.Count == 1)
        {
            var root = roots[0];
            var charter = roster.FindByRole(root.Name);
            if (charter is null)
            {
                return Result<Prepared>.Failure(
                    "collective.unknown_agent", "there's no agent called " + root.Name + " anymore");
            }

            await AppendAsync(run.Id, TaskTransitionKind.HandOff,
                "hand-off to " + root.Name + ", in charge: " + Clip(context.Prompt, 300)).ConfigureAwait(false);
            var lead = await OpenTaskAsync(
                charter, context.Prompt, run.Id, context.Placement, context.Tenant,
                root.Name + " took charge of the request", ct).ConfigureAwait(false);
            Track(context, lead.Id);

            var leadVoice = LeadVoice(collective, charter, graph.ChildrenOf(root.Id));
            var planned = await PlanForAsync(lead, leadVoice, Units(graph.ChildrenOf(root.Id), root), context.Prompt,
                SkillsOf(context, root), context, ct).ConfigureAwait(false);
            if (!planned.IsSuccess)
            {
                return Result<Prepared>.Failure(planned.Error);
            }

            var steps = planned.Value.Steps;
            // Here the inner ExecuteAsync only finishes the lead's task, so this closure records
            // the outcome on the run and finishes the run itself.
            return Result<Prepared>.Success(new Prepared(planned.Value.Reply, steps, planned.Value.Model, async () =>
            {
                var result = await ExecuteAsync(lead, steps, context with { Collective = collective }, leadVoice, depth + 1)
                    .ConfigureAwait(false);
                await AppendAsync(run.Id, TaskTransitionKind.Observed,
                    result.Succeeded
                        ? "ok"
                        : $"collective.member_failed: {root.Name} {result.Status}: {Clip(result.Summary, 300)}")
                    .ConfigureAwait(false);
                await FinishAsync(
                    run,
                    result.Succeeded ? AgentTaskStatus.Completed : AgentTaskStatus.Failed,
                    result.Succeeded ? TaskTransitionKind.Finished : TaskTransitionKind.Failed,
                    result.Summary).ConfigureAwait(false);
                return result;
            }));
        }

        // Several roots: the coordinator plans for them directly, on the run's own task.
        var top = await PlanForAsync(run, voice, Units(roots, null), context.Prompt, context.Skills, context, ct)
            .ConfigureAwait(false);
        if (!top.IsSuccess)
        {
            return Result<Prepared>.Failure(top.Error);
        }

        return Result<Prepared>.Success(new Prepared(top.Value.Reply, top.Value.Steps, top.Value.Model,
            () => ExecuteAsync(run, top.Value.Steps, context with { Collective = collective }, voice, depth)));
    }

    /// <summary>
    /// Plans for one owner task and writes the plan down; a plan that fails, or gives
    /// nobody anything, closes the owner.
    /// </summary>
    async Task<Result<Planned>> PlanForAsync(
        AgentTask owner, Voice voice, IReadOnlyList<PlanUnit> units, string goal,
        IReadOnlyList<PromptSkill> skills, RunContext context, CancellationToken ct)
    {
        Planned planned;
        try
        {
            planned = await PlanAsync(voice, units, goal, skills, context.Placement, ct).ConfigureAwait(false);
        }
        catch (Exception exception) when (!(exception is OperationCanceledException && ct.IsCancellationRequested))
        {
            await FinishAsync(owner, AgentTaskStatus.Failed, TaskTransitionKind.Failed, "planning failed: " + exception.Message)
                .ConfigureAwait(false);
            throw;
        }

        if (planned.Steps.Count == 0)
        {
            await FinishAsync(owner, AgentTaskStatus.Failed, TaskTransitionKind.Failed, "the plan gave no step to anyone")
                .ConfigureAwait(false);
            return Result<Planned>.Failure("collective.empty_plan", voice.Who + "'s plan gave no step to anyone");
        }

        await AppendAsync(owner.Id, TaskTransitionKind.Planned, PlanText(planned.Steps)).ConfigureAwait(false);
        return Result<Planned>.Success(planned);
    }

    async Task<Planned> PlanAsync(
        Voice voice, IReadOnlyList<PlanUnit> units, string goal, IReadOnlyList<PromptSkill> skills,
        DataPlacement placement, CancellationToken ct)
    {
        // The node directory is fetched only when some member is a node.
        IReadOnlyList<NodeInfo> directory = units.Any(u => u.Kind == "node")
            ? await nodes.NodesAsync(ct).ConfigureAwait(false)
            : Array.Empty<NodeInfo>();
        var members = string.Join('\n', units.Select(u =>
            $"- {u.Name} ({(u.Kind == "self" ? "you" : u.Kind)}): {Describe(u, directory)}"));

        var context = new List<ContextItem>(CompanionPrompt.Persona()) { voice.Plan };
        context.AddRange(skills.Select(CompanionPrompt.Skill));

        var response = await model.GenerateAsync<CollectivePlan>(
            new ModelRequest(
                Purpose: "collective-plan",
                Phase: TaskPhase.Planning,
                Context: new ModelContext(
                    context,
                    AgentGoal.Simple("Plan the work of " + voice.Who + " for the user's request (the evidence section 'request')."),
                    new ContextItem[]
                    {
                        new("members", members, TrustLevel.AgentObservation),
                        new("request", goal, TrustLevel.UserInstruction),
                    },
                    Array.Empty<ToolDefinition>(),
                    new TokenAllocation(1800, 0, 0, 1200)),
                SchemaName: "CollectivePlan",
                MaxOutputTokens: MaxResultChars,
                Preference: ModelPreference.Balanced,
                Depth: ReasoningDepth.Normal,
                Role: CompanionPrompt.Role,
                Placement: placement),
            ct).ConfigureAwait(false);

        // Every plan from the model goes through Validate before anything runs, and the reply is
        // trimmed.
        return new Planned(response.Value.Reply.Trim(), Validate(units, response.Value), response.Usage.ModelId.Value);
    }

    static Voice CollectiveVoice(AgentCollective collective)
    {
        var who = "the \"" + collective.Name + "\" collective";
        return new Voice(
            who,
            CompanionPrompt.Policy(
                "Leading a collective",
                $"""
                You are leading the agent collective "{collective.Name}": {collective.Description}
                Split the user's request into one to {MaxSteps} steps for its members. Each step names exactly one member, using a name from the evidence section "members", and gives it one clear, self-contained goal that says what done looks like.
                A step that needs another step's result lists that step's number in "after" (steps are numbered from 1, in the order you list them). Steps with nothing in "after" run at the same time.
                Use only the members listed. A member that leads a team or is a collective splits its step again among its own members. A node is another computer on the user's network: its agents do its step there, with that computer's files and tools, so give it the work its description says it is for.
                How this collective works together: {(string.IsNullOrEmpty(collective.Coordination) ? "no special rules." : collective.Coordination)}
                In "reply", say out loud in one or two short sentences that the collective is on it, and who does what.
                """),
            CompanionPrompt.Policy(
                "Summing up",
                $"""
                The "{collective.Name}" collective has finished the user's request. In "summary", say in two to four short sentences what it achieved, using only the evidence. If a step failed or was skipped, say which and why.
                """));
    }

    static Voice LeadVoice(AgentCollective collective, AgentCharter lead, IReadOnlyList<CollectiveNode> reports) => new(
        lead.Role.Value,
        CompanionPrompt.Policy(
            "Planning as " + lead.Role.Value,
            $"""
            You are planning as {lead.Role.Value}, an agent whose job is: {lead.Objective}
            In the "{collective.Name}" collective, {lead.Role.Value} is in charge of {string.Join(", ", reports.Select(r => r.Name))}.
            Split the request into one to {MaxSteps} steps. Each step names exactly one member from the evidence section "members": one of {lead.Role.Value}'s reports, or {lead.Role.Value} itself for a step it does best. Give each one clear, self-contained goal that says what done looks like.
            A step that needs another step's result lists that step's number in "after" (steps are numbered from 1, in the order you list them). Steps with nothing in "after" run at the same time.
            A member that leads a team or is a collective splits its step again among its own members. A node is another computer on the user's network: its agents do its step there, with that computer's files and tools.
            How this collective works together: {(string.IsNullOrEmpty(collective.Coordination) ? "no special rules." : collective.Coordination)}
            In "reply", say out loud, as Verse, in one or two short sentences, that {lead.Role.Value} has the request and who does what.
            """),
        CompanionPrompt.Policy(
            "Summing up",
            $"""
            {lead.Role.Value} and its team in the "{collective.Name}" collective have finished their part. In "summary", say in two to four short sentences what they achieved, using only the evidence. If a step failed or was skipped, say which and why.
            """));

    string Describe(PlanUnit unit, IReadOnlyList<NodeInfo> directory)
    {
        if (unit.Kind == "node")
        {
            var node = directory.FirstOrDefault(n => n.Name == unit.Target);
            return node is null
                ? "a node that isn't paired anymore"
                : "another computer on the network" + (node.Online ? string.Empty : " (offline right now)")
                    + ". " + (node.Prompt.Length == 0 ? "What it's for isn't described." : node.Prompt)
                    + (node.Agents.Count == 0 ? string.Empty : " Its agents: " + string.Join(", ", node.Agents) + ".");
        }

        if (unit.Kind == "collective")
        {
            var whole = library.Collective(unit.Target);
            return whole is null
                ? "(no longer exists)"
                : "a collective of " + string.Join(", ", whole.Structure.Nodes.Select(n => n.Name).Distinct()) + ": " + whole.Description;
        }

        var charter = roster.FindByRole(unit.Target);
        if (charter is null)
        {
            return "(no longer registered)";
        }

        var tools = charter.AllowedTools.Count == 0 ? "none" : string.Join(", ", charter.AllowedTools.Order());
        return unit.Kind == "self"
            ? $"yourself, for a step you do best. {charter.Objective} Tools: {tools}."
            : charter.Objective + " Tools: " + tools + ".";
    }

    async Task GuardedAsync(AgentTask run, Func<Task<StepResult>> work)
    {
        try
        {
            await work().ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (lifetime.ApplicationStopping.IsCancellationRequested)
        {
            // The application is stopping; the run ends with it.
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Collective run {TaskId} failed", run.Id);
            await FinishAsync(run, AgentTaskStatus.Failed, TaskTransitionKind.Failed,
                "the run stopped: " + exception.Message).ConfigureAwait(false);
        }
    }

    async Task<StepResult> ExecuteAsync(
        AgentTask owner, IReadOnlyList<PlannedStep> steps, RunContext context, Voice voice, int depth)
    {
        // Steps run on the application's stopping token rather than the caller's. ExecuteAsync
        // runs after StartAsync has already returned, so the request token would no longer mean
        // anything here.
        var ct = lifetime.ApplicationStopping;
        var results = new Dictionary<int, StepResult>();
        var running = new Dictionary<int, Task<StepResult>>();

        // Each pass either starts steps whose "after" steps have all finished, or collects
        // finished ones, or skips a step whose predecessors failed. Validate only allows "after"
        // to point at earlier numbers, so some step is always ready and the loop cannot wait
        // forever.
        while (results.Count < steps.Count)
        {
            var status = await StatusAsync(owner.Id, ct).ConfigureAwait(false);
            // Checks the owner and also the root run, so cancelling the request on the board stops
            // nested owners at every depth, not only the top one.
            if (status == AgentTaskStatus.Cancelled || await StatusAsync(context.RootId, ct).ConfigureAwait(false) == AgentTaskStatus.Cancelled)
            {
                await CancelAsync(context).ConfigureAwait(false);
                await AppendAsync(owner.Id, TaskTransitionKind.Cancelled,
                    "cancelled; what it handed out was cancelled too").ConfigureAwait(false);
                return new StepResult(false, "cancelled", "the run was cancelled");
            }

            // A report hands on from the steps it listed, not from all of them.
            foreach (var step in steps.Where(s => !results.ContainsKey(s.Number) && !running.ContainsKey(s.Number)))
            {
                if (!step.After.All(results.ContainsKey))
                {
                    continue;
                }

                // A step runs only if every step it follows succeeded. A skipped step counts as
                // not succeeded, so a skip carries down the chain: if 2 follows 1 and 3 follows 2,
                // and 1 fails, then 2 and 3 are both skipped.
                var blocked = step.After.Where(a => !results[a].Succeeded).ToList();
                if (blocked.Count > 0)
                {
                    results[step.Number] = new StepResult(false, "skipped",
                        "skipped: step " + string.Join(", ", blocked) + " didn't succeed");
                    await AppendAsync(owner.Id, TaskTransitionKind.Observed,
                        $"collective.step_skipped: step {step.Number} ({step.Unit.Name}) needs step {string.Join(", ", blocked)}, which didn't succeed")
                        .ConfigureAwait(false);
                    continue;
                }

                // Step numbers start at 1 and match list positions (Validate numbers them
                // result.Count + 1), which is why steps[a - 1] is the step numbered a.
                var earlier = step.After
                    .Select(a => $"Step {a} ({steps[a - 1].Unit.Name}): {results[a].Summary}")
                    .ToList();
                await AppendAsync(owner.Id, TaskTransitionKind.HandOff, HandOffText(step)).ConfigureAwait(false);
                running[step.Number] = RunUnitAsync(owner, step, steps.Count, earlier, context, depth, ct);
            }

            if (running.Count > 0)
            {
                // Waits for whichever comes first: any running step finishing, or four poll
                // intervals passing. Waking on the delay lets the loop notice a cancelled owner or
                // root even while every step is still busy.
                await Task.WhenAny(Task.WhenAny(running.Values), Task.Delay(PollInterval * 4, time, ct)).ConfigureAwait(false);
            }

            foreach (var (number, work) in running.Where(r => r.Value.IsCompleted).ToList())
            {
                running.Remove(number);
                var result = await work.ConfigureAwait(false);
                results[number] = result;
                await AppendAsync(owner.Id, TaskTransitionKind.Observed,
                    result.Succeeded
                        ? "ok"
                        : $"collective.member_failed: step {number} ({steps[number - 1].Unit.Name}) {result.Status}: {Clip(result.Summary, 300)}")
                    .ConfigureAwait(false);
            }
        }

        var summary = await SummarizeAsync(voice, owner.Goal.Description, steps, results, context.Placement, ct)
            .ConfigureAwait(false);
        // An owner counts as completed when at least one step succeeded. Only a run where every
        // step failed or was skipped is marked Failed.
        var ok = results.Values.Any(r => r.Succeeded);
        await FinishAsync(
            owner,
            ok ? AgentTaskStatus.Completed : AgentTaskStatus.Failed,
            ok ? TaskTransitionKind.Finished : TaskTransitionKind.Failed,
            summary).ConfigureAwait(false);
        return new StepResult(ok, ok ? "completed" : "failed", summary);
    }

    static string HandOffText(PlannedStep step) => step.Unit.Kind switch
    {
        "self" => step.Unit.Target + " takes this step itself: " + step.Goal,
        "collective" => "hand-off to the " + step.Unit.Target + " collective: " + step.Goal,
        "node" => "hand-off to the " + step.Unit.Target + " node: " + step.Goal,
        _ => "hand-off to " + step.Unit.Target + ": " + step.Goal,
    };

    /// <summary>
    /// Gives one step to its unit and waits for it to finish. A unit that leads a
    /// team or is itself a collective hands the step on, and its own reports may be
    /// nodes too; a node gets the step over the network, and that computer's own
    /// agents do it.
    /// </summary>
    async Task<StepResult> RunUnitAsync(
        AgentTask owner, PlannedStep step, int stepCount, IReadOnlyList<string> earlier,
        RunContext context, int depth, CancellationToken ct)
    {
        // Depth grows by one for each lead or collective passed through. Past MaxNesting (12) the
        // step fails, which stops collectives that contain each other from recursing forever.
        if (depth > MaxNesting)
        {
            return new StepResult(false, "failed", "the hierarchy is nested too deep");
        }

        var unit = step.Unit;
        var withEarlier = earlier.Count == 0
            ? step.Goal
            : step.Goal + "\n\nWhat the steps before this one did: " + Clip(string.Join(" | ", earlier), 1500);

        if (unit.Kind == "node")
        {
            return await RunNodeAsync(owner, step, stepCount, withEarlier, context, ct).ConfigureAwait(false);
        }

        if (unit.Kind == "collective")
        {
            var inner = library.Collective(unit.Target);
            if (inner is null)
            {
                return new StepResult(false, "failed", "there's no collective called " + unit.Target + " anymore");
            }

            var child = await OpenTaskAsync(
                CoordinatorCharter(inner), withEarlier, owner.Id, context.Placement, context.Tenant,
                "the " + inner.Name + " collective took the request", ct).ConfigureAwait(false);
            Track(context, child.Id);
            // Planning again is a model call like any other: a failure here is a
            // failed step, not an exception that leaves the inner task forever open.
            Result<Prepared> prepared;
            // Whatever exception escapes PrepareAsync, the inner task is closed as Failed here
            // before the step reports its failure.
            try
            {
                prepared = await PrepareAsync(
                    inner, child, context with { Collective = inner, Prompt = withEarlier }, depth + 1, ct).ConfigureAwait(false);
            }
            catch (Exception exception) when (!(exception is OperationCanceledException && ct.IsCancellationRequested))
            {
                await FinishAsync(child, AgentTaskStatus.Failed, TaskTransitionKind.Failed,
                    "planning failed: " + exception.Message).ConfigureAwait(false);
                return new StepResult(false, "failed", "the " + inner.Name + " collective couldn't plan: " + exception.Message);
            }

            if (!prepared.IsSuccess)
            {
                await FinishAsync(child, AgentTaskStatus.Failed, TaskTransitionKind.Failed, prepared.Error.Message)
                    .ConfigureAwait(false);
                return new StepResult(false, "failed", prepared.Error.Message);
            }

            return await prepared.Value.Run().ConfigureAwait(false);
        }

        var charter = roster.FindByRole(unit.Target);
        if (charter is null)
        {
            return new StepResult(false, "failed", "there's no agent called " + unit.Target + " anymore");
        }

        // Only a plain agent with a graph node can lead reports. A "self" unit, meaning the lead
        // doing its own step, runs as an ordinary agent so that it does not plan for its own
        // reports again.
        var reports = unit.Kind == "agent" && unit.Node is not null
            ? context.Collective.Structure.ChildrenOf(unit.Node.Id)
            : Array.Empty<CollectiveNode>();
        if (reports.Count > 0)
        {
            var child = await OpenTaskAsync(
                charter, withEarlier, owner.Id, context.Placement, context.Tenant,
                charter.Role.Value + " took charge of this step", ct).ConfigureAwait(false);
            Track(context, child.Id);

            var voice = LeadVoice(context.Collective, charter, reports);
            // PlanForAsync has already closed the lead's task when its model call throws, so the
            // exception becomes a failed step, as for an inner collective.
            Result<Planned> planned;
            try
            {
                planned = await PlanForAsync(child, voice, Units(reports, unit.Node), withEarlier,
                    SkillsOf(context, unit.Node), context, ct).ConfigureAwait(false);
            }
            catch (Exception exception) when (!(exception is OperationCanceledException && ct.IsCancellationRequested))
            {
                return new StepResult(false, "failed", charter.Role.Value + " couldn't plan: " + exception.Message);
            }
            if (!planned.IsSuccess)
            {
                return new StepResult(false, "failed", planned.Error.Message);
            }

            return await ExecuteAsync(child, planned.Value.Steps, context, voice, depth + 1).ConfigureAwait(false);
        }

        var brief = new List<string>();
        if (stepCount > 1)
        {
            brief.Add($"This is step {step.Number} of \"{Clip(owner.Goal.Description, 300)}\". Do only this step.");
        }

        brief.AddRange(SkillsOf(context, unit.Node).Select(s => "Follow the user's \"" + s.Name + "\" skill: " + s.Instructions));
        if (earlier.Count > 0)
        {
            brief.Add("What the steps before this one did: " + Clip(string.Join(" | ", earlier), 1500));
        }

        var goal = new AgentGoal(step.Goal, Array.Empty<string>(), brief);
        var task = new AgentTask(
            TaskId.New(), charter.AgentId, goal, owner.Id, time.GetUtcNow(),
            null, context.Placement, context.Tenant);
        Track(context, task.Id);

        await using (var scope = scopes.CreateAsyncScope())
        {
            await scope.ServiceProvider.GetRequiredService<ITaskQueue>().EnqueueAsync(task, ct).ConfigureAwait(false);
        }

        while (true)
        {
            var status = await StatusAsync(task.Id, ct).ConfigureAwait(false);
            // Escalated, Failed, Cancelled and DeadLettered all end the wait along with Completed.
            // ResultOfAsync counts only Completed as a success.
            if (status is AgentTaskStatus.Completed or AgentTaskStatus.Escalated or AgentTaskStatus.Failed
                or AgentTaskStatus.Cancelled or AgentTaskStatus.DeadLettered)
            {
                return await ResultOfAsync(task, charter, status.Value, context.Placement, ct).ConfigureAwait(false);
            }

            // The deadline is shared by the whole run. The first step to pass it cancels every
            // tracked task, not just its own.
            if (time.GetUtcNow() >= context.Deadline)
            {
                await CancelAsync(context).ConfigureAwait(false);
                return new StepResult(false, "timed out",
                    $"{charter.Role.Value} didn't finish within {RunTimeout.TotalMinutes:0} minutes, so the run was cancelled");
            }

            await Task.Delay(PollInterval, time, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Does one step on another paired computer. The computer runs its own agents on
    /// its own model; this computer waits for the answer and carries that step's part
    /// of the plan on.
    /// </summary>
    async Task<StepResult> RunNodeAsync(
        AgentTask owner, PlannedStep step, int stepCount, string goal, RunContext context, CancellationToken ct)
    {
        var name = step.Unit.Target;

        // This computer's chat history sees the agent that had the work, so a
        // follow-up question about the step gets an answer about the computer that
        // did it.
        var charter = NodeCharter(name);
        // The node's companion charter is stored and registered only once per name. NodeCharter
        // derives the same id from the same name every time.
        if (roster.FindCollective(charter.Role.Value) is null)
        {
            await using (var scope = scopes.CreateAsyncScope())
            {
                await scope.ServiceProvider.GetRequiredService<ICharterStore>()
                    .PutAsync(charter, ct).ConfigureAwait(false);
                roster.AddCollective(charter);
            }
        }

        var brief = new List<string>();
        if (stepCount > 1)
        {
            brief.Add($"This is step {step.Number} of \"{Clip(owner.Goal.Description, 300)}\". Do only this step.");
        }

        brief.AddRange(SkillsOf(context, step.Unit.Node).Select(s => "Follow the user's \"" + s.Name + "\" skill: " + s.Instructions));
        var request = brief.Count == 0 ? goal : goal + "\n\n" + string.Join('\n', brief);
        // The child task records the plain goal. The skills and step brief go only in the request
        // sent to the node.
        var child = await OpenTaskAsync(
            charter, goal, owner.Id, context.Placement, context.Tenant,
            "the " + name + " node took the request", ct).ConfigureAwait(false);
        Track(context, child.Id);

        // A local only request must not be handed to another computer at all.
        if (context.Placement == DataPlacement.LocalOnly)
        {
            await FinishAsync(child, AgentTaskStatus.Failed, TaskTransitionKind.Failed,
                "this request is local-only, so it doesn't go to another computer").ConfigureAwait(false);
            return new StepResult(false, "failed", name + ": this request is local-only, so it doesn't go to another computer");
        }

        // With no graph node, the node's name stands in as the member id.
        var started = await nodes.StartAsync(name, context.Collective.Name, step.Unit.Node?.Id ?? name, request, ct)
            .ConfigureAwait(false);
        if (!started.IsSuccess)
        {
            await FinishAsync(child, AgentTaskStatus.Failed, TaskTransitionKind.Failed, started.Error.Message)
                .ConfigureAwait(false);
            return new StepResult(false, "failed", name + ": " + started.Error.Message);
        }

        var runId = started.Value;
        await AppendAsync(child.Id, TaskTransitionKind.HandOff, "handed to the " + name + " node").ConfigureAwait(false);

        var told = false;
        while (true)
        {
            var status = await StatusAsync(child.Id, ct).ConfigureAwait(false);
            if (status == AgentTaskStatus.Cancelled || await StatusAsync(context.RootId, ct).ConfigureAwait(false) == AgentTaskStatus.Cancelled)
            {
                await nodes.CancelAsync(runId, ct).ConfigureAwait(false);
                return new StepResult(false, "cancelled", "the step on " + name + " was cancelled");
            }

            if (time.GetUtcNow() >= context.Deadline)
            {
                await nodes.CancelAsync(runId, ct).ConfigureAwait(false);
                await CancelAsync(context).ConfigureAwait(false);
                return new StepResult(false, "timed out",
                    name + " didn't finish within " + RunTimeout.TotalMinutes.ToString("0")
                    + " minutes, so the run was cancelled");
            }

            var state = await nodes.PollAsync(runId, ct).ConfigureAwait(false);
            // The node's first non-empty reply while running is written once, as its plan.
            if (state.Status == "running" && !told && state.Reply.Length > 0)
            {
                told = true;
                await AppendAsync(child.Id, TaskTransitionKind.Planned,
                    "on " + name + ": " + Clip(state.Reply, 300)).ConfigureAwait(false);
            }

            if (state.Status is "completed" or "failed" or "cancelled")
            {
                var ok = state.Status == "completed";
                await FinishAsync(
                    child,
                    ok ? AgentTaskStatus.Completed : state.Status == "cancelled" ? AgentTaskStatus.Cancelled : AgentTaskStatus.Failed,
                    ok ? TaskTransitionKind.Finished : state.Status == "cancelled" ? TaskTransitionKind.Cancelled : TaskTransitionKind.Failed,
                    Clip(state.Summary, 1500)).ConfigureAwait(false);
                return new StepResult(ok, state.Status,
                    Clip("On " + name + ": " + state.Summary, MaxResultChars));
            }

            // Any other state, "unknown" excepted, is polled again right away with no delay.
            if (state.Status == "unknown")
            {
                // The node doesn't know the run right now: ask again less often,
                // until the deadline ends the step.
                await Task.Delay(PollInterval * 4, time, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>The collective's own skills, then the skills the step's agent knows.</summary>
    IReadOnlyList<PromptSkill> SkillsOf(RunContext context, CollectiveNode? node)
    {
        var result = new List<PromptSkill>(context.Skills);
        foreach (var name in node?.Skills ?? Array.Empty<string>())
        {
            var skill = library.Skill(name);
            if (skill is not null && result.All(s => s.Name != skill.Name))
            {
                result.Add(skill);
            }
        }

        return result;
    }

    async Task<StepResult> ResultOfAsync(AgentTask task, AgentCharter charter, AgentTaskStatus status, DataPlacement placement, CancellationToken ct)
    {
        await using var scope = scopes.CreateAsyncScope();
        var steps = await scope.ServiceProvider.GetRequiredService<ITaskTransitionStore>().GetAsync(task.Id, ct).ConfigureAwait(false);
        var checkpoint = await scope.ServiceProvider.GetRequiredService<ICheckpointStore>().GetLatestAsync(task.Id, ct).ConfigureAwait(false);
        var succeeded = status == AgentTaskStatus.Completed;
        var verdict = status switch
        {
            AgentTaskStatus.Completed => "completed",
            AgentTaskStatus.Escalated => "stopped and escalated",
            AgentTaskStatus.DeadLettered => "gave up after its runs kept crashing",
            _ => status.ToString().ToLowerInvariant(),
        };

        // Details stay hidden when the agent, the task or its latest checkpoint is local-only and
        // the run itself is not. The verdict is still reported.
        if (DataPlacements.MostRestrictive(charter.DataPlacement, task.DataPlacement, checkpoint?.DataPlacement) == DataPlacement.LocalOnly
            && placement != DataPlacement.LocalOnly)
        {
            return new StepResult(succeeded, verdict, charter.Role.Value + " " + verdict + " (its details are local-only)");
        }

        var lines = new List<string> { charter.Role.Value + " " + verdict + "." };
        if (checkpoint is not null)
        {
            lines.AddRange(checkpoint.ActionHistory.TakeLast(3)
                .Select(a => $"{a.ToolName} {(a.Succeeded ? "ok" : "failed")}: {AgentWork.Scrub(Clip(a.Outcome, 200))}"));
            lines.AddRange(checkpoint.Beliefs.TakeLast(3).Select(b => "found: " + AgentWork.Scrub(Clip(b.Subject + ": " + b.Claim, 200))));
        }

        if (!succeeded)
        {
            var problem = steps.LastOrDefault(AgentWork.IsProblem);
            if (problem is not null)
            {
                lines.Add(AgentWork.Label(problem));
            }
        }

        return new StepResult(succeeded, verdict, Clip(string.Join(" ", lines), MaxResultChars));
    }

    /// <summary>
    /// Summarises once, after every step, and falls back to the plain step results
    /// when the model can't write them up.
    /// </summary>
    async Task<string> SummarizeAsync(
        Voice voice, string request, IReadOnlyList<PlannedStep> steps,
        IReadOnlyDictionary<int, StepResult> results, DataPlacement placement, CancellationToken ct)
    {
        var evidence = steps.Select(s =>
            $"Step {s.Number}, {s.Unit.Name}: {s.Goal}\nResult: {results[s.Number].Summary}").ToList();
        // For example: "2 of 3 steps done. writer: completed. critic: skipped. node: failed."
        var fallback = $"{results.Values.Count(r => r.Succeeded)} of {steps.Count} steps done. "
            + string.Join(" ", steps.Select(s => s.Unit.Name + ": " + results[s.Number].Status + "."));

        try
        {
            ContextItem[] context = [.. CompanionPrompt.Persona(), voice.Summary];
            var response = await model.GenerateAsync<CollectiveSummary>(
                new ModelRequest(
                    Purpose: "collective-summary",
                    Phase: TaskPhase.Completing,
                    Context: new ModelContext(
                        context,
                        AgentGoal.Simple("Sum up what " + voice.Who + " did."),
                        new ContextItem[]
                        {
                            new("request", request, TrustLevel.UserInstruction),
                            new("results", string.Join("\n\n", evidence), Infrastructure.ModelUntrust.Level),
                        },
                        Array.Empty<ToolDefinition>(),
                        new TokenAllocation(1400, 0, 0, 2000)),
                    SchemaName: "CollectiveSummary",
                    MaxOutputTokens: 400,
                    Preference: ModelPreference.Balanced,
                    Depth: ReasoningDepth.Normal,
                    Role: CompanionPrompt.Role,
                    Placement: placement),
                ct).ConfigureAwait(false);
            var summary = response.Value.Summary.Trim();
            // An empty model summary falls back to the plain step results as well.
            return summary.Length == 0 ? fallback : Clip(summary, 600);
        }
        catch (Exception exception) when (!(exception is OperationCanceledException && ct.IsCancellationRequested))
        {
            // Getting the step results back is what a person is owed. Writing them up
            // is not, and a model that cannot write them up must not hide them.
            logger.LogWarning(exception, "{Who} could not sum up; using the step results", voice.Who);
            return fallback;
        }
    }

    /// <summary>
    /// Opens an ordinary task for one unit of the work, linked to its parent exactly
    /// as any delegation is. A coordinator that was never registered is registered
    /// here, so a task never fails for want of a charter.
    /// </summary>
    async Task<AgentTask> OpenTaskAsync(
        AgentCharter charter, string goal, TaskId? parent, DataPlacement placement, string? tenant,
        string accepted, CancellationToken ct)
    {
        // Only coordinator charters ("collective" domain) whose name is still in the library get
        // registered. Node charters use the "node" domain, so this skips them.
        if (charter.Domains.Contains("collective")
            && roster.FindCollective(charter.Role.Value) is null
            && library.Collective(charter.Role.Value) is { } collective)
        {
            await RegisterAsync(collective, ct).ConfigureAwait(false);
        }

        // Goals are cut to 2000 characters for the task record.
        var task = new AgentTask(
            TaskId.New(), charter.AgentId, AgentGoal.Simple(Clip(goal, 2000)),
            parent, time.GetUtcNow(), null, placement, tenant);

        await using (var scope = scopes.CreateAsyncScope())
        {
            await scope.ServiceProvider.GetRequiredService<ITaskLifecycleStore>()
                .UpsertAsync(task, AgentTaskStatus.Pending, ct).ConfigureAwait(false);
        }

        await AppendAsync(task.Id, TaskTransitionKind.Accepted, accepted).ConfigureAwait(false);
        return task;
    }

    static void Track(RunContext context, TaskId id)
    {
        lock (context.Children)
        {
            context.Children.Add(id);
        }
    }

    /// <summary>
    /// Records the run's outcome; a run that was cancelled stays as it was.
    /// </summary>
    async Task FinishAsync(AgentTask run, AgentTaskStatus status, TaskTransitionKind kind, string detail)
    {
        await using var scope = scopes.CreateAsyncScope();
        var lifecycle = scope.ServiceProvider.GetRequiredService<ITaskLifecycleStore>();
        // Uses CancellationToken.None so that even a run on its way down still records its
        // outcome. A cancelled status always wins over any later outcome.
        if (await lifecycle.GetStatusAsync(run.Id, CancellationToken.None).ConfigureAwait(false) == AgentTaskStatus.Cancelled)
        {
            return;
        }

        // The status is set before the last line is written, so a task is never left
        // Queued when only the line could not be written.
        await lifecycle.SetStatusAsync(run.Id, status, CancellationToken.None).ConfigureAwait(false);
        await AppendAsync(run.Id, kind, detail).ConfigureAwait(false);
    }

    async Task CancelAsync(RunContext context)
    {
        List<TaskId> children;
        lock (context.Children)
        {
            // The list is copied under the lock because parallel steps call Track while this loop
            // awaits.
            children = context.Children.ToList();
        }

        await using var scope = scopes.CreateAsyncScope();
        var lifecycle = scope.ServiceProvider.GetRequiredService<ITaskLifecycleStore>();
        foreach (var child in children)
        {
            var status = await lifecycle.GetStatusAsync(child, CancellationToken.None).ConfigureAwait(false);
            // A child with no status is cancelled too. Finished children are left as they are.
            if (status is null || !DurableTaskOrchestrator.IsTerminal(status.Value))
            {
                await lifecycle.SetStatusAsync(child, AgentTaskStatus.Cancelled, CancellationToken.None).ConfigureAwait(false);
            }
        }
    }

    async Task<AgentTaskStatus?> StatusAsync(TaskId id, CancellationToken ct)
    {
        await using var scope = scopes.CreateAsyncScope();
        return await scope.ServiceProvider.GetRequiredService<ITaskLifecycleStore>().GetStatusAsync(id, ct).ConfigureAwait(false);
    }

    async Task AppendAsync(TaskId id, TaskTransitionKind kind, string detail)
    {
        await using var scope = scopes.CreateAsyncScope();
        // Transitions are written with CancellationToken.None so the audit trail survives
        // cancellation.
        await scope.ServiceProvider.GetRequiredService<ITaskTransitionStore>().AppendAsync(
            new TaskTransition(id, kind, time.GetUtcNow(), detail), CancellationToken.None).ConfigureAwait(false);
    }

    static string PlanText(IReadOnlyList<PlannedStep> steps) => string.Join(" ",
        steps.Select(s => $"{s.Number}. {s.Unit.Name}{(s.After.Count > 0 ? " (after " + string.Join(", ", s.After) + ")" : string.Empty)}: {s.Goal}"));

    /// <summary>
    /// Adds "…" after the cut, so the result can be one character longer than max.
    /// </summary>
    static string Clip(string text, int max) => text.Length > max ? text[..max] + "…" : text;

    sealed record RunContext(
        AgentCollective Collective, string Prompt, IReadOnlyList<PromptSkill> Skills, DataPlacement Placement,
        string? Tenant, TaskId RootId, DateTimeOffset Deadline, List<TaskId> Children);

    /// <summary>How one agent is asked about a collective: who it is, and its two steps.</summary>
    sealed record Voice(string Who, ContextItem Plan, ContextItem Summary);

    sealed record Planned(string Reply, IReadOnlyList<PlannedStep> Steps, string Model);

    sealed record Prepared(string Reply, IReadOnlyList<PlannedStep> Steps, string Model, Func<Task<StepResult>> Run);

    /// <summary>What one unit of the hierarchy came back with, succeeded or not.</summary>
    sealed record StepResult(bool Succeeded, string Status, string Summary);

    /// <summary>One step of a planned run, which unit does it, and the steps it follows.</summary>
    public sealed record PlannedStep(int Number, PlanUnit Unit, string Goal, IReadOnlyList<int> After)
    {
        /// <summary>
        /// On the board, a "self" step shows as an ordinary agent step.
        /// </summary>
        public CollectiveStepView View => new(Number, Unit.Name, Unit.Kind == "self" ? "agent" : Unit.Kind, Goal, After);
    }
}
