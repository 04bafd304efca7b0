using AgentPlatform.Abstractions;
using AgentPlatform.Domain;
using AgentPlatform.Tools;
using Microsoft.Extensions.Options;

namespace AgentPlatform.Application;

/// <summary>
/// Assembles the model context for a turn, deliberately and within a token budget: instructions
/// (carried as authority), task, beliefs, plan, recent actions and observations, retrieved
/// memories, relevant workspace items, and the visible tools. Budget allocation is per phase and
/// uses a simple estimator.
/// </summary>
public sealed class DefaultContextRouter : IContextRouter
{
    /// <summary>
    /// Headroom kept free for the truncation notice the router appends after it greedily fills the
    /// budget — about a notice's worth of tokens, so an exact fill cannot push the total past the
    /// cap (or leave every item dropped while a notice claims only "a lower-priority item").
    /// </summary>
    private const int BudgetNoticeReserveTokens = 32;

    private readonly IToolRegistry _toolRegistry;
    private readonly IMemoryStore _memoryStore;
    private readonly IGlobalWorkspace _workspace;
    private readonly ISemanticMemoryIndex _semanticMemory;
    private readonly ContextRouterOptions _options;
    private readonly ToolToggleService? _toolToggles;
    private readonly IReadOnlyList<IContextProvider> _contextProviders;

    public DefaultContextRouter(
        IToolRegistry toolRegistry,
        IMemoryStore memoryStore,
        IGlobalWorkspace workspace,
        ISemanticMemoryIndex semanticMemory,
        IOptions<ContextRouterOptions> options,
        ToolToggleService? toolToggles = null,
        IEnumerable<IContextProvider>? contextProviders = null)
    {
        _toolRegistry = toolRegistry;
        _memoryStore = memoryStore;
        _workspace = workspace;
        _semanticMemory = semanticMemory;
        _toolToggles = toolToggles;
        _options = options.Value;
        _contextProviders = contextProviders?.ToList() ?? [];
    }

    public async Task<RoutedContext> RouteAsync(
        AgentTask task, AgentState state, AgentCharter charter, TaskPhase phase, CancellationToken cancellationToken)
    {
        var instructions = BuildInstructions(charter);
        var evidence = new List<ContextItem>();

        AddStateEvidence(evidence, state);

        // Memories and workspace items are independent stores: fetch them concurrently but keep
        // memories first in the evidence list.
        var memoriesTask = CollectMemoriesAsync(charter, task, cancellationToken);
        var workspaceTask = CollectWorkspaceItemsAsync(charter, task, cancellationToken);
        await Task.WhenAll(memoriesTask, workspaceTask).ConfigureAwait(false);
        // Evidence order matters: the budget fitter breaks ties by list position, so insertion
        // order decides which items drop first.
        evidence.AddRange(await memoriesTask);
        evidence.AddRange(await workspaceTask);

        await AddProviderItemsAsync(evidence, task, state, charter, phase, cancellationToken).ConfigureAwait(false);

        // Tools are chosen outside the evidence budget, so fitting evidence never removes a tool
        // definition.
        var tools = SelectTools(charter, phase, task, state);
        var allocation = AllocationFor(phase);
        IReadOnlyList<ContextItem> fittedEvidence = _options.EnforceTokenBudget
            ? FitEvidenceToBudget(evidence, allocation.Memories + allocation.WorkspaceItems + allocation.Evidence + allocation.History)
            : evidence;
        var context = new ModelContext(instructions, task.Goal, fittedEvidence, tools, allocation);

        return new RoutedContext(
            context,
            ModelPreferenceFor(phase),
            DepthFor(phase),
            MaxOutputTokensFor(phase));
    }

    private static List<ContextItem> BuildInstructions(AgentCharter charter) =>
    [
        new ContextItem(
            "charter",
            $"Role: {charter.Role}. Objective: {charter.Objective}. " +
            $"Domains: {string.Join(", ", charter.Domains)}.",
            TrustLevel.SystemPolicy),

        new ContextItem(
            "limits",
            $"Budget: max {charter.Budget.MaxSteps} steps, {charter.Budget.MaxToolCalls} tool calls. " +
            // Escalating is defined in the charter contract as "harmful or not possible" — making
            // it the reflex for mere uncertainty would let any weak model dodge answering. The
            // lookup nudge keeps the agent acting on what its tools can discover.
            "Escalate when an action could cause harm or the task cannot be done; " +
            "when information is missing, look for it with your tools first.",
            TrustLevel.SystemPolicy)
    ];

