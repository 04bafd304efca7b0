using System.ComponentModel;
using System.Text;
using System.Text.Json.Serialization;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>Arguments of store-memory.</summary>
public sealed record StoreMemoryRequest(
    [property: Description("What the memory is about, in a few words: later recalls and duplicates are matched on it.")]
    string Subject,
    [property: Description("The fact or decision to remember, stated on its own.")]
    string Content,
    [property: Description("episodic, projectFact (the default) or decision.")]
    MemoryKind Kind = MemoryKind.ProjectFact,
    [property: Description("How sure you are, from 0 to 1.")]
    double Confidence = 0.5,
    [property: Description("How much it matters, from 0 to 1.")]
    double Importance = 0.5,
    [property: Description("agentOnly (only you recall it) or workspace (other agents may too); at most what your charter allows, which is also the default.")]
    MemoryScopeKind? Scope = null);

/// <summary>
/// The memory as admitted: its id, the status the ingestion gave it (an agent's claim is never
/// verified on the way in), the scope it was stored with and whether the scope was narrowed to
/// the charter's, and whether an identical memory already existed.
/// </summary>
public sealed record StoreMemoryResult(MemoryId Id, MemoryStatus Status, MemoryScopeKind Scope, bool ScopeCapped, bool Duplicate);

/// <summary>Arguments of recall-memory.</summary>
public sealed record RecallMemoryRequest(
    [property: Description("What you want to remember: the memories closest in meaning come first.")]
    string Query,
    [property: Description("Only memories of this kind: episodic, projectFact or decision.")]
    MemoryKind? Kind = null,
    [property: Description("How many memories to return, 1 to 20 (default 5).")]
    int Take = 5);

/// <summary>One recalled memory with its status, trust and similarity score.</summary>
public sealed record RecalledMemory(
    MemoryId Id,
    MemoryKind Kind,
    string Subject,
    string Content,
    MemoryStatus Status,
    TrustLevel Trust,
    double Score,
    DateTimeOffset CreatedAt);

/// <summary>
/// The recalled memories, best first. The output is trusted no more than its least trusted
/// memory, so recall never launders a low-trust claim.
/// </summary>
public sealed record RecallMemoryResult(IReadOnlyList<RecalledMemory> Memories) : IToolOutputTrust
{
    [JsonIgnore]
    public TrustLevel? OutputTrust => Memories.Count == 0 ? null : Memories.Min(m => m.Trust);
}

/// <summary>
/// <c>store-memory</c> — offers a memory to the ingestion pipeline as a candidate of the calling
/// agent. The trust is set here, never taken from the arguments: an agent's own claim is
/// <see cref="TrustLevel.Derived"/>, so it is stored unverified until someone else promotes it.
/// The charter decides which kinds may be written and how widely (its memory write scope).
/// </summary>
public sealed class StoreMemoryTool : ToolkitTool<StoreMemoryRequest, StoreMemoryResult>
{
    /// <summary>The trust of every memory an agent stores about its own work.</summary>
    public const TrustLevel AgentClaimTrust = TrustLevel.Derived;

    private const string Name = "store-memory";
    private readonly IMemoryIngestionPipeline _ingestion;
    private readonly IArtifactStore _artifacts;
    private readonly TimeProvider _time;

    /// <summary>The text of each memory is also kept in <paramref name="artifacts"/>, so the record's artifact resolves.</summary>
    public StoreMemoryTool(IMemoryIngestionPipeline ingestion, IArtifactStore artifacts, TimeProvider? timeProvider = null)
        : base(Define(
            Name,
            "remember a fact, decision or episode for later tasks (recall it with recall-memory); it is stored as your "
            + "unverified claim, visible to you only or to the workspace as your charter allows",
            ToolOperation.Write,
            SideEffectKind.Local,
            RiskTier.ReversibleWrite,
            "memory/*",
            30,
            30,
            false))
        => (_ingestion, _artifacts, _time) = (ingestion, artifacts, timeProvider ?? TimeProvider.System);

    /// <summary><c>memory/&lt;kind&gt;</c>, e.g. <c>memory/projectFact</c>.</summary>
    public override string ResolveResource(StoreMemoryRequest request) =>
        "memory/" + PlatformJson.Standard.PropertyNamingPolicy!.ConvertName(request.Kind.ToString());

