/*
 * Exercises the memory layer through its in-memory implementations: record expiry and agent-only
 * visibility in the store, scope filtering and salience ranking in the workspace, semantic
 * ranking, the ingestion pipeline's verify, dedupe and dispute rules, and the promotion
 * authority's reviewer checks. Every test shares one static ManualClock, and records built by
 * Record take their CreatedAt from it. A test that moves the clock must move it back before it
 * ends. Owner and Other let a test tell a record's owner apart from another requester.
 */
using AgentPlatform.Abstractions;
using AgentPlatform.Domain;
using AgentPlatform.Memory;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace AgentPlatform.Tests;

public sealed class MemoryTests
{
    private static readonly AgentId Owner = AgentId.New();
    private static readonly AgentId Other = AgentId.New();

    /// <summary>
    /// Time only moves when a test assigns Now, so a test can step past an expiry instant without
    /// waiting; GetUtcNow is the only member it overrides.
    /// </summary>
    private sealed class ManualClock(DateTimeOffset now) : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = now;

        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>
    /// Mutable and shared by every test here; this works because xUnit runs tests of one class one
    /// at a time by default.
    /// </summary>
    private static readonly ManualClock Clock = new(new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero));

    /// <summary>
    /// Named optional arguments let a test change only what it checks; everything else is fixed:
    /// ProjectFact kind, source "test", a fresh artifact id with zero size, and Candidate status
    /// unless overridden.
    /// </summary>
    private static MemoryRecord Record(string subject, string content, TrustLevel trust = TrustLevel.AgentObservation,
        double confidence = 0.9, MemoryScopeKind scope = MemoryScopeKind.Workspace, AgentId? owner = null,
        DateTimeOffset? expires = null, MemoryStatus status = MemoryStatus.Candidate) =>
        new(MemoryId.New(), MemoryKind.ProjectFact, subject, content, "test",
            new ArtifactReference(ArtifactId.New(), "", "text/plain", 0, null), Clock.Now, expires,
            confidence, 0.5, trust, status, "", scope, owner);

    /// <summary>
    /// With no statuses the set is empty, and the first test shows an empty set matches records of
    /// any status. The limit of 50 is far above what any test stores.
    /// </summary>
    private static MemoryQuery Query(AgentId requester, params MemoryStatus[] statuses) =>
        new(null, null, requester, new HashSet<MemoryStatus>(statuses), 50);

    [Fact]
    public async Task Store_expires_on_read_and_keeps_agent_only_records_to_their_owner()
    {
        var store = new InMemoryMemoryStore(Clock);
        var expiring = Record("build", "passes", expires: Clock.Now.AddHours(1));
        // Visible only to Owner, since its scope is AgentOnly.
        var secret = Record("key", "mine", scope: MemoryScopeKind.AgentOnly, owner: Owner);
        await store.UpsertAsync(expiring, default);
        await store.UpsertAsync(secret, default);

        Assert.Equal(MemoryStatus.Candidate, (await store.GetAsync(expiring.Id, default))!.Status);
        // Other sees only the workspace-scoped record, while Owner sees both.
        Assert.Single(await store.QueryAsync(Query(Other), default));
        Assert.Equal(2, (await store.QueryAsync(Query(Owner), default)).Count);

        // Two hours on puts the clock past the one-hour expiry; the record turns Expired when
        // read, not when stored.
        Clock.Now = Clock.Now.AddHours(2);
        try
        {
            Assert.Equal(MemoryStatus.Expired, (await store.GetAsync(expiring.Id, default))!.Status);
            // The expired record no longer matches a Candidate filter, and the agent-only record
            // is hidden from Other as before.
            Assert.Empty(await store.QueryAsync(Query(Other, MemoryStatus.Candidate), default));
        }
        finally
        {
            // Restored even if an assertion fails, so later tests see the original time.
            Clock.Now = Clock.Now.AddHours(-2);
        }
    }

    [Fact]
    public async Task Workspace_filters_by_scope_and_ranks_by_salience()
    {
        var workspace = new InMemoryGlobalWorkspace(
            new DefaultSalienceScorer(Options.Create(new SalienceOptions())), Clock, NullLogger<InMemoryGlobalWorkspace>.Instance);
        var task = TaskId.New();
        // All items share the subject "deploy" and, unless given, the test's task; only content,
        // scope, source and risk vary between them.
        WorkspaceItem Item(string content, AccessScope scope, AgentId source, double risk, TaskId? taskId = null) =>
            new(WorkspaceItemId.New(), source, taskId ?? task, Clock.Now, "deploy", content, 0.9, 0.1, Clock.Now,
                risk, 0.5, 0.5, 0.5, new Provenance("test", TrustLevel.AgentObservation, []), scope, []);
        await workspace.PublishAsync(Item("quiet", AccessScope.TaskParticipants, Other, 0.1), default);
        await workspace.PublishAsync(Item("loud", AccessScope.TaskParticipants, Other, 0.9), default);
        await workspace.PublishAsync(Item("private to other", AccessScope.Private, Other, 0.9), default);
        await workspace.PublishAsync(Item("global", AccessScope.Global, Other, 0.5), default);
        await workspace.PublishAsync(Item("other task", AccessScope.TaskParticipants, Other, 0.9, TaskId.New()), default);

        // At TaskParticipants scope only the two same-task participant items come back; the
        // global, private and other-task items are all excluded. "loud" (risk 0.9) ranks above
        // "quiet" (risk 0.1) because every other score is equal, so higher risk raises salience
        // under default options.
        var seen = await workspace.QueryAsync(new WorkspaceQuery("deploy", task, Owner, AccessScope.TaskParticipants, 0, 10), default);
        Assert.Equal(["loud", "quiet"], seen.Select(i => i.Content));

        // Widening to Global scope with no subject filter adds the global item, but another
        // agent's private item and another task's item stay hidden.
        var wide = await workspace.QueryAsync(new WorkspaceQuery(null, task, Owner, AccessScope.Global, 0, 10), default);
        Assert.Contains(wide, i => i.Content == "global");
        Assert.DoesNotContain(wide, i => i.Content is "private to other" or "other task");
    }

    [Fact]
    public async Task Semantic_index_ranks_by_cosine_similarity()
    {
        var index = new InMemorySemanticMemoryIndex(new HashingEmbeddingGenerator());
        var near = Record("database", "the postgres database runs on port 5432");
        var far = Record("lunch", "the canteen serves soup on fridays");
        // The limit is 5 and the minimum score 0.0, so both records come back; the assertions
        // require near first and a strictly higher top score.
        var hits = await index.RankAsync("which port does the postgres database use", [far, near], 5, 0.0, default);

        Assert.Equal(near.Id, hits[0].Record.Id);
        Assert.True(hits[0].Score > hits[^1].Score);
        // A limit of 1 caps the hits even though both records pass the 0.0 threshold.
        Assert.Single(await index.RankAsync("postgres database port", [far, near], 1, 0.0, default));
    }

    /// <summary>
    /// Returns the store alongside the pipeline so tests can read back what ingestion stored.
    /// </summary>
    private static (MemoryIngestionPipeline Pipeline, InMemoryMemoryStore Store) Ingestion()
    {
        var store = new InMemoryMemoryStore(Clock);
        return (new MemoryIngestionPipeline(store, Clock, Options.Create(new MemoryPipelineOptions()),
            NullLogger<MemoryIngestionPipeline>.Instance), store);
    }

    [Fact]
    public async Task Ingestion_dedups_verifies_trusted_sources_and_disputes_contradictions()
    {
        var (pipeline, store) = Ingestion();
        // SystemPolicy trust is verified at once.
        var trusted = (await pipeline.IngestAsync(Record("port", "5432", TrustLevel.SystemPolicy), default)).Value!;
        Assert.Equal(MemoryStatus.Verified, trusted.Status);

        // Same subject and content returns the existing record's id instead of adding a new one.
        var duplicate = await pipeline.IngestAsync(Record("port", "5432", TrustLevel.SystemPolicy), default);
        Assert.Equal(trusted.Id, duplicate.Value!.Id);

        // The default AgentObservation trust leaves the record Unverified.
        var observed = (await pipeline.IngestAsync(Record("host", "db-1"), default)).Value!;
        Assert.Equal(MemoryStatus.Unverified, observed.Status);

        // New content for the already verified subject "port" is stored as Disputed, and the
        // verified record keeps its status.
        var contradiction = (await pipeline.IngestAsync(Record("port", "6543"), default)).Value!;
        Assert.Equal(MemoryStatus.Disputed, contradiction.Status);
        Assert.Equal(MemoryStatus.Verified, (await store.GetAsync(trusted.Id, default))!.Status);
        // A default CreatedAt is replaced with Clock.Now, and the record is still disputed against
        // the verified one.
        var undated = (await pipeline.IngestAsync(Record("port", "7000") with { CreatedAt = default }, default)).Value!;
        Assert.Equal((MemoryStatus.Disputed, Clock.Now), (undated.Status, undated.CreatedAt));

        // A whitespace-only source counts as missing provenance, so the result carries an error
        // code and no value.
        var noSource = await pipeline.IngestAsync(Record("x", "y") with { Source = " " }, default);
        Assert.Equal("memory.no_provenance", noSource.Error!.Code);
    }

    [Fact]
    public async Task Ingested_memories_are_found_by_the_statuses_the_context_router_recalls()
    {
        var (pipeline, store) = Ingestion();
        await pipeline.IngestAsync(Record("port", "5432", TrustLevel.SystemPolicy), default);
        await pipeline.IngestAsync(Record("host", "db-1"), default);

        // Asking for Verified and Unverified together returns the policy-verified and the observed
        // record alike.
        var recalled = await store.QueryAsync(Query(Owner, MemoryStatus.Verified, MemoryStatus.Unverified), default);
        Assert.Equal(2, recalled.Count);
    }

    [Fact]
    public async Task Promotion_refuses_self_review_and_treats_rejection_as_final()
    {
        var store = new InMemoryMemoryStore(Clock);
        var authority = new MemoryPromotionAuthority(store, NullLogger<MemoryPromotionAuthority>.Instance, Clock);
        // Owned by Owner, so Owner's id string is the one reviewer the authority must refuse.
        var record = Record("port", "5432", owner: Owner, status: MemoryStatus.Unverified);
        await store.UpsertAsync(record, default);

        // Both promotion and rejection refuse a reviewer whose id matches the record's owner, each
        // with its own error code.
        Assert.Equal("memory.self_promotion", (await authority.PromoteAsync(record.Id, Owner.ToString(), default)).Error!.Code);
        Assert.Equal("memory.self_review", (await authority.RejectAsync(record.Id, Owner.ToString(), default)).Error!.Code);

        var promoted = await authority.PromoteAsync(record.Id, "reviewer", default);
        Assert.Equal(MemoryStatus.Verified, promoted.Value!.Status);

        // A rejection after promotion is final: a later promotion fails with "memory.expired", and
        // an unknown id fails with "memory.not_found".
        await authority.RejectAsync(record.Id, "reviewer", default);
        Assert.Equal("memory.expired", (await authority.PromoteAsync(record.Id, "reviewer", default)).Error!.Code);
        Assert.Equal("memory.not_found", (await authority.PromoteAsync(MemoryId.New(), "reviewer", default)).Error!.Code);
    }
}