    private void AddStateEvidence(List<ContextItem> evidence, AgentState state)
    {
        foreach (var belief in state.Beliefs)
        {
            evidence.Add(new ContextItem(
                "belief",
                $"{belief.Subject}: {belief.Claim} (confidence {belief.Confidence:F2})",
                belief.Trust,
                belief.Evidence));
        }

        if (state.Plan is not null)
        {
            var steps = string.Join("; ", state.Plan.Steps
                .Select((s, i) => $"{i + 1}.{(s.Completed ? "[done]" : "")} {s.Description}"));
            evidence.Add(new ContextItem(
                "plan",
                $"Current plan (step {state.Plan.CurrentStepIndex + 1}): {steps}",
                TrustLevel.AgentObservation));
        }

        // A negative MaxActionHistory is clamped to zero, which shows no history rather than
        // throwing.
        foreach (var summary in state.ActionHistory.TakeLast(Math.Max(0, _options.MaxActionHistory)))
        {
            var outcome = summary.Outcome ?? string.Empty;
            var cap = _options.ActionHistoryOutcomeChars;
            // Zero or a negative cap disables truncation; length is measured in code points so it
            // matches TakeCodePoints.
            if (cap > 0 && TokenEstimator.CodePointCount(outcome) > cap)
            {
                // Keep the failure's head (error context lives there), so a weak model sees WHAT
                // went wrong in one line instead of consuming a raw stack trace every turn.
                outcome = TakeCodePoints(outcome, cap) + "…";
            }

            evidence.Add(new ContextItem(
                "action-history",
                $"{summary.ToolName} → {(summary.Succeeded ? "ok" : "FAILED")}: {outcome}",
                summary.EffectiveTrust));
        }

        // Full-fidelity observations, newest last — up to a cap, but pinned results are never
        // displaced (a push-quota table in the same turn must not bury the page fetch the answer
        // needs). Pinned items are exempt from the count, not from the item list.
        var observations = state.PendingObservations;
        var recent = observations
            .TakeLast(Math.Max(0, _options.MaxObservations))
            .ToList();
        // Only observations older than the recent window are considered for pinning, so a pinned
        // source inside the window is never added twice.
        var pinnedPending = observations
            .Take(observations.Count - recent.Count)
            .Where(o => _options.PinnedObservationSources.Contains(o.Source))
            .ToList();
        // A negative MaxPinnedObservations means no limit; zero keeps none of the older pinned
        // items.
        if (_options.MaxPinnedObservations >= 0)
        {
            pinnedPending = pinnedPending.TakeLast(_options.MaxPinnedObservations).ToList();
        }

        // Pinned items go before the recent ones, keeping overall chronological order since all
        // pinned items are older.
        foreach (var observation in pinnedPending.Concat(recent))
        {
            evidence.Add(new ContextItem(
                $"observation:{observation.Source}",
                observation.Content,
                observation.Trust,
                observation.Artifact));
        }
    }

    private async Task<List<ContextItem>> CollectMemoriesAsync(AgentCharter charter, AgentTask task, CancellationToken ct)
    {
        var evidence = new List<ContextItem>();
        // An agent with no read scope skips both the store query and semantic ranking.
        if (charter.MemoryAccessScope.Read == MemoryScopeKind.None)
        {
            return evidence;
        }

        var memories = await _memoryStore.QueryAsync(
            new MemoryQuery(Kind: null, Subject: null, RequestingAgent: charter.AgentId, Statuses: RoutableStatuses, Take: _options.MemoryCandidatePool),
            ct).ConfigureAwait(false);
        // Returning early on an empty pool avoids a ranking call with nothing to rank.
        if (memories.Count == 0)
        {
            return evidence;
        }

        var queryText = BuildMemoryQueryText(task);
        var hits = await _semanticMemory.RankAsync(
            queryText,
            memories,
            _options.MaxMemories,
            _options.MinMemoryRelevance,
            ct).ConfigureAwait(false);

        foreach (var hit in hits)
        {
            evidence.Add(new ContextItem(
                $"memory:{hit.Record.Kind}",
                hit.Record.Subject + ": " + hit.Record.Content,
                hit.Record.Trust,
                hit.Record.Artifact));
        }

        return evidence;
    }

    private static string BuildMemoryQueryText(AgentTask task)
    {
        if (task.Goal.SuccessCriteria.Count == 0)
        {
            return task.Goal.Description;
        }

        // Success criteria are appended to the goal so recall also matches on what counts as done.
        return $"{task.Goal.Description}. {string.Join(". ", task.Goal.SuccessCriteria)}";
    }