    public override async Task<StoreMemoryResult> ExecuteAsync(StoreMemoryRequest request, ToolContext context, CancellationToken ct)
    {
        var allowed = context.Charter.MemoryAccessScope;
        if (allowed.Write == MemoryScopeKind.None)
        {
            throw new ToolExecutionException($"{Name}.not_permitted", "this agent's charter allows no memory writes");
        }

        if (!allowed.WritableKinds.Contains(request.Kind))
        {
            throw new ToolExecutionException($"{Name}.kind_not_permitted", $"this agent's charter does not allow writing {request.Kind} memories");
        }

        if (request.Scope == MemoryScopeKind.None)
        {
            throw new ToolExecutionException($"{Name}.invalid_scope", "scope must be agentOnly or workspace");
        }

        var subject = ServiceToolSupport.Required(request.Subject, 200, Name, "subject");
        var content = ServiceToolSupport.Required(request.Content, 4_000, Name, "content");
        var wanted = request.Scope ?? allowed.Write;
        var scope = wanted > allowed.Write ? allowed.Write : wanted;
        var agent = context.Task.AssignedAgent;

        var artifact = await _artifacts.PutAsync(Encoding.UTF8.GetBytes(content), "text/plain", $"memory: {subject}", ct).ConfigureAwait(false);
        var candidate = new MemoryRecord(
            MemoryId.New(),
            request.Kind,
            subject,
            content,
            $"{agent} {context.Task.Id} ({Name})",
            artifact,
            _time.GetUtcNow(),
            null,
            Math.Clamp(request.Confidence, 0, 1),
            Math.Clamp(request.Importance, 0, 1),
            AgentClaimTrust,
            MemoryStatus.Candidate,
            string.Empty,
            scope,
            agent);

        var stored = await _ingestion.IngestAsync(candidate, ct).ConfigureAwait(false);
        if (!stored.IsSuccess)
        {
            throw new ToolExecutionException($"{Name}.rejected", $"the memory was not admitted: {stored.Error.Message} ({stored.Error.Code})");
        }

        var record = stored.Value!;
        return new StoreMemoryResult(record.Id, record.Status, record.AccessScope, scope != wanted, record.Id != candidate.Id);
    }
}

/// <summary>
/// <c>recall-memory</c> — the calling agent's usable memories (Verified, Unverified or Promoted)
/// ranked by meaning against a query. Only memories the agent may see come back: its own, and
/// workspace memories when its charter reads the workspace.
/// </summary>
public sealed class RecallMemoryTool : ToolkitTool<RecallMemoryRequest, RecallMemoryResult>
{
    private const string Name = "recall-memory";
    private const int CandidatePool = 200;
    private const double MinScore = 0.05;

    private static readonly IReadOnlySet<MemoryStatus> Usable =
        new HashSet<MemoryStatus> { MemoryStatus.Verified, MemoryStatus.Unverified, MemoryStatus.Promoted };

    private readonly IMemoryStore _memory;
    private readonly ISemanticMemoryIndex _index;

    public RecallMemoryTool(IMemoryStore memory, ISemanticMemoryIndex semanticIndex)
        : base(Define(
            Name,
            "recall memories stored earlier (by you, or shared in the workspace) that are closest in meaning to a query; "
            + "each comes with its status and trust: unverified memories are claims, not facts",
            ToolOperation.Read,
            SideEffectKind.None,
            RiskTier.ReadOnly,
            "memory/*",
            30,
            60,
            true))
        => (_memory, _index) = (memory, semanticIndex);

    public override async Task<RecallMemoryResult> ExecuteAsync(RecallMemoryRequest request, ToolContext context, CancellationToken ct)
    {
        var read = context.Charter.MemoryAccessScope.Read;
        if (read == MemoryScopeKind.None)
        {
            throw new ToolExecutionException($"{Name}.not_permitted", "this agent's charter allows no memory reads");
        }

        var query = ServiceToolSupport.Required(request.Query, 1_000, Name, "query");
        var agent = context.Task.AssignedAgent;
        var candidates = await _memory.QueryAsync(new MemoryQuery(request.Kind, null, agent, Usable, CandidatePool), ct).ConfigureAwait(false);
        // The store's own visibility rule is not relied on alone: an agent-only memory is its
        // owner's, and another agent's workspace memory needs a charter that reads the workspace.
        var visible = candidates
            .Where(r => Usable.Contains(r.Status))
            .Where(r => r.OwnerAgent == agent || (r.AccessScope == MemoryScopeKind.Workspace && read == MemoryScopeKind.Workspace))
            .ToList();

        var hits = await _index.RankAsync(query, visible, Math.Clamp(request.Take, 1, 20), MinScore, ct).ConfigureAwait(false);
        return new RecallMemoryResult(hits
            .Select(h => new RecalledMemory(h.Record.Id, h.Record.Kind, h.Record.Subject, h.Record.Content, h.Record.Status,
                h.Record.Trust, Math.Round(h.Score, 3), h.Record.CreatedAt))
            .ToList());
    }
}
