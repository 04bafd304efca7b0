namespace AgentPlatform.Application;

/// <summary>
/// Budgets for context routing. Workspace and memory are injected as
/// individually retrievable items under the token budget rather than as a fixed
/// fraction of a single prompt — selection chooses what is relevant and fits.
/// </summary>
public sealed class ContextRouterOptions
{
    /// <summary>
    /// Maximum memories injected per step after relevance filtering.
    /// </summary>
    public int MaxMemories { get; set; } = 8;
    /// <summary>
    /// Maximum workspace items injected per step, after the salience cut below.
    /// </summary>
    public int MaxWorkspaceItems { get; set; } = 6;
    /// <summary>
    /// Maximum observations per packet; pinned observations are bounded separately by
    /// MaxPinnedObservations.
    /// </summary>
    public int MaxObservations { get; set; } = 10;

    /// <summary>Workspace items below this salience are excluded from context.</summary>
    public double MinWorkspaceSalience { get; set; } = 0.3;

    /// <summary>Memories below this relevance are excluded from context.</summary>
    public double MinMemoryRelevance { get; set; } = 0.0;

    /// <summary>
    /// Candidate pool fetched before relevance scoring. Retrieval bounds how much
    /// of a memory's content is tokenized at all, so a task with thousands of
    /// archived memories scores a fixed number of candidates per step rather than
    /// all of them. Truncation is the correctness trade-off: a record outside the
    /// pool cannot surface regardless of relevance. Sized well above typical
    /// relevant-memory counts so the cut rarely bites. Zero or negative disables
    /// the bound (scores every memory — tests, small deployments).
    /// </summary>
    public int MemoryCandidatePool { get; set; } = 40;

    /// <summary>
    /// When true (default), enforce the context token budget: score memories by
    /// relevance and fit workspace/observations within their allocations. Set false
    /// to revert to greedy gate-order selection for comparison (benchmark baseline).
    /// </summary>
    public bool EnforceTokenBudget { get; set; } = true;

    /// <summary>
    /// Hard cap on how many tools the model selector may keep per reasoning step
    /// (0 = off). Bounds the always-on tool-schema cost at large tool counts while
    /// letting relevance/co-occurrence breadth grow the budget. Pinned, latest-context,
    /// and gateway-escape tools always bypass this cap.
    /// </summary>
    public int MaxToolsPerStep { get; set; } = 16;

    /// <summary>
    /// How many recent action results the packet carries to the model each step.
    /// This is what makes a step's results visible to the *next* step's deliberation
    /// — and therefore what lets the model act on several findings in one step
    /// instead of waiting out a cycle per finding. Bounded so a long run cannot
    /// grow the context without limit.
    /// </summary>
    public int MaxActionHistory { get; set; } = 5;

    /// <summary>
    /// Characters of each action's output carried to the model. Verifier snippets
    /// are the longest result text produced, so this belongs to that content rather
    /// than to belief claims the way <c>MaxBeliefClaimChars</c> does.
    /// </summary>
    public int ActionHistoryOutcomeChars { get; set; } = 240;

    /// <summary>
    /// Observation sources always injected into context. Runtime observations from these
    /// sources bypass the raw tail head budget and token-fit drop; artifacts, patch
    /// touches, and tool results keep the normal head/tail slice. Bounded by
    /// <see cref="MaxPinnedObservations"/> so authored specs cannot blow context.
    /// </summary>
    public IReadOnlySet<string> PinnedObservationSources { get; set; } = new HashSet<string>();

    /// <summary>Maximum pinned observations injected per packet (0 = off / empty pin set).</summary>
    public int MaxPinnedObservations { get; set; } = 20;
}