    private async Task<List<ContextItem>> CollectWorkspaceItemsAsync(AgentCharter charter, AgentTask task, CancellationToken ct)
    {
        var evidence = new List<ContextItem>();
        var items = await _workspace.QueryAsync(
            new WorkspaceQuery(
                Topic: null,
                TaskId: task.Id,
                RequestingAgent: charter.AgentId,
                MaxScope: charter.WorkspacePublicationScope.MaxPublicationScope,
                MinSalience: _options.MinWorkspaceSalience,
                Take: _options.MaxWorkspaceItems),
            ct).ConfigureAwait(false);

        foreach (var item in items)
        {
            evidence.Add(new ContextItem(
                "workspace:" + item.Topic,
                item.Content,
                item.Provenance.Trust,
                item.Artifacts.FirstOrDefault()));
        }

        return evidence;
    }

    private async Task AddProviderItemsAsync(
        List<ContextItem> evidence,
        AgentTask task,
        AgentState state,
        AgentCharter charter,
        TaskPhase phase,
        CancellationToken ct)
    {
        foreach (var provider in _contextProviders)
        {
            IReadOnlyList<ContextItem> items;
            try
            {
                items = await provider.ProvideAsync(task, state, charter, phase, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // A failing provider means less context, never a broken turn — the rest of the
                // router still runs.
                continue;
            }

            // A provider returning null adds nothing instead of failing.
            evidence.AddRange(items ?? []);
        }
    }

    private IReadOnlyList<ToolDefinition> SelectTools(
        AgentCharter charter, TaskPhase phase, AgentTask task, AgentState state)
    {
        var tools = _toolRegistry.Definitions
            .Where(t => charter.AllowedTools.Contains(t.Name))
            .ToList();
        if (_toolToggles is not null)
        {
            // Toggles narrow the charter's allowed set and never add tools outside it.
            tools = tools.Where(t => _toolToggles.IsEnabled(t.Name, charter.Role.Value)).ToList();
        }

        if (phase == TaskPhase.Critique)
        {
            // Critique sees only read and analyze tools, so it cannot act through a tool with side
            // effects.
            tools = tools
                .Where(t => t.Operation is ToolOperation.Read or ToolOperation.Analyze)
                .ToList();
        }

        // Relevance filtering is query overlap, so it can only become meaningless on a narrative
        // step. The step's declared `## Tool:` and the relevance score are merged as equals (step
        // tool = high boost) instead of pulling the endpoint in unfiltered — a narrative step
        // must not pull every schema. An unrelated endpoint that the model genuinely needs later
        // resurfaces when that step becomes the current one.
        var currentStep = state.Plan is { } plan
            && plan.CurrentStepIndex >= 0
            && plan.CurrentStepIndex < plan.Steps.Count
                ? plan.Steps[plan.CurrentStepIndex]
                : null;

        return ToolSelection.ForStep(tools, task.Goal.Description, currentStep?.Description ?? string.Empty, currentStep?.ToolName, _options.MaxToolsPerStep);
    }

    /// <summary>
    /// Removal priority when evidence exceeds the input budget — cheapest record first:
    /// `action-history` and `observation:*` (oldest first), then `workspace:*`, then any other
    /// section, then `memory:*` (newest first), then `belief` and `plan`.
    /// Items dropped from the evidence list are replaced by one notice, not lost silently.
    /// </summary>
    private static (int Group, bool OldestFirst) RemovalGroup(string section) => section switch
    {
        "action-history" => (0, OldestFirst: true),
        _ when section.StartsWith("observation:", StringComparison.Ordinal) => (1, OldestFirst: true),
        "belief" => (5, OldestFirst: true),
        "plan" => (6, OldestFirst: true),
        _ when section.StartsWith("workspace:", StringComparison.Ordinal) => (2, OldestFirst: false),
        _ when section.StartsWith("memory:", StringComparison.Ordinal) => (4, OldestFirst: false),
        _ => (3, OldestFirst: false)
    };

    /// <summary>
    /// First <paramref name="count"/> Unicode scalars — code points, never UTF-16 code units, so
    /// non-BMP characters (emoji, rare CJK) are neither split in half nor over-counted.
    /// </summary>
    public static string TakeCodePoints(string text, int count)
    {
        var head = new System.Text.StringBuilder();
        var taken = 0;
        foreach (var rune in text.EnumerateRunes())
        {
            // Counting starts at zero, so a count of zero or less returns an empty string; a count
            // beyond the length returns the whole text.
            if (taken++ == count)
            {
                break;
            }

            // Appending whole runes keeps surrogate pairs together in the result.
            head.Append(rune.ToString());
        }

        return head.ToString();
    }

    /// <summary>
    /// Deliberate context assembly meets the real window: per-item caps first, then whole items
    /// removed in <see cref="RemovalGroup"/> order until the estimate fits under a reserved
    /// notice budget — so the appended notice can never push the estimate past the cap.
    /// </summary>
    public static IReadOnlyList<ContextItem> FitEvidenceToBudget(
        IReadOnlyList<ContextItem> evidence, int budgetTokens)
    {
        if (budgetTokens <= 0)
        {
            return evidence;
        }

        // Per-item cap is an eighth of the budget, floored at 64 tokens so small budgets still
        // leave a useful head; a 4000-token budget gives 500 per item.
        var perItem = Math.Max(64, budgetTokens / 8);
        // The newest observation may take up to half the budget; every other item is capped at an
        // eighth of it.
        var latest = -1;
        for (var i = 0; i < evidence.Count; i++)
        {
            if (evidence[i].Section.StartsWith("observation:", StringComparison.Ordinal))
            {
                latest = i;
            }
        }

        var items = evidence
            .Select((item, index) =>
            {
                // With a 4000-token budget the newest observation may keep 2000 tokens while every
                // other item keeps 500.
                var cap = index == latest ? Math.Max(64, budgetTokens / 2) : perItem;
                if (TokenEstimator.Estimate(item.Content) <= cap)
                {
                    return item;
                }

                var head = TokenEstimator.Truncate(item.Content, cap);
                var droppedChars = TokenEstimator.CodePointCount(item.Content) - TokenEstimator.CodePointCount(head);
                // The marker reports dropped code points, not tokens, and is appended after
                // truncation, so a truncated item can estimate slightly above its cap.
                return item with { Content = $"{head}…[truncated {droppedChars} chars]" };
            })
            .ToList();

        var costs = items.Select(i => TokenEstimator.Estimate(i.Content)).ToList();
        var total = costs.Sum();
        if (total <= budgetTokens)
        {
            return items;
        }

        // Plan items are never candidates for removal, so the kept list can still exceed the
        // budget when the plan alone is larger than it.
        var order = Enumerable.Range(0, items.Count)
            // The current step is the model's orientation — never the item that trips the budget.
            .Where(i => items[i].Section != "plan")
            .OrderBy(i => RemovalGroup(items[i].Section).Group)
            .ThenBy(i => RemovalGroup(items[i].Section).OldestFirst ? i : -i)
            .ToList();

        var removed = new HashSet<int>();
        foreach (var index in order)
        {
            // Removal stops only once the total fits under the budget minus the notice reserve,
            // leaving room for the notice appended below.
            if (total <= budgetTokens - BudgetNoticeReserveTokens)
            {
                break;
            }

            removed.Add(index);
            total -= costs[index];
        }

        // Kept items keep their original relative order; only the budget notice is added at the
        // end.
        var kept = items.Where((_, i) => !removed.Contains(i)).ToList();
        if (removed.Count > 0)
        {
            kept.Add(new ContextItem(
                "context-budget",
                $"{removed.Count} lower-priority evidence item(s) omitted to fit the context budget.",
                TrustLevel.AgentObservation));
        }

        return kept;
    }

    private static TokenAllocation AllocationFor(TaskPhase phase) => phase switch
    {
        TaskPhase.Intake => new TokenAllocation(2000, 2000, 1500, 3000, 1500),
        TaskPhase.Research => new TokenAllocation(1500, 1500, 1000, 4000, 2000),
        TaskPhase.Critique => new TokenAllocation(1500, 1000, 500, 5000, 2000),
        TaskPhase.Verification => new TokenAllocation(2000, 2500, 2000, 5000, 2500),
        _ => new TokenAllocation(1500, 1500, 1000, 3000, 1500)
    };

    private static ModelPreference ModelPreferenceFor(TaskPhase phase) =>
        phase == TaskPhase.Verification ? ModelPreference.Quality : ModelPreference.Balanced;

    private static ReasoningDepth DepthFor(TaskPhase phase) => phase switch
    {
        TaskPhase.Intake => ReasoningDepth.Fast,
        TaskPhase.Verification => ReasoningDepth.Deep,
        _ => ReasoningDepth.Normal
    };

    private static int MaxOutputTokensFor(TaskPhase phase) =>
        phase == TaskPhase.Verification ? 4000 : 2000;

    /// <summary>
    /// Memory statuses eligible for recall into model context.
    /// </summary>
    private static readonly IReadOnlySet<MemoryStatus> RoutableStatuses = new HashSet<MemoryStatus>
    {
        MemoryStatus.Verified,
        MemoryStatus.Unverified
    };
}

/// <summary>
/// Controls how the verification phase judges a deterministic acceptance check that finds no
/// mechanical marker.
/// </summary>
public sealed class GoalVerificationOptions
{
    /// <summary>
    /// When true, a criterion that cannot be mechanically marked is met only on a model pass — so
    /// a weak judge over model-only evidence cannot accept work a stronger model might reject.
    /// When false (the default), the deterministic check alone decides.
    /// </summary>
    public bool Strict { get; set; }
}
